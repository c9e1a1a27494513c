/*
 * Errors and Warnings keep only message text, so tests can assert on them with Assert.Single and
 * Assert.Contains. Messages and custom events are dropped, and BuildProjectFile returns false
 * without building anything. TempFolder gives each caller its own new folder under the system temp
 * path.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;

namespace Melreza.Internal.Build.Tests
{
    /// <summary>
    /// Takes the place of MSBuild's engine: keeps what a task logs.
    /// </summary>
    public class BuildEngine : IBuildEngine
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        public bool ContinueOnError => false;
        public int LineNumberOfTaskNode => 0;
        public int ColumnNumberOfTaskNode => 0;
        public string ProjectFileOfTaskNode => "build.proj";

        public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e.Message);
        public void LogWarningEvent(BuildWarningEventArgs e) => Warnings.Add(e.Message);
        public void LogMessageEvent(BuildMessageEventArgs e) { }
        public void LogCustomEvent(CustomBuildEventArgs e) { }
        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => false;

        /// <summary>
        /// GetRandomFileName picks a new name; CreateDirectory makes it and returns its full path.
        /// </summary>
        public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
