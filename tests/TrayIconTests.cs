/*
 * Tests the tray icon's menu by building a TrayIcon for a TestAgent's port, certificate service
 * and consent, then clicking items by their text as a user would and checking the effect on the
 * agent, the registry or a launched program. Dialogs an item raises are answered from the agent's
 * queue. Folder opening is observed through a script named explorer.exe put first on PATH, which
 * records the arguments it is given.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PelveNo.Tests
{
    public class TrayIconTests
    {
        [Fact]
        public void AskCertificateAgainForgetsTheUnlockedFiles()
        {
            using (TestAgent agent = new TestAgent())
            using (TrayIcon tray = new TrayIcon(agent.Port, agent.Certificates, agent.Consent))
            {
                agent.AddFile("signer.pfx");
                agent.Dialogs.Answer("Yes");
                // Skip leaves signer.pfx locked, and the second call shows no dialog, so the skip
                // lasts until the user asks otherwise.
                agent.Dialogs.Answer("Skip");
                Assert.Equal(404, TestAgent.Status(agent.Post("/certificate/select", "")));
                Assert.Equal(404, TestAgent.Status(agent.Post("/certificate/select", "")));
                Assert.Equal(2, agent.Dialogs.Shown);

                // The item forgets the skipped and unlocked files, so the next call asks for the
                // password again; a wrong one prompts once more instead of skipping, and consent
                // is not asked again.
                TestAgent.Click(tray, "Ask certificate again");
                agent.Dialogs.Answer("OK", "wrong");
                agent.Dialogs.Answer("OK", TestAgent.Password);
                Assert.Equal(200, TestAgent.Status(agent.Post("/certificate/select", "")));
                Assert.Equal(4, agent.Dialogs.Shown);
            }
        }

        [Fact]
        public void OpenFolderItemsOpenTheCertificateAndLogFolders()
        {
            string bin = Path.Combine(Path.GetTempPath(), "ralrevel-agent-explorer");
            string opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(bin);
            // The script writes its arguments to the marker file; chmod marks it executable so it
            // can be started as a program.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf '%s' \"$*\" > " + opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepended so this script is found before any other explorer.exe; the finally block
            // restores PATH and deletes the folder.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                using (TestAgent agent = new TestAgent())
                using (TrayIcon tray = new TrayIcon(agent.Port, agent.Certificates, agent.Consent))
                {
                    Assert.Equal(CertificateFileStore.Folder, OpenWith(tray, "Open certificate folder", opened));
                    Assert.Equal(AgentLog.Folder, OpenWith(tray, "Open log folder", opened));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }

        [Fact]
        public void AllowedWebsitesCanAllBeRemoved()
        {
            using (TestAgent agent = new TestAgent())
            using (TrayIcon tray = new TrayIcon(agent.Port, agent.Certificates, agent.Consent))
            {
                agent.Dialogs.Answer("Yes");
                // This only grants the origin so there is one to remove; the reply is not checked.
                agent.Post("/sign", "{}");
                agent.Dialogs.Answer("Yes");
                // The Yes queued just before answers the item's dialog, and removing every site
                // deletes the AllowedOrigins key.
                TestAgent.Click(tray, "Allowed websites...");
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\ralrevel-agent\AllowedOrigins"));

                agent.Dialogs.Answer("OK");
                // With no sites left the item shows one more dialog, answered OK, making three
                // with the consent.
                TestAgent.Click(tray, "Allowed websites...");
                Assert.Equal(3, agent.Dialogs.Shown);
            }
        }

        [Fact]
        public void StartWithWindowsTogglesTheRunValue()
        {
            using (TestAgent agent = new TestAgent())
            using (TrayIcon tray = new TrayIcon(agent.Port, agent.Certificates, agent.Consent))
            {
                const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
                TestAgent.Click(tray, "Start with Windows");
                // The Run value holds the executable path in quotes.
                Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.GetValue(run, "ralrevel-agent", null));
                Assert.True(TestAgent.Item(tray, "Start with Windows").Checked);
                TestAgent.Click(tray, "Start with Windows");
                Assert.Null(Registry.GetValue(run, "ralrevel-agent", null));
                Assert.False(TestAgent.Item(tray, "Start with Windows").Checked);
            }
        }

        [Fact]
        public void ExitEndsTheMessageLoop()
        {
            using (TestAgent agent = new TestAgent())
            using (TrayIcon tray = new TrayIcon(agent.Port, agent.Certificates, agent.Consent))
            {
                int ticks = 0;
                using (System.Windows.Forms.Timer exit = new System.Windows.Forms.Timer())
                {
                    exit.Interval = 100;
                    // A second tick only comes when Exit left the loop running.
                    exit.Tick += delegate { if (++ticks == 1) TestAgent.Click(tray, "Exit"); else Application.ExitThread(); };
                    exit.Start();
                    // Application.Run with no form runs a message loop on this thread until
                    // ExitThread is called, which the Exit item must do.
                    Application.Run();
                }
                Assert.Equal(1, ticks);
            }
        }

        [Fact]
        public void LeftClickShowsTheRunningNotice()
        {
            using (TestAgent agent = new TestAgent())
            using (TrayIcon tray = new TrayIcon(agent.Port, agent.Certificates, agent.Consent))
            {
                // The protected OnMouseClick is invoked with a left-button event to raise what a
                // user's left click would.
                typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(TestAgent.Icon(tray), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                // Checked before the startup notice is due, a second after start.
                Assert.True(TestAgent.NoticeShown("(port " + agent.Port + ")"));
            }
        }

        private static string OpenWith(TrayIcon tray, string item, string opened)
        {
            File.Delete(opened);
            TestAgent.Click(tray, item);
            // Waits up to 500 tries of 10 ms for the marker file; the extra 50 ms covers printf
            // writing after the shell's redirect has already created it.
            for (int i = 0; i < 500 && !File.Exists(opened); i++) Thread.Sleep(10);
            Thread.Sleep(50);
            return File.ReadAllText(opened);
        }
    }
}
