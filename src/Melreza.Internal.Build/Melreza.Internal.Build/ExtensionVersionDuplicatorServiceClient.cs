/*
 * A thin WCF client that forwards Duplicate through the channel built from the binding and address
 * passed to its constructor.
 */
using System.ServiceModel;

namespace Melreza.Internal.Build
{
    public class ExtensionVersionDuplicatorServiceClient : ClientBase<IExtensionVersionDuplicatorService>
    {
        public ExtensionVersionDuplicatorServiceClient(BasicHttpBinding binding, EndpointAddress address) : base(binding, address)
        {
        }

        public void Duplicate(string code, string version, string runtimeCompatibility, byte[] package)
        {
            Channel.Duplicate(code, version, runtimeCompatibility, package);
        }
    }
}
