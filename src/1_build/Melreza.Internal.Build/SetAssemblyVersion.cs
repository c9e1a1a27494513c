/*
 * Rewrites the version string of the AssemblyVersion and/or AssemblyFileVersion attribute in one
 * AssemblyInfo source file, optionally incrementing its last number, and reports the result
 * through the Version output. Execute runs the file-version pass before the assembly-version pass,
 * and the two passes share Version: whichever pass first sets it determines what the later pass
 * writes. When the file was written within NewBuildInterval and Version is still unset, the
 * version already in the file is reported and the file is left untouched.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Melreza.Internal.Build
{
    /// <summary>
    /// This task can modify assembly.cs files with AssemblyVersion and AssemblyFileVersion attributes.
    /// If a new version is created, the old one will be availbale in the Version property.
    /// Field NewBuildInterval specifies maximum interval between multiple runs of the task. Two runs in the
    /// same intervall will reuse version generated in former run.
    /// </summary>
    public class SetAssemblyVersion : Task
    {
        /// <summary>
        /// The default reuse window is 60 seconds.
        /// </summary>
        TimeSpan _newBuildInterval = TimeSpan.FromSeconds(60);

        [Required]
        public ITaskItem AssemblyInfoFileName { get; set; }

        public bool IncreaseVersionNumber { get; set; }
        public bool SetAssemblyFileVersionAttribute { get; set; }
        public bool SetAssemblyVersionAttribute { get; set; }

        [Output]
        public string Version { get; set; }

        public string NewBuildInterval
        {
            get { return _newBuildInterval.ToString(); }
            // TimeSpan.Parse throws on malformed text, so a bad value fails as soon as MSBuild
            // assigns the property, for example with "00:02:00".
            set { _newBuildInterval = TimeSpan.Parse(value); }
        }

        public override bool Execute()
        {
            if (SetAssemblyFileVersionAttribute)
            {
                ModifyAssemblyInfo("AssemblyFileVersion");
            }
            if (SetAssemblyVersionAttribute)
            {
                ModifyAssemblyInfo("AssemblyVersion");
            }
            return true;
        }

        private void ModifyAssemblyInfo(string attributeName)
        {
            var fileName = AssemblyInfoFileName.ItemSpec;
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new ArgumentException(string.Format("filename : '{0}' is missing", fileName));
            }

            var regex = new Regex(string.Format("{0}\\(\"(.*)(\\.)(\\d+)\"\\)", attributeName));

            var text = File.ReadAllText(fileName);
            var match = regex.Match(text);

            // If the attribute is absent, or its version has no dot followed by digits, the file
            // is left unchanged and Version is not set by this pass.
            if (!match.Success) return;

            var file = new FileInfo(fileName);
            // This branch applies only while Version is unset, so a second pass never takes it. A
            // recent write counts as part of the same build window, and the existing version is
            // reused without incrementing.
            if (Version == null && (DateTime.Now - file.LastWriteTime < _newBuildInterval))
            {
                Version = string.Format("{0}.{1}", match.Groups[1].Value, match.Groups[3].Value);
                return;
            }

            var newText = regex.Replace(
                text,
                m =>
                {
                    string newVersion = null;
                    var oldVersionNumber = int.Parse(match.Groups[3].Value);
                    var oldVersionMain = match.Groups[1].Value;

                    if (Version != null)
                    {
                        newVersion = Version;
                    }
                    else
                    {
                        newVersion = string.Format("{0}.{1}",
                            oldVersionMain, IncreaseVersionNumber ? oldVersionNumber + 1 : oldVersionNumber);
                        Version = newVersion;
                    }
                    return string.Format("{0}(\"{1}\")", attributeName, newVersion);
                });

            // If the file is locked by SourceControl, we need to force writing
            
            var fileAttribute = file.Attributes;

            try
            {
                // Clearing attributes such as read-only lets the write go through, and the finally
                // block restores the original attributes even if writing throws.
                file.Attributes = FileAttributes.Normal;
                File.WriteAllText(fileName, newText);
            }
            finally
            {
                file.Attributes = fileAttribute;
            }

        }
    }
}
