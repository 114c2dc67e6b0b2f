/*
 * Notification-area icon and menu for the running agent. The constructor builds the right-click
 * menu, whose items call into the certificate service, the certificate and log folders, the
 * consent manager and the per-user Run key. It then shows the icon and starts a one-shot timer
 * that pops a "running" balloon a second later. The image is taken from the executable with
 * ExtractIconEx, falling back to the system shield, and the extracted handle is kept so Dispose
 * can release it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelveNo
{
    // Small tray icon so a user who closed the browser tab can find the
    // agent, and so "Ask certificate again" and consent management are in the
    // right-click menu.
    internal sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// Per-user autostart key; a value named after the program holding the quoted executable
        /// path starts it at logon.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const int StartupNoticeDelayMs = 1000;
        private const int NoticeTimeoutMs = 5000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int index, IntPtr[] largeIcons, IntPtr[] smallIcons, uint count);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        private readonly NotifyIcon icon;
        private readonly ToolStripMenuItem startWithWindows;
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread.
        /// </summary>
        private readonly Timer startupNotice = new Timer();
        /// <summary>
        /// Set only when an icon was extracted; the system shield needs no release.
        /// </summary>
        private IntPtr iconHandle = IntPtr.Zero;
        private readonly int port;

        public TrayIcon(int port, CertificateService certificates, OriginConsent consent)
        {
            this.port = port;
            ContextMenuStrip menu = new ContextMenuStrip();
            // Disabled item that serves as a title.
            ToolStripMenuItem header = new ToolStripMenuItem(Program.DisplayName + " " + Program.Version + " - running");
            header.Enabled = false;
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            // Clears the chosen certificate in the service and confirms with a balloon.
            menu.Items.Add("Ask certificate again", null, delegate { certificates.ForgetSelection(); ShowInfo("The certificate (and certificate file password) will be asked at the next signature."); });
            menu.Items.Add("Open certificate folder", null, delegate { OpenFolder(CertificateFileStore.Folder); });
            menu.Items.Add("Allowed websites...", null, delegate { consent.ShowManager(); });
            startWithWindows = new ToolStripMenuItem("Start with Windows", null, delegate { ToggleStartWithWindows(); });
            startWithWindows.Checked = IsStartWithWindows();
            menu.Items.Add(startWithWindows);
            // Created first so Explorer opens an existing folder even before anything has been
            // logged.
            menu.Items.Add("Open log folder", null, delegate { Directory.CreateDirectory(AgentLog.Folder); OpenFolder(AgentLog.Folder); });
            menu.Items.Add(new ToolStripSeparator());
            // Ends Application.Run in Program, which then disposes this icon and stops the server.
            menu.Items.Add("Exit", null, delegate { Application.ExitThread(); });

            icon = new NotifyIcon();
            icon.Icon = LoadTrayIcon();
            icon.Text = Program.DisplayName + " - running";
            icon.ContextMenuStrip = menu;
            icon.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowRunningNotice();
            };
            // Made visible before scheduling, so the balloon has an icon to attach to.
            icon.Visible = true;
            ScheduleStartupNotice();
        }

        public void Dispose()
        {
            startupNotice.Dispose();
            // Hidden before disposal so the icon leaves the notification area at once.
            icon.Visible = false;
            icon.Dispose();
            // Icon.FromHandle does not take ownership, so the extracted handle is destroyed here.
            if (iconHandle != IntPtr.Zero) DestroyIcon(iconHandle);
        }

        private Icon LoadTrayIcon()
        {
            IntPtr[] icons = new IntPtr[1];
            // Asks for one small icon at index 0; the call must report at least one icon and
            // return a non-zero handle.
            if (ExtractIconEx(Application.ExecutablePath, 0, null, icons, 1) > 0 && icons[0] != IntPtr.Zero)
            {
                iconHandle = icons[0];
                return Icon.FromHandle(iconHandle);
            }
            return SystemIcons.Shield;
        }

        private void ScheduleStartupNotice()
        {
            startupNotice.Interval = StartupNoticeDelayMs;
            startupNotice.Tick += delegate
            {
                // Stopped first so the notice appears only once.
                startupNotice.Stop();
                ShowRunningNotice();
            };
            startupNotice.Start();
        }

        private void ShowRunningNotice()
        {
            icon.ShowBalloonTip(NoticeTimeoutMs,
                Program.DisplayName + " is running",
                "Ready to digitally sign PDFs from LanvoNo (port " + port + "). Right-click this icon for options.",
                ToolTipIcon.Info);
        }

        private void ShowInfo(string text)
        {
            icon.ShowBalloonTip(NoticeTimeoutMs, Program.DisplayName, text, ToolTipIcon.Info);
        }

        private void ToggleStartWithWindows()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                // Checks the registry again rather than the menu's check mark, so the toggle
                // follows the stored state.
                if (IsStartWithWindows())
                {
                    key.DeleteValue(Program.Name, false);
                }
                else
                {
                    // Quoted so a path containing spaces starts correctly.
                    key.SetValue(Program.Name, "\"" + Application.ExecutablePath + "\"", RegistryValueKind.String);
                }
            }
            startWithWindows.Checked = IsStartWithWindows();
        }

        private static bool IsStartWithWindows()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                object value = key == null ? null : key.GetValue(Program.Name);
                // Quotes are trimmed and paths compared ignoring case; an entry for another copy
                // of the executable counts as off, and toggling then overwrites it.
                return value != null && string.Equals(value.ToString().Trim('"'), Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void OpenFolder(string folder)
        {
            // Quoted so Explorer treats a folder path with spaces as one argument.
            Process.Start("explorer.exe", "\"" + folder + "\"");
        }
    }
}
