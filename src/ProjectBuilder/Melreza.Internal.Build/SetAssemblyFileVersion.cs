using System;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;

namespace Melreza.Internal.Build
{
    /// <summary>
    /// MSBuild task that reads or rewrites the AssemblyFileVersion in an assembly info file and
    /// reports the resulting version through the Version output.
    /// </summary>
    public class SetAssemblyFileVersion : Task
    {
        /// <summary>
        /// Defaults to 60 seconds; within this window after the file's last write, the existing
        /// version is reused instead of rewritten.
        /// </summary>
        private TimeSpan _newBuildInterval = new TimeSpan(0, 0, 60);

        [Required]
        public ITaskItem AssemblyInfoFileName { get; set; }
        public bool IncreaseVersionNumber { get; set; }
        [Output]
        public string Version
        {
            get;
            set;
        }

        /// <summary>
        /// Parsed with TimeSpan.Parse, so "00:05:00" means five minutes and a malformed string
        /// throws when the property is set.
        /// </summary>
        public string NewBuildInterval
        {
            get => _newBuildInterval.ToString();
            set => _newBuildInterval = TimeSpan.Parse(value);
        }
        

        public override bool Execute()
        {
            string filename = AssemblyInfoFileName.ItemSpec;
            // A missing or empty path throws instead of returning false, which fails the build.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) { throw new ArgumentException(string.Format("filename : '{0}' is missing", filename)); }

            Regex findReg = new Regex(@"AssemblyFileVersion\(""(.*)(\.)(\d+)""\)");

            string data = File.ReadAllText(filename);

            Match match = findReg.Match(data);
            if (match.Success)
            {
                FileInfo info = new FileInfo(filename);
                // A recently written file with no Version supplied is left untouched and only
                // reports its current version.
                if (Version == null && DateTime.Now - info.LastWriteTime < _newBuildInterval)
                {
                    Version = String.Format("{0}.{1}", match.Groups[1].Value, match.Groups[3].Value);
                }
                else
                {
                    string outString = findReg.Replace(data,
                                                       delegate(Match m)
                                                       {
                                                           string outVersion = null;
                                                           int lastRelease = Int32.Parse(match.Groups[3].Value);
                                                           string prefixRelease = match.Groups[1].Value;
                                                           if (Version != null)
                                                               outVersion = Version;
                                                           else 
                                                           {
                                                               outVersion = String.Format("{0}.{1}", prefixRelease, IncreaseVersionNumber ? lastRelease + 1 : lastRelease);
                                                               Version = outVersion;
                                                           }
                                                           return String.Format("AssemblyFileVersion(\"{0}\")", outVersion);
                                                       }
                        );

                    FileAttributes attr = info.Attributes;
                    try
                    {
                        // Clearing the attributes lets the write succeed on a read-only file; the
                        // finally block restores them even if the write throws.
                        info.Attributes = FileAttributes.Normal;
                        File.WriteAllText(filename, outString);
                    }
                    finally
                    {
                        info.Attributes = attr;
                    }
                }
            }
            // Also returns true when the file has no AssemblyFileVersion, leaving Version as
            // supplied.
            return true;
        }
    }
}
