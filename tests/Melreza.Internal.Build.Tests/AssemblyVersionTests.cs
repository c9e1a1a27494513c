using System;
using System.IO;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.Internal.Build.Tests
{
    public class AssemblyVersionTests
    {
        static string Text(string version, string fileVersion) =>
            "[assembly: AssemblyVersion(\"" + version + "\")]\n[assembly: AssemblyFileVersion(\"" + fileVersion + "\")]\n";

        static string AssemblyInfo(DateTime lastWrite)
        {
            var path = Path.Combine(BuildEngine.TempFolder(), "AssemblyInfo.cs");
            File.WriteAllText(path, Text("1.0.0.0", "1.2.3.4"));
            // An hour back lies outside the ten-minute NewBuildInterval used below; DateTime.Now
            // lies inside it.
            File.SetLastWriteTime(path, lastWrite);
            return path;
        }

        /// <summary>
        /// Only the file version attribute is on here; the first test also turns on
        /// SetAssemblyVersionAttribute, so both attributes get written.
        /// </summary>
        static SetAssemblyVersion SetAssemblyVersion(string path) =>
            new SetAssemblyVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = new TaskItem(path), IncreaseVersionNumber = true, SetAssemblyFileVersionAttribute = true };

        static SetAssemblyFileVersion SetAssemblyFileVersion(string path) =>
            new SetAssemblyFileVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = new TaskItem(path), IncreaseVersionNumber = true };

        [Fact]
        public void SetAssemblyVersionBumpsBothAttributesToOneVersion()
        {
            var path = AssemblyInfo(DateTime.Now.AddHours(-1));
            var task = SetAssemblyVersion(path);
            task.SetAssemblyVersionAttribute = true;

            Assert.True(task.Execute());
            Assert.Equal("1.2.3.5", task.Version);
            Assert.Equal(Text("1.2.3.5", "1.2.3.5"), File.ReadAllText(path));
        }

        [Fact]
        public void SetAssemblyFileVersionBumpsOnlyTheFileVersion()
        {
            var path = AssemblyInfo(DateTime.Now.AddHours(-1));
            var task = SetAssemblyFileVersion(path);

            Assert.True(task.Execute());
            Assert.Equal("1.2.3.5", task.Version);
            Assert.Equal(Text("1.0.0.0", "1.2.3.5"), File.ReadAllText(path));
        }

        [Fact]
        public void WithinNewBuildIntervalTheVersionInTheFileIsReused()
        {
            var path = AssemblyInfo(DateTime.Now);
            var task = SetAssemblyVersion(path);
            var olderTask = SetAssemblyFileVersion(path);
            task.NewBuildInterval = olderTask.NewBuildInterval = "00:10:00";

            Assert.True(task.Execute());
            Assert.True(olderTask.Execute());
            Assert.Equal("1.2.3.4", task.Version);
            Assert.Equal("1.2.3.4", olderTask.Version);
            Assert.Equal(Text("1.0.0.0", "1.2.3.4"), File.ReadAllText(path));
        }

        [Fact]
        public void AMissingAssemblyInfoFileThrows()
        {
            // TempFolder always makes a fresh empty folder, so this file does not exist.
            var path = Path.Combine(BuildEngine.TempFolder(), "AssemblyInfo.cs");

            Assert.Throws<ArgumentException>(() => SetAssemblyVersion(path).Execute());
            Assert.Throws<ArgumentException>(() => SetAssemblyFileVersion(path).Execute());
        }
    }
}
