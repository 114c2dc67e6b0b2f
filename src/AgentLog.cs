using System;
using System.Globalization;
using System.IO;

namespace PelveNo
{
    /// <summary>
    /// Plain-text activity log in the agent's user profile. Small
    /// and local only: it records which origins signed and with which thumbprint, never
    /// PINs or document content. Users can open the folder from the tray when reporting an
    /// issue.
    /// </summary>
    internal static class AgentLog
    {
        /// <summary>
        /// 1 MiB; past this the log is rotated to a single .old file, so disk use stays near 2 MiB.
        /// </summary>
        private const long MaxBytes = 1048576L;

        private static readonly object Sync = new object();

        public static String Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralrevel-agent"); }
        }

        public static void Write(String message)
        {
            // Serializes writers so rotation and appends from concurrent requests do not
            // interleave.
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    String file = Path.Combine(Folder, "ralrevel-agent.log");
                    RotateIfLarge(file);
                    String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;
                    File.AppendAllText(file, line);
                }
                catch (IOException)
                {
                    // Logging must never disturb the agent.
                }
                catch (UnauthorizedAccessException)
                {
                    // Logging must never disturb the agent.
                }
            }
        }

        private static void RotateIfLarge(String file)
        {
            FileInfo info = new FileInfo(file);
            // A missing file or one at exactly MaxBytes is left as is; rotation happens only when
            // larger.
            if (!info.Exists || info.Length <= MaxBytes)
                return;
            String backup = file + ".old";
            // Deleting first makes the move possible, since File.Move fails if the target exists;
            // a missing backup is not an error.
            File.Delete(backup);
            File.Move(file, backup);
        }
    }
}
