/*
 * Tests ConnectionClient in two steps: the constructor's check of the endpoint, and Connect's
 * refusals when given an install code. Connect runs against a Loopback server that answers with a
 * fixed status and body, or against an unused port when no server is wanted. It may also find a
 * device.json written beforehand in its directory. Every refusal is read from the
 * InvalidOperationException message; success is checked on the terminal id and the config JSON
 * that Connect returns.
 */
using System;
using System.IO;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    public class ConnectionClientTests
    {
        private const string Terminal = "11111111-1111-1111-1111-111111111111";
        /// <summary>
        /// Head opens a claim reply up to the config's token, so cases can finish the config with
        /// their own api_url and rules flag; Good uses the service host with rules checkout off.
        /// </summary>
        private const string Head = "{\"terminal_id\":\"" + Terminal + "\",\"config\":{\"token\":\"t\",";
        private const string Good = Head + "\"api_url\":\"https://app.loyalty-service.example\",\"rules_checkout_enabled\":false}}";
        /// <summary>
        /// Device opens a device.json whose FrontTerminalId equals the Guid in Identity() but whose
        /// TerminalId differs from Terminal; cases close it with a Configured flag.
        /// </summary>
        private const string Device = "{\"Version\":1,\"FrontTerminalId\":\"5a0d6c1e-2b3f-4c5d-8e9f-0a1b2c3d4e5f\",\"Nonce\":\""
            + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\",\"TerminalId\":\"22222222-2222-2222-2222-222222222222\",";

        [Theory]
        [InlineData("https://app.loyalty-service.example/", true)]
        [InlineData("http://127.0.0.1:5000/", true)]
        [InlineData("http://[::1]:5000/", true)]
        [InlineData("https://app.zenralor.example/", false)]
        [InlineData("http://app.loyalty-service.example/", false)]
        [InlineData("https://app.loyalty-service.example:8443/", false)]
        [InlineData("http://localhost:5000/", false)]
        [InlineData("http://127.0.0.1:5000/api", false)]
        [InlineData("http://user@127.0.0.1:5000/", false)]
        [InlineData("http://127.0.0.1:5000/?a=1", false)]
        public void ConstructorAcceptsOnlyTheServiceHostOrLoopback(string endpoint, bool allowed)
        {
            // A null identity is checked after the endpoint, so it tells the two apart.
            if (allowed) Assert.Throws<ArgumentNullException>(() => new ConnectionClient(new Uri(endpoint), "unused", null));
            else Assert.Equal("connection_endpoint_not_allowed",
                Assert.Throws<InvalidOperationException>(() => new ConnectionClient(new Uri(endpoint), "unused", null)).Message);
        }

        /// <summary>
        /// Refused are a blank code, a 403, no server at all, a non-object reply, and a reply whose
        /// api_url is loopback http or whose rules checkout is on. Three device.json states are
        /// refused too. With Configured true the test expects already_configured even though the
        /// terminal ids also differ.
        /// </summary>
        [Theory]
        [InlineData(null, "code", 200, Good, null)]
        [InlineData(null, " ", 200, Good, "connection_code_invalid")]
        [InlineData(null, "code", 403, "{}", "connection_claim_refused")]
        [InlineData(null, "code", 0, null, "connection_request_failed")]
        [InlineData(null, "code", 200, "[]", "connection_response_invalid")]
        [InlineData(null, "code", 200, Head + "\"api_url\":\"http://127.0.0.1\",\"rules_checkout_enabled\":false}}", "connection_response_invalid")]
        [InlineData(null, "code", 200, Head + "\"api_url\":\"https://app.loyalty-service.example\",\"rules_checkout_enabled\":true}}", "connection_response_invalid")]
        [InlineData(Device + "\"Configured\":false}", "code", 200, Good, "connection_terminal_changed")]
        [InlineData(Device + "\"Configured\":true}", "code", 200, Good, "connection_already_configured")]
        [InlineData("{}", "code", 200, Good, "connection_device_invalid")]
        public void ConnectRefusesWhatItCannotTrust(string device, string code, int status, string reply, string refusal)
        {
            string root = Directory.CreateTempSubdirectory("zl-connect").FullName;
            try
            {
                string directory = Path.Combine(root, "device");
                using (var server = status == 0 ? null : new Loopback(status, reply))
                {
                    // Status 0 means no Loopback server, so the client points at a port from
                    // Loopback.FreePort where nothing listens and the request itself fails.
                    var client = new ConnectionClient(new Uri(server?.Url ?? "http://127.0.0.1:" + Loopback.FreePort() + "/"),
                        directory, Identity());
                    if (device != null)
                    {
                        // device.json is written after the client is built but before Connect,
                        // with the same owner-only permissions that ConfigTests gives its files.
                        string file = Path.Combine(directory, "device.json");
                        File.WriteAllText(file, device);
                        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                    if (refusal == null)
                    {
                        ConnectionResult result = client.Connect(code);
                        Assert.Equal(Terminal, result.TerminalId);
                        // The expected text escapes each forward slash as \/ while the reply did
                        // not, so ConfigJson is the config object written out again, not the
                        // reply's raw text.
                        Assert.Equal("{\"token\":\"t\",\"api_url\":\"https:\\/\\/app.loyalty-service.example\",\"rules_checkout_enabled\":false}",
                            result.ConfigJson);
                    }
                    else Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => client.Connect(code)).Message);
                }
            }
            finally { Directory.Delete(root, true); }
        }

        // A host the SDK contract table accepts: a V9 front with the stand-in SDK's contract.
        private static ConnectionHostIdentity Identity() => new ConnectionHostIdentity("9.1.0.0", "V9", "9.0.0.0",
            new string('1', 64), Guid.Parse("5a0d6c1e-2b3f-4c5d-8e9f-0a1b2c3d4e5f"), FrontHostContracts.VerifySdk(typeof(Resto.Front.Api.PluginContext).Assembly));
    }
}
