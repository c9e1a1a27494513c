/*
 * Uploads an extension package file to a SOAP service over a basic HTTP binding. It sends the
 * package code, the version, and a runtime compatibility range derived from the major and minor
 * numbers. Every failure, including a missing file or an unparsable version, is logged as a
 * warning rather than an error, and the task returns false.
 */
using System;
using System.ServiceModel;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Melreza.Internal.Build
{
    public class DuplicateExtensionVersion : Task
    {
        [Required]
        public string EndpointUri { get; set; }
        [Required]
        public string Code { get; set; }
        [Required]
        public string Version { get; set; }
        [Required]
        public ITaskItem ExtensionPath { get; set; }

        public override bool Execute()
        {
            var extensionPath = ExtensionPath.ItemSpec;
            Log.LogMessage("Trying to publish '{0}'. '{1}' to '{2}'", Code, extensionPath, EndpointUri);

            try
            {
                var binding = new BasicHttpBinding();
                var address = new EndpointAddress(EndpointUri);
                var client = new ExtensionVersionDuplicatorServiceClient(binding, address);

                if (!File.Exists(extensionPath))
                {
                    // A missing file ends the task before any service call is made.
                    Log.LogWarning("Can't publish '{0}'. '{1}' doesn't exists", Code, extensionPath);
                    return false;
                }

                var package = File.ReadAllBytes(extensionPath);

                // System.Version throws on malformed text; the catch below turns that into a
                // warning.
                var version = new Version(Version);
                // This builds a half-open range that covers the current minor version only; for
                // example, Version 2.5.1 gives [2.5,2.6).
                var runtimeCompatibility = string.Format("[{0}.{1},{0}.{2})", version.Major, version.Minor, version.Minor + 1);

                client.Duplicate(Code, Version, runtimeCompatibility, package);

                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("An error has occured while publishing extension to the repository. Exception : {0}", e);
                return false;
            }
        }
    }
}
