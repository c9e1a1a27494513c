using System;
using System.IO;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.Internal.Build.Tests
{
    public class AssemblyVersionTests
    {
        static string AssemblyInfo(DateTime lastWrite)
        {
            var path = Path.Combine(BuildEngine.TempFolder(), "AssemblyInfo.cs");
            File.WriteAllText(path, "[assembly: AssemblyVersion(\"1.0.0.0\")]\n[assembly: AssemblyFileVersion(\"1.2.3.4\")]\n");
            File.SetLastWriteTime(path, lastWrite);
            return path;
        }

        [Fact]
        public void SetAssemblyVersionBumpsBothAttributesToOneVersion()
        {
            var path = AssemblyInfo(DateTime.Now.AddHours(-1));
            var task = new SetAssemblyVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = new TaskItem(path), IncreaseVersionNumber = true,
                                                SetAssemblyFileVersionAttribute = true, SetAssemblyVersionAttribute = true };

            Assert.True(task.Execute());
            Assert.Equal("1.2.3.5", task.Version);
            Assert.Equal("[assembly: AssemblyVersion(\"1.2.3.5\")]\n[assembly: AssemblyFileVersion(\"1.2.3.5\")]\n", File.ReadAllText(path));
        }

        [Fact]
        public void SetAssemblyFileVersionBumpsOnlyTheFileVersion()
        {
            var path = AssemblyInfo(DateTime.Now.AddHours(-1));
            var task = new SetAssemblyFileVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = new TaskItem(path), IncreaseVersionNumber = true };

            Assert.True(task.Execute());
            Assert.Equal("1.2.3.5", task.Version);
            Assert.Equal("[assembly: AssemblyVersion(\"1.0.0.0\")]\n[assembly: AssemblyFileVersion(\"1.2.3.5\")]\n", File.ReadAllText(path));
        }

        [Fact]
        public void WithinNewBuildIntervalTheVersionInTheFileIsReused()
        {
            var path = AssemblyInfo(DateTime.Now);
            var text = File.ReadAllText(path);
            var task = new SetAssemblyVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = new TaskItem(path), IncreaseVersionNumber = true,
                                                SetAssemblyFileVersionAttribute = true, NewBuildInterval = "00:10:00" };
            var olderTask = new SetAssemblyFileVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = new TaskItem(path), IncreaseVersionNumber = true,
                                                         NewBuildInterval = "00:10:00" };

            Assert.True(task.Execute());
            Assert.True(olderTask.Execute());
            Assert.Equal("1.2.3.4", task.Version);
            Assert.Equal("1.2.3.4", olderTask.Version);
            Assert.Equal(text, File.ReadAllText(path));
        }

        [Fact]
        public void AMissingAssemblyInfoFileThrows()
        {
            var path = new TaskItem(Path.Combine(BuildEngine.TempFolder(), "AssemblyInfo.cs"));

            Assert.Throws<ArgumentException>(() => new SetAssemblyVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = path, SetAssemblyVersionAttribute = true }.Execute());
            Assert.Throws<ArgumentException>(() => new SetAssemblyFileVersion { BuildEngine = new BuildEngine(), AssemblyInfoFileName = path }.Execute());
        }
    }
}
