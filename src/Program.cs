/*
 * Entry point. A session-scoped named mutex lets only one instance run, and the port comes from an
 * optional --port argument. Run wires the dialog dispatcher, consent, certificate service, request
 * API and HTTP server together, then shows the tray icon and runs the Windows Forms message loop.
 * The loop ends when the tray's Exit calls Application.ExitThread; the tray is then disposed and
 * the server stopped.
 */
using System;
using System.Windows.Forms;

namespace PelveNo
{
    internal static class Program
    {
        /// <summary>
        /// Also names the mutex and the autostart registry value.
        /// </summary>
        public const string Name = "ralrevel-agent";
        public const string DisplayName = "LanvoNo Sign Agent";
        public const string Version = "1.1.0";
        public const int DefaultPort = 47213;

        [STAThread]
        private static void Main(string[] args)
        {
            bool created;
            // "Local\" scopes the mutex to the current session; created is false when another
            // instance in this session already holds it.
            using (System.Threading.Mutex single = new System.Threading.Mutex(true, "Local\\" + Name, out created))
            {
                if (!created)
                {
                    // Tell the user where to find the copy that already runs.
                    MessageBox.Show("LanvoNo Sign Agent is already running.\n\nLook for its icon near the clock (click ^ if it is hidden). Right-click the icon for options.",
                        DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The mutex stays held for the whole run, because Run returns only after the
                // message loop ends.
                Run(ParsePort(args));
            }
        }

        private static void Run(int port)
        {
            // Created first and on this thread, so dialogs requested from HTTP threads are
            // marshalled here.
            UiDispatcher ui = new UiDispatcher();
            OriginConsent consent = new OriginConsent(ui);
            CertificateService certificates = new CertificateService(ui, new CertificateFileStore(ui));
            AgentApi api = new AgentApi(port, certificates, consent);
            HttpServer server = new HttpServer(port, api.Handle);
            try
            {
                // A port already in use is reported here, and the agent exits without showing a
                // tray icon.
                server.Start();
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                MessageBox.Show("Cannot listen on 127.0.0.1:" + port + ".\n\n" + ex.Message, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            AgentLog.Write("Started " + Version + " on 127.0.0.1:" + port);
            using (TrayIcon tray = new TrayIcon(port, certificates, consent))
            {
                // Message loop with no main form; it keeps the hidden owner window and the tray
                // responsive until Exit.
                Application.Run();
            }
            server.Stop();
            AgentLog.Write("Stopped");
        }

        private static int ParsePort(string[] args)
        {
            // Stops one short of the end because --port needs a following value. "--port 5000"
            // gives 5000, while "--port 80" or "--port x" is skipped, falling back to 47213 if no
            // other pair matches.
            for (int i = 0; i < args.Length - 1; i++)
            {
                int port;
                if (args[i] == "--port" && int.TryParse(args[i + 1], out port) && port > 1024 && port < 65536)
                {
                    return port;
                }
            }
            return DefaultPort;
        }
    }
}
