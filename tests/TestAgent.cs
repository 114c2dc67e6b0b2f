using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelveNo.Tests
{
    /// <summary>
    /// Answers the agent's modal dialogs in order from a WinForms timer, which ticks inside
    /// their modal loops on the thread that made it.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private readonly Timer timer = new Timer();
        private readonly HashSet<Form> answered = new HashSet<Form>();

        public int Shown;

        public Dialogs()
        {
            timer.Interval = 50;
            timer.Tick += delegate { AnswerOpenDialogs(); };
            timer.Start();
        }

        /// <summary>Types text into the dialog's text box, if given, then clicks a button.</summary>
        public void Answer(string button, string text = null)
        {
            answers.Enqueue(form =>
            {
                if (text != null) Find<TextBox>(form, null).Text = text;
                Find<Button>(form, button).PerformClick();
            });
        }

        public void Pick(int row)
        {
            answers.Enqueue(form =>
            {
                Find<ListView>(form, null).Items[row].Selected = true;
                Find<Button>(form, "OK").PerformClick();
            });
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        private void AnswerOpenDialogs()
        {
            Form[] open = new Form[Application.OpenForms.Count];
            ((System.Collections.ICollection)Application.OpenForms).CopyTo(open, 0);
            foreach (Form form in open)
            {
                if (!form.Modal || !form.Visible || !answered.Add(form)) continue;
                Shown++;
                // A dialog nobody expected is cancelled, so a test fails instead of hanging.
                if (answers.Count == 0) form.DialogResult = DialogResult.Cancel;
                else answers.Dequeue()(form);
            }
        }

        private static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                if (control is T && (text == null || control.Text == text)) return (T)control;
            }
            throw new InvalidOperationException("No " + typeof(T).Name + " " + text + " in " + parent.Text);
        }
    }

    /// <summary>
    /// The agent as Program.Run joins it, on a free loopback port, with a clean consent
    /// registry and no certificate left by an earlier run.
    /// </summary>
    internal sealed class TestAgent : IDisposable
    {
        public const string Origin = "https://sign.example";
        public const string Password = "test";

        public readonly int Port = FreePort();
        public readonly Dialogs Dialogs = new Dialogs();
        public readonly OriginConsent Consent;
        public readonly CertificateService Certificates;
        private readonly HttpServer server;
        private readonly List<string> files = new List<string>();
        private readonly List<X509Certificate2> stored = new List<X509Certificate2>();

        public TestAgent()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ralrevel-agent", false);
            // Windows always has a Personal store; Mono makes it on first use.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Close();
            UiDispatcher ui = new UiDispatcher();
            Consent = new OriginConsent(ui);
            Certificates = new CertificateService(ui, new CertificateFileStore(ui));
            server = new HttpServer(Port, new AgentApi(Port, Certificates, Consent).Handle);
            server.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static X509Certificate2 Load(string name)
        {
            return new X509Certificate2(DataFile(name), Password, X509KeyStorageFlags.Exportable);
        }

        /// <summary>Puts a test .pfx beside the agent, where CertificateFileStore looks.</summary>
        public void AddFile(string name)
        {
            string path = Path.Combine(CertificateFileStore.Folder, name);
            File.Copy(DataFile(name), path, true);
            files.Add(path);
        }

        /// <summary>
        /// Puts a certificate with its key into the Personal store, where a USB token's
        /// certificate appears, the way the README does it under Mono.
        /// </summary>
        public void AddToStore(string name)
        {
            string cer = Path.Combine(Path.GetTempPath(), "ralrevel-agent-test.cer");
            X509Certificate2 certificate = Load(name);
            File.WriteAllBytes(cer, certificate.Export(X509ContentType.Cert));
            Run("certmgr", "-add -c My " + cer);
            File.Delete(cer);
            stored.Add(certificate);
            // Mono keeps the key apart from the store, as a key pair file that is removed with
            // the test's other files.
            string keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
            List<string> before = new List<string>(Directory.Exists(keys) ? Directory.GetFiles(keys) : new string[0]);
            Run("certmgr", "-importKey -c -p " + Password + " My " + DataFile(name));
            files.AddRange(Array.FindAll(Directory.GetFiles(keys), key => !before.Contains(key)));
        }

        /// <summary>Sends raw bytes and reads the whole reply, pumping the UI thread meanwhile.</summary>
        public string Send(string request)
        {
            Task<string> reply = Task.Run(() =>
            {
                using (TcpClient client = new TcpClient("127.0.0.1", Port))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(request);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
                }
            });
            while (!reply.Wait(10)) Application.DoEvents();
            return reply.Result;
        }

        public string Request(string method, string path, string headers, string body)
        {
            return Send(method + " " + path + " HTTP/1.1\r\n" + headers + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
        }

        /// <summary>A request from the test web page, with a loopback Host and its Origin.</summary>
        public string Post(string path, string body)
        {
            return Request("POST", path, "Host: 127.0.0.1:" + Port + "\r\nOrigin: " + Origin + "\r\n", body);
        }

        public static int Status(string reply)
        {
            return int.Parse(reply.Split(' ')[1]);
        }

        public static Dictionary<string, object> Json(string reply)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
        }

        public static NotifyIcon Icon(TrayIcon tray)
        {
            return (NotifyIcon)typeof(TrayIcon).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        }

        public static ToolStripMenuItem Item(TrayIcon tray, string text)
        {
            foreach (ToolStripItem item in Icon(tray).ContextMenuStrip.Items)
            {
                if (item.Text == text) return (ToolStripMenuItem)item;
            }
            throw new InvalidOperationException("No tray item " + text);
        }

        /// <summary>Clicks an item of the tray icon's menu, as the user does.</summary>
        public static void Click(TrayIcon tray, string text)
        {
            Item(tray, text).PerformClick();
        }

        /// <summary>Under Mono a balloon tip is a window whose text is the balloon's.</summary>
        public static bool NoticeShown(string text)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.Visible && form.Text.Contains(text)) return true;
            }
            return false;
        }

        public void Dispose()
        {
            server.Stop();
            Dialogs.Dispose();
            foreach (string path in files) File.Delete(path);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 certificate in stored) store.Remove(certificate);
            store.Close();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ralrevel-agent", false);
        }

        private static string DataFile(string name)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(TestAgent).Assembly.Location), "data", name);
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
