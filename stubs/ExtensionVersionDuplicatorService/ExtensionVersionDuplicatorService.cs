// Stand-in for the webstore's ExtensionVersionDuplicatorService, which is not here. It hosts the project's own
// IExtensionVersionDuplicatorService with WCF's ServiceHost and BasicHttpBinding at the address on its command line,
// and stores each package it receives under the folder on its command line: <folder>/<code>/<version>/package,
// with the runtime compatibility beside it in runtimeCompatibility.
// Usage: mono ExtensionVersionDuplicatorService.exe http://127.0.0.1:8731/ExtensionVersionDuplicatorService <folder>
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;

namespace Melreza.Internal.Build.Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ExtensionVersionDuplicatorService : IExtensionVersionDuplicatorService
    {
        readonly string _folder;

        public ExtensionVersionDuplicatorService(string folder)
        {
            _folder = folder;
        }

        public void Duplicate(string code, string version, string runtimeCompatibility, byte[] package)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_folder, code, version)).FullName;
            File.WriteAllBytes(Path.Combine(folder, "package"), package);
            File.WriteAllText(Path.Combine(folder, "runtimeCompatibility"), runtimeCompatibility);
            Console.WriteLine("Stored {0} {1} {2}: {3} bytes", code, version, runtimeCompatibility, package.Length);
        }

        public static ServiceHost Open(string address, string folder)
        {
            var host = new ServiceHost(new ExtensionVersionDuplicatorService(folder));
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
            host.AddServiceEndpoint(typeof(IExtensionVersionDuplicatorService), binding, address);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            Open(args[0], args[1]);
            Console.WriteLine("Listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
