/*
 * WCF service contract for the single Duplicate operation, whose SOAP action and reply action
 * names are fixed by the attribute.
 */
using System.ServiceModel;

namespace Melreza.Internal.Build
{
    [ServiceContractAttribute()]
    public interface IExtensionVersionDuplicatorService
    {
        [OperationContractAttribute(Action="http://tempuri.org/ExtensionVersionDuplicatorService/Duplicate", ReplyAction="http://tempuri.org/ExtensionVersionDuplicatorService/DuplicateResponse")]
        void Duplicate(string code, string version, string runtimeCompatibility, byte[] package);
    }
}
