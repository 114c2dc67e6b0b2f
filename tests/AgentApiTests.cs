/*
 * Exercises the agent's request guards and origin consent by sending raw HTTP to a TestAgent,
 * which listens on a free loopback port and answers the agent's dialogs from a queue that each
 * test fills in order. TestAgent clears the consent registry key on start and on dispose, so no
 * consent carries over between tests.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace PelveNo.Tests
{
    public class AgentApiTests
    {
        [Fact]
        public void StatusAnswersAnyLoopbackCaller()
        {
            using (TestAgent agent = new TestAgent())
            {
                // No Origin header is sent and the status route still answers 200, while the same
                // route with a foreign Host is refused in the next test.
                string reply = agent.Request("GET", "/status", "Host: localhost:" + agent.Port + "\r\n", "");
                Assert.Equal(200, TestAgent.Status(reply));
                Dictionary<string, object> status = TestAgent.Json(reply);
                Assert.Equal("ralrevel-agent", status["name"]);
                Assert.Equal("1.1.0", status["version"]);
                Assert.Equal(agent.Port, status["port"]);
            }
        }

        [Fact]
        public void GuardsRefuseForeignHostsNonPageCallersAndBadRequests()
        {
            using (TestAgent agent = new TestAgent())
            {
                string host = "Host: 127.0.0.1:" + agent.Port + "\r\n";
                string page = host + "Origin: " + TestAgent.Origin + "\r\n";
                // A foreign Host name with the agent's own port is refused with 403 even on the
                // status route.
                string rebound = agent.Request("GET", "/status", "Host: attacker.example:" + agent.Port + "\r\n", "");
                Assert.Equal(403, TestAgent.Status(rebound));
                Assert.Contains("Invalid host", rebound);
                // POST /sign with no Origin, or with the literal Origin null, is refused before
                // any consent dialog, as the zero dialog count at the end shows.
                Assert.Equal(403, TestAgent.Status(agent.Request("POST", "/sign", host, "{}")));
                Assert.Equal(403, TestAgent.Status(agent.Request("POST", "/sign", host + "Origin: null\r\n", "{}")));

                string preflight = agent.Request("OPTIONS", "/sign", page, "");
                Assert.Equal(204, TestAgent.Status(preflight));
                Assert.Contains("Access-Control-Allow-Origin: " + TestAgent.Origin + "\r\n", preflight);
                // A known path with the wrong method answers 404, the same as an unknown path.
                Assert.Equal(404, TestAgent.Status(agent.Request("GET", "/sign", page, "")));
                Assert.Equal(404, TestAgent.Status(agent.Request("POST", "/unknown", page, "")));

                Assert.Equal(400, TestAgent.Status(agent.Send("NONSENSE\r\n\r\n")));
                // Only headers go out, claiming 70000 bytes; the agent answers 400 and closes the
                // connection without waiting for a body, or Send would never return.
                Assert.Equal(400, TestAgent.Status(agent.Send("POST /sign HTTP/1.1\r\n" + page + "Content-Length: 70000\r\n\r\n")));
                Assert.Equal(0, agent.Dialogs.Shown);
            }
        }

        [Fact]
        public void ConsentIsAskedOnceAndOnlyYesIsRemembered()
        {
            using (TestAgent agent = new TestAgent())
            {
                agent.Dialogs.Answer("No");
                Assert.Equal(403, TestAgent.Status(agent.Post("/sign", "{}")));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\ralrevel-agent\AllowedOrigins"));

                agent.Dialogs.Answer("Yes");
                // Past consent, the missing hash is what the request fails on.
                Assert.Equal(400, TestAgent.Status(agent.Post("/sign", "{}")));
                // This second call shows no dialog, so Shown counts only the No and the Yes: a
                // refusal is asked again, a grant is stored as the origin's value "1".
                Assert.Equal(400, TestAgent.Status(agent.Post("/sign", "{}")));
                Assert.Equal(2, agent.Dialogs.Shown);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ralrevel-agent\AllowedOrigins"))
                {
                    Assert.Equal("1", key.GetValue(TestAgent.Origin));
                }
            }
        }
    }
}
