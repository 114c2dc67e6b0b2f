/*
 * Tests certificate selection and signing over the agent's HTTP routes, using .pfx files from the
 * test data folder that are copied beside the agent or imported into the Personal store. The
 * queued dialog answers follow the order the agent shows them: the origin consent first, then one
 * password prompt per file, then the picker when more than one candidate remains. The agent
 * remembers the chosen certificate between calls, and /sign takes the thumbprint that selection
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace PelveNo.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void SelectOffersStoreAndFileCertificatesInThePickerAndRemembersTheChoice()
        {
            using (TestAgent agent = new TestAgent())
            {
                agent.AddToStore("second.pfx");
                agent.AddFile("signer.pfx");
                // Queued for the first call: consent, the password for signer.pfx, then Cancel in
                // the picker; the store certificate asks no password, as only four dialogs are
                // counted at the end.
                agent.Dialogs.Answer("Yes");
                agent.Dialogs.Answer("OK", TestAgent.Password);
                agent.Dialogs.Answer("Cancel");
                string cancelled = agent.Post("/certificate/select", "");
                Assert.Equal(400, TestAgent.Status(cancelled));
                Assert.Contains("No certificate selected.", cancelled);

                // Store certificates come first, so the file's is the second row.
                agent.Dialogs.Pick(1);
                // The password is not asked again, so signer.pfx stays unlocked after the
                // cancelled call.
                Dictionary<string, object> selected = TestAgent.Json(agent.Post("/certificate/select", ""));
                Assert.Equal(TestAgent.Load("signer.pfx").Thumbprint, selected["thumbprint"]);
                Assert.Equal("Test Signer", selected["subject"]);
                // The expiry is given as UTC in ISO 8601 form, and cert as the base64 of the
                // certificate's DER bytes.
                Assert.Equal("2125-01-01T00:00:00Z", selected["validTo"]);
                Assert.Equal(Convert.ToBase64String(TestAgent.Load("signer.pfx").RawData), selected["cert"]);

                // The third call shows no dialog and returns the earlier choice, which keeps Shown
                // at four.
                Assert.Equal(selected["thumbprint"], TestAgent.Json(agent.Post("/certificate/select", ""))["thumbprint"]);
                Assert.Equal(4, agent.Dialogs.Shown);
            }
        }

        [Fact]
        public void SignReturnsAPkcs1SignatureOfTheDigest()
        {
            using (TestAgent agent = new TestAgent())
            {
                agent.AddFile("signer.pfx");
                agent.Dialogs.Answer("Yes");
                agent.Dialogs.Answer("OK", TestAgent.Password);
                // A single candidate is taken without the picker.
                object thumbprint = TestAgent.Json(agent.Post("/certificate/select", ""))["thumbprint"];
                Assert.Equal(2, agent.Dialogs.Shown);

                // The agent signs a digest the caller computed, not the document, and the
                // signature is checked with the public key from the same .pfx.
                byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("document"));
                string reply = agent.Post("/sign", "{\"thumbprint\":\"" + thumbprint + "\",\"hash\":\"" + Convert.ToBase64String(digest) + "\"}");
                byte[] signature = Convert.FromBase64String((string)TestAgent.Json(reply)["signature"]);
                Assert.True(TestAgent.Load("signer.pfx").GetRSAPublicKey().VerifyHash(digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void SignRefusesBadInput()
        {
            using (TestAgent agent = new TestAgent())
            {
                agent.Dialogs.Answer("Yes");
                // 32 bytes, the length of a SHA-256 digest, so this hash passes the format checks
                // and the unknown thumbprint "00" is what gives 404.
                string digest = Convert.ToBase64String(new byte[32]);
                Assert.Contains("hash must be base64", agent.Post("/sign", "{\"hash\":\"not base64!\"}"));
                // 31 bytes decode as base64 but are refused for their length.
                Assert.Contains("hash must be a SHA-256 digest", agent.Post("/sign", "{\"hash\":\"" + Convert.ToBase64String(new byte[31]) + "\"}"));
                Assert.Equal(404, TestAgent.Status(agent.Post("/sign", "{\"thumbprint\":\"00\",\"hash\":\"" + digest + "\"}")));
                string notJson = agent.Post("/sign", "not json");
                Assert.Equal(400, TestAgent.Status(notJson));
                Assert.Contains("Invalid JSON request", notJson);
            }
        }

        [Fact]
        public void ProviderErrorsMapToUserMessages()
        {
            // DescribeCryptoError is private and static, so it is reached by reflection and given
            // a CryptographicException built from an HRESULT.
            MethodInfo describe = typeof(CertificateService).GetMethod("DescribeCryptoError", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("Incorrect PIN. The token locks after a few wrong attempts.", describe.Invoke(null, new object[] { new CryptographicException(unchecked((int)0x8010006B)) }));
            // A code with no message of its own is reported with the code as eight hex digits.
            Assert.EndsWith("(code 0x80091234)", (string)describe.Invoke(null, new object[] { new CryptographicException(unchecked((int)0x80091234)) }));
        }

        [Fact]
        public void OnlyUsableSigningCertificatesAreCandidates()
        {
            using (TestAgent agent = new TestAgent())
            {
                agent.Dialogs.Answer("Yes");
                // Each of the three files is unlocked with the right password, giving four dialogs
                // with the consent, yet none of their certificates becomes a candidate.
                foreach (string unusable in new[] { "ca.pfx", "encipher.pfx", "expired.pfx" })
                {
                    agent.AddFile(unusable);
                    agent.Dialogs.Answer("OK", TestAgent.Password);
                }
                string reply = agent.Post("/certificate/select", "");
                Assert.Equal(404, TestAgent.Status(reply));
                Assert.Contains("No valid digital signature certificate found", reply);
                Assert.Equal(4, agent.Dialogs.Shown);
            }
        }

        [Fact]
        public void ThreeWrongPasswordsSkipTheFile()
        {
            using (TestAgent agent = new TestAgent())
            {
                agent.AddFile("signer.pfx");
                agent.Dialogs.Answer("Yes");
                for (int i = 0; i < 3; i++) agent.Dialogs.Answer("OK", "wrong");
                Assert.Equal(404, TestAgent.Status(agent.Post("/certificate/select", "")));
                // After three wrong passwords the file is not offered again, so the second call
                // shows no dialog and Shown stays at four.
                Assert.Equal(404, TestAgent.Status(agent.Post("/certificate/select", "")));
                Assert.Equal(4, agent.Dialogs.Shown);
            }
        }
    }
}
