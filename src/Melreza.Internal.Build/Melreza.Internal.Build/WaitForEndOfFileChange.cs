using System.IO;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Melreza.Internal.Build
{
    /// <summary>
    /// This task waits until a file exist and its length stay stable for an interval specified by the Interval property. It is used
    /// to wait the copy of the file is complete when triggerring a build on a file systen watcher on the Changed event.
    /// </summary>
    public class WaitForEndOfFileChange : Task
    {
        public WaitForEndOfFileChange()
        {
            // Milliseconds between length checks.
            Interval = 100;
        }

        [Required]
        public ITaskItem FilePath { get; set; }
        public int Interval { get; set; }

        public override bool Execute()
        {
            var filePath = FilePath.ItemSpec;

            // The starting values differ so the loop always runs at least once.
            long oldLength = -1;
            long currentLength = 0;

            // Ends only when two readings taken Interval ms apart give the same non-negative
            // length. A missing file reads as -1 and keeps the loop waiting, with no timeout.
            while (oldLength != currentLength || currentLength < 0)
            {
                Thread.Sleep(Interval);
                oldLength = currentLength;

                if (!File.Exists(filePath))
                {
                    currentLength = -1;
                }
                else
                {
                    currentLength = new FileInfo(filePath).Length;
                }
            }
            return true;
        }
    }
}
