/*
 * Packs a single nuspec file into a NuGet package. An OPC zip is created in DestinationFolder
 * under a fixed file name, and the nuspec bytes are copied into one part. A package-level
 * relationship, typed by the Metadata URI, points at that part so package readers can locate the
 * manifest.
 */
using System;
using System.IO;
using System.IO.Packaging;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace Melreza.Internal.Build
{
    public class NuGetPackageBuilder : Task
    {
        static readonly Uri Metadata = new Uri("http://schemas.microsoft.com/packaging/2010/07/manifest");

        public ITaskItem NuSpecFileName { get; set; }
        public ITaskItem DestinationFolder { get; set; }

        public override bool Execute()
        {
            Log.LogMessage("NugetPackageBuilder " + NuSpecFileName.ItemSpec);
            
            var destFile = Path.Combine(DestinationFolder.ItemSpec, "Melreza.Webstore.Client.nupkg");
            // Removes a package left by an earlier run before a new one is written in its place.
            if (File.Exists(destFile)) File.Delete(destFile);

            using (var fileStream = File.Open(destFile, FileMode.Create))
            using (var package = Package.Open(fileStream, FileMode.Create))
            {
                // The part name inside the package is fixed and the content type is generic,
                // whatever the source nuspec file is called.
                var partNuspec = package.CreatePart(PackUriHelper.CreatePartUri(new Uri("melreza.webstore.client.nuspec", UriKind.Relative)), "application/octet-stream");
                package.CreateRelationship(partNuspec.Uri, TargetMode.Internal, Metadata.ToString());
                using (var fileStreamNuSpec = File.OpenRead(NuSpecFileName.ItemSpec))
                {
                    fileStreamNuSpec.CopyTo(partNuspec.GetStream());
                }
            }
            return true;
            

        }
    }
}
