/*
 * Runs Program.Main through reflection on the test thread, where it blocks in its message loop,
 * while a WinForms timer on the same thread checks the running agent and then ends the loop. Other
 * tests call the private ParsePort by reflection and check AgentLog's rotation directly.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PelveNo.Tests
{
    public class ProgramTests
    {
        private static readonly string Log = Path.Combine(AgentLog.Folder, "ralrevel-agent.log");

        [Fact]
        public void StartListensShowsTheNoticeAndStopsOnExit()
        {
            int port = TestAgent.FreePort();
            string status = null;
            bool notice = false;
            // The deadline lets the timer end the loop even when no notice appears, so the test
            // fails on its asserts instead of hanging.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            using (System.Windows.Forms.Timer check = new System.Windows.Forms.Timer())
            {
                check.Interval = 100;
                check.Tick += delegate
                {
                    // The notice is due a second after the tray icon is in place.
                    notice = TestAgent.NoticeShown("(port " + port + ")");
                    if (!notice && DateTime.Now < deadline) return;
                    check.Stop();
                    // The status is read while the agent still runs, before the loop is ended
                    // below.
                    status = Task.Run(() => Get(port)).Result;
                    // What the tray's Exit item does.
                    Application.ExitThread();
                };
                check.Start();
                Main("--port", port.ToString());
            }
            Assert.Contains("\"port\":" + port, status);
            Assert.True(notice);
            string[] log = File.ReadAllLines(Log);
            Assert.EndsWith("Started 1.1.0 on 127.0.0.1:" + port, log[log.Length - 2]);
            Assert.EndsWith("Stopped", log[log.Length - 1]);
            // Once Main has returned nothing listens on the port, so connecting throws and Wait
            // wraps the error in an AggregateException.
            Assert.Throws<AggregateException>(() => Task.Run(() => Get(port)).Wait());
        }

        [Fact]
        public void StartEndsOnATakenPortOrASecondCopy()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                TcpListener taken = new TcpListener(System.Net.IPAddress.Loopback, TestAgent.FreePort());
                taken.Start();
                dialogs.Answer("OK");
                // Main reports the taken port in one dialog, answered OK, and returns instead of
                // entering its loop.
                Main("--port", ((System.Net.IPEndPoint)taken.LocalEndpoint).Port.ToString());
                taken.Stop();
                Assert.Equal(1, dialogs.Shown);

                // Holding the agent's named mutex makes Main act as a second copy: it shows one
                // dialog and returns.
                using (new Mutex(true, "Local\\ralrevel-agent"))
                {
                    dialogs.Answer("OK");
                    Main("--port", TestAgent.FreePort().ToString());
                }
                Assert.Equal(2, dialogs.Shown);
            }
        }

        [Fact]
        public void PortFallsBackToTheDefault()
        {
            MethodInfo parse = typeof(Program).GetMethod("ParsePort", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(50000, parse.Invoke(null, new object[] { new[] { "--port", "50000" } }));
            // 1024 and 65536 are refused just like a non-numeric or missing value, so each falls
            // back to DefaultPort.
            foreach (string[] args in new[] { new[] { "--port", "1024" }, new[] { "--port", "65536" }, new[] { "--port", "x" }, new[] { "--port" } })
            {
                Assert.Equal(Program.DefaultPort, parse.Invoke(null, new object[] { args }));
            }
        }

        [Fact]
        public void LogIsMovedAsideWhenPastOneMebibyte()
        {
            Directory.CreateDirectory(AgentLog.Folder);
            // One byte past a mebibyte, so the next Write moves the whole file to .old and starts
            // a new log whose line ends with two spaces and the message.
            File.WriteAllBytes(Log, new byte[1048577]);
            AgentLog.Write("after rotation");
            Assert.Equal(1048577, new FileInfo(Log + ".old").Length);
            Assert.EndsWith("  after rotation", File.ReadAllText(Log).TrimEnd());
        }

        private static void Main(params string[] args)
        {
            // The args array is wrapped in an object array so it reaches Main as its one string[]
            // parameter.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        private static string Get(int port)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] request = System.Text.Encoding.ASCII.GetBytes("GET /status HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                // ReadToEnd returns only when the agent closes the connection after its reply.
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }
    }
}
