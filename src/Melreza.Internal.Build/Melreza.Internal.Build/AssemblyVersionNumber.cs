using System.Activities;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.Build.Client;

namespace Melreza.Internal.Build
{
    /// <summary>
    /// This activity can be used as an alternative to SetAssemblyVersion task.
    /// The property will be modified with the buildnumber corresponding to the build.
    /// </summary>
    [BuildActivity(HostEnvironmentOption.Controller)]
    public sealed class AssemblyVersionNumber : CodeActivity
    {
        [RequiredArgument] public InArgument<string> AssemblyInfoFileMask { get; set; }
        [RequiredArgument] public InArgument<string> SourcesDirectory { get; set; }
        [RequiredArgument] public InArgument<IBuildDetail> CurrentBuild { get; set; }

        /// <summary>
        /// Every file matching the mask under SourcesDirectory, searched recursively, has each
        /// AssemblyFileVersion("...") replaced by the build number. AssemblyVersion is not touched.
        /// </summary>
        protected override void Execute(CodeActivityContext context)
        {
            var path = context.GetValue(SourcesDirectory);
            var searchPattern = context.GetValue(AssemblyInfoFileMask);
            var buildNumber = CurrentBuild.Get(context).BuildNumber;

            foreach (var searchString in new[] {"AssemblyFileVersion"})
            {
                var regex = new Regex(searchString + "\\(\".*\"\\)");
                var files = Directory.EnumerateFiles(path, searchPattern, SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    var fi = new FileInfo(file);
                    var old = fi.Attributes;
                    // Cleared so read-only files can be rewritten. The old attributes are restored
                    // afterwards, also on files with no match.
                    fi.Attributes = FileAttributes.Normal;
                    var fileContent = File.ReadAllText(file);

                    // String used for replacing text (with new version number included)
                    string replaceText;

                    // System.Version throws unless the build number has two to four numeric parts.
                    // Its ToString keeps the given part count, so "1.2.3" stays three parts.
                    if (regex.Match(fileContent).Success)
                    {
                        // We got a match. Build the replacement string
                        var version = new System.Version(buildNumber);
                        replaceText = regex.Replace(fileContent, searchString + "(\"" + version + "\")");

                        // Replace the file contents
                        File.WriteAllText(file, replaceText);
                    }
                    fi.Attributes = old;
                }
            }
        }
    }
}
