/*
 * BuildPackage is also used by OPCSignToolTests: it writes a minimal nuspec into a fresh folder,
 * runs NuGetPackageBuilder into that same folder and returns the path of
 * Melreza.Webstore.Client.nupkg, a name that does not come from x.nuspec. The first test checks
 * that the nuspec text is stored byte for byte as the manifest part; the second checks that
 * WaitForEndOfFileChange blocks until a file written later exists.
 */
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.Internal.Build.Tests
{
    public class PackageAndWaitTests
    {
        public static string BuildPackage()
        {
            var folder = BuildEngine.TempFolder();
            File.WriteAllText(Path.Combine(folder, "x.nuspec"), "<package />");
            // The assertion sits in the helper so a failed build stops the calling test here,
            // before a missing package is opened.
            Assert.True(new NuGetPackageBuilder { BuildEngine = new BuildEngine(), NuSpecFileName = new TaskItem(Path.Combine(folder, "x.nuspec")), DestinationFolder = new TaskItem(folder) }.Execute());
            return Path.Combine(folder, "Melreza.Webstore.Client.nupkg");
        }

        [Fact]
        public void NuGetPackageBuilderWritesTheNuSpecAsTheManifestPart()
        {
            using (var package = Package.Open(BuildPackage(), FileMode.Open, FileAccess.Read))
            {
                // Single requires exactly one manifest relationship; the part name is lowercase
                // even though the package file name is not.
                var manifest = package.GetRelationshipsByType("http://schemas.microsoft.com/packaging/2010/07/manifest").Single();
                Assert.Equal("/melreza.webstore.client.nuspec", manifest.TargetUri.ToString());
                using (var reader = new StreamReader(package.GetPart(manifest.TargetUri).GetStream()))
                    Assert.Equal("<package />", reader.ReadToEnd());
            }
        }

        [Fact]
        public void WaitForEndOfFileChangeWaitsForTheFileToExist()
        {
            var path = Path.Combine(BuildEngine.TempFolder(), "copy.bin");
            // The file appears only after 500 ms, so Execute returning true shows the task waited
            // for it; the length check shows the write had finished.
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(500); File.WriteAllBytes(path, new byte[10]); });

            Assert.True(new WaitForEndOfFileChange { BuildEngine = new BuildEngine(), FilePath = new TaskItem(path) }.Execute());
            Assert.Equal(10, new FileInfo(path).Length);
        }
    }
}
