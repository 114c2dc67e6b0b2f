using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PelveNo
{
    /// <summary>
    /// Software certificates as .pfx/.p12 files dropped into the agent's folder (next to
    /// ralrevel-agent.exe), unlocked with the file's own password.
    ///
    /// Files that fail to open or contain no private key are skipped.
    /// </summary>
    internal sealed class CertificateFileStore
    {
        /// <summary>
        /// After this many wrong passwords the file is treated as skipped until Forget is called.
        /// </summary>
        private const int MaxPasswordAttempts = 3;

        /// <summary>Extensions treated as importable certificate files.</summary>
        private static readonly String[] Patterns = { "*.pfx", "*.p12" };

        private readonly UiDispatcher ui;

        private readonly object sync = new object();
        /// <summary>
        /// Keyed by full path, case-insensitive as Windows paths are, so each file is asked for
        /// once.
        /// </summary>
        private readonly Dictionary<String, X509Certificate2> unlocked = new Dictionary<String, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Files the user skipped or could not open; they are not asked about again until Forget.
        /// </summary>
        private readonly HashSet<String> skipped = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

        public CertificateFileStore(UiDispatcher ui)
        {
            this.ui = ui;
        }

        /// <summary>The agent's own folder, where certificate files are expected.</summary>
        public static String Folder
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        /// <summary>
        /// Certificate files in the agent folder, requesting a password for each file not
        /// unlocked yet. Files that are skipped or cannot be opened are left out.
        /// </summary>
        public List<X509Certificate2> UnlockAll()
        {
            List<X509Certificate2> result = new List<X509Certificate2>();
            foreach (String path in FindFiles())
            {
                X509Certificate2 certificate = GetOrUnlock(path);
                if (certificate != null)
                    result.Add(certificate);
            }
            return result;
        }

        /// <summary>Already unlocked certificates, without asking for anything.</summary>
        public List<X509Certificate2> Unlocked()
        {
            lock (sync)
            {
                return new List<X509Certificate2>(unlocked.Values);
            }
        }

        /// <summary>
        /// Drop everything so the next request asks for passwords again.
        /// </summary>
        public void Forget()
        {
            lock (sync)
            {
                foreach (X509Certificate2 certificate in unlocked.Values)
                {
                    // Releases the ephemeral key material of each opened file before the entries
                    // are dropped.
                    certificate.Reset();
                }
                unlocked.Clear();
                skipped.Clear();
            }
        }

        /// <summary>
        /// Certificate files directly in the agent folder, in name order so the password
        /// dialogs appear in a predictable order.
        /// </summary>
        private static List<String> FindFiles()
        {
            List<String> files = new List<String>();
            foreach (String pattern in Patterns)
            {
                // Files in subfolders are never picked up.
                files.AddRange(Directory.GetFiles(Folder, pattern, SearchOption.TopDirectoryOnly));
            }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        private X509Certificate2 GetOrUnlock(String path)
        {
            // The lock is released around the dialog so Unlocked() and Forget() are not blocked
            // while the user types.
            lock (sync)
            {
                X509Certificate2 existing;
                if (unlocked.TryGetValue(path, out existing))
                    return existing;
                if (skipped.Contains(path))
                    return null;
            }

            X509Certificate2 certificate = AskPasswordAndOpen(path);
            lock (sync)
            {
                if (certificate == null)
                {
                    skipped.Add(path);
                }
                else
                {
                    // Indexer rather than Add, in case another caller opened the same path while
                    // the lock was released.
                    unlocked[path] = certificate;
                }
            }
            return certificate;
        }

        /// <summary>
        /// Asks for the password (up to three attempts) and opens the file. Returns null when
        /// the user skips the file or gives up; the file is then skipped like a wrong one.
        /// </summary>
        private X509Certificate2 AskPasswordAndOpen(String path)
        {
            String fileName = Path.GetFileName(path);
            String message = null;
            for (int attempt = 0; attempt < MaxPasswordAttempts; attempt++)
            {
                // Copied per iteration so the delegate sees the message from the previous failed
                // attempt, null on the first.
                String prompt = message;
                String password = ui.Run(delegate(Form owner)
                {
                    return PasswordDialog.Ask(owner, fileName, prompt);
                });
                // A null password means the dialog was cancelled; it stops retries at once.
                if (password == null)
                {
                    AgentLog.Write("Certificate file " + fileName + " skipped by the user");
                    return null;
                }
                try
                {
                    // EphemeralKeySet keeps the private key in memory only, so nothing is written
                    // to the user's key containers.
                    X509Certificate2 certificate = new X509Certificate2(path, password, X509KeyStorageFlags.EphemeralKeySet);
                    if (!certificate.HasPrivateKey)
                    {
                        ShowProblem(fileName + " contains no private key, so it cannot sign. Export the certificate again as .pfx including the private key.");
                        // A file without a private key returns null and is then skipped like a
                        // wrong password.
                        return null;
                    }
                    AgentLog.Write("Opened certificate file " + fileName + " (" + certificate.GetNameInfo(X509NameType.SimpleName, false)
                        + ", valid till " + certificate.NotAfter.ToString("yyyy-MM-dd") + ")");
                    return certificate;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A wrong password and a corrupt file throw the same exception, so both share
                    // one message and use up an attempt.
                    message = "Wrong password, or the file is not a valid .pfx certificate. Try again.";
                }
            }
            AgentLog.Write("Certificate file " + fileName + " not opened: wrong password");
            return null;
        }

        private void ShowProblem(String message)
        {
            AgentLog.Write(message);
            ui.Run(delegate(Form owner)
            {
                MessageBox.Show(owner, message, Program.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            });
        }
    }
}
