/*
 * Runs the loyalty service from stubs/LoyaltyService on a loopback port chosen through Start's
 * default port 0, seeded with Seed, and talks to it only through ConnectionClient, PosApi and
 * Config. Each test starts its own host inside a using block, so balances, claims and stored
 * replies never carry over between tests. The checks cover claiming a terminal by install code,
 * the status and code of refusals, and replaying a keyed request.
 */
using System;
using System.IO;
using LoyaltyService;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>The loyalty service stand-in on loopback, driven through the plug-in's own clients.</summary>
    public class LoyaltyServiceTests
    {
        private const string Terminal = "6f1c2a9e-4b7d-4e21-9a3f-0c5d8e7b1a24";
        /// <summary>
        /// One terminal with token "tok" and a 50 percent redeem limit, plus one install code bound
        /// to it. There are two cards on the same phone: card 1001 with 50.00 and 5 percent
        /// accrual, and card 1002 with nothing. The shared phone is what makes a lookup by phone
        /// digits ambiguous.
        /// </summary>
        private const string Seed = "{\"terminals\":[{\"id\":\"" + Terminal + "\",\"token\":\"tok\"}],\"redeem_percent\":\"50\","
            + "\"install_codes\":[{\"code\":\"482913\",\"terminal_id\":\"" + Terminal + "\"}],\"cards\":["
            + "{\"code\":\"1001\",\"phone\":\"+7 900 000-00-01\",\"guest_name\":\"Анна\",\"balance\":\"50.00\",\"accrual_percent\":\"5\"},"
            + "{\"code\":\"1002\",\"phone\":\"+7 900 000-00-01\",\"balance\":\"0.00\"}]}";

        /// <summary>
        /// Uses a 10-second timeout; the token parameter lets a case send a wrong one.
        /// </summary>
        private static PosApi Api(LoyaltyServiceHost service, string token = "tok") => new PosApi(service.Url, token, TimeSpan.FromSeconds(10));

        [Fact]
        public void ConnectByCodeClaimsTheSeededTerminalOnceAndItsConfigSaves()
        {
            string root = Directory.CreateTempSubdirectory("zl-service").FullName;
            try
            {
                using (var service = LoyaltyServiceHost.Start(Seed))
                {
                    var client = new ConnectionClient(new Uri(service.Url), Path.Combine(root, "device"), Identity());
                    // A code with no seeded entry is refused before the valid one is tried.
                    Assert.Equal("connection_claim_refused", Assert.Throws<InvalidOperationException>(() => client.Connect("000000")).Message);
                    ConnectionResult result = client.Connect("482913");
                    Assert.Equal(Terminal, result.TerminalId);
                    // The same device claims again and gets the same terminal; another device is refused.
                    Assert.Equal(Terminal, client.Connect("482913").TerminalId);
                    // A second client with its own device directory counts as another device, so
                    // the already claimed code is refused for it.
                    var other = new ConnectionClient(new Uri(service.Url), Path.Combine(root, "other"), Identity());
                    Assert.Equal("connection_claim_refused", Assert.Throws<InvalidOperationException>(() => other.Connect("482913")).Message);
                    // The returned config saves and loads as it is; its api_url is the service
                    // host from the reply, not the loopback URL the client connected to.
                    Config.Save(Path.Combine(root, "config"), result.ConfigJson);
                    Config config = Config.Load(Path.Combine(root, "config"));
                    Assert.Equal("tok", config.Token);
                    Assert.Equal("https://app.loyalty-service.example", config.Api);
                    Assert.False(config.RulesCheckoutEnabled);
                }
            }
            finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// The phone digits match both seeded cards, so that lookup is ambiguous. 60.00 is more
        /// than the 50.00 balance. 30.00 on an order sum of 40 exceeds the 20.00 that the seed's 50
        /// percent allows.
        /// </summary>
        [Theory]
        [InlineData("bad", "1001", null, 401, "pos_token_invalid")]
        [InlineData("tok", "9999", null, 404, "card_not_found")]
        [InlineData("tok", "79000000001", null, 409, "card_ambiguous")]
        [InlineData("tok", "1001", "60.00", 409, "insufficient_balance")]
        [InlineData("tok", "1001", "30.00", 409, "redeem_limit_exceeded")]
        public void RefusalsAreDefiniteCarryKnownCodesAndMoveNothing(string token, string card, string redeem, int status, string code)
        {
            using (var service = LoyaltyServiceHost.Start(Seed))
            {
                var api = Api(service, token); string order = PosApi.OrderId(Guid.NewGuid());
                var error = Assert.Throws<PosApiException>(() =>
                {
                    if (redeem == null) api.Identify(card);
                    else api.Redeem(order, "pay:1", card, PosApi.ParseMoney(redeem), 40m);
                });
                Assert.Equal(status, error.Status);
                Assert.Equal(code, error.Code);
                // Each refusal is a definite answer, not an unknown outcome, and the balance read
                // with the valid token is still 50.00 afterwards.
                Assert.False(error.IsUnknownOutcome);
                Assert.Equal("50.00", Api(service).Identify("1001", order, 40m).Balance);
            }
        }

        [Fact]
        public void RepeatedKeyGivesTheFirstReplyAndAnotherBodyIsRefused()
        {
            using (var service = LoyaltyServiceHost.Start(Seed))
            {
                var api = Api(service); string path = PosApi.OrderPath(PosApi.OrderId(Guid.NewGuid()), "redeem");
                // Redeeming 10 on an order of 100 is within the 50 percent limit of 50, and it
                // leaves card 1001 with 50.00 - 10 = 40.00.
                string body = Json.Write(PosApi.RedeemBody("pay:1", "1001", 10m, 100m));
                string first = api.PostRaw(path, body);
                Assert.Equal("40.00", Json.Read<Operation>(first).Balance);
                // The same path and body get back the stored reply text unchanged and debit
                // nothing again.
                Assert.Equal(first, api.PostRaw(path, body));
                // The same key with 11 instead of 10 is refused with 409, and the balance stays at
                // 40.00.
                var error = Assert.Throws<PosApiException>(() => api.PostRaw(path, Json.Write(PosApi.RedeemBody("pay:1", "1001", 11m, 100m))));
                Assert.Equal(409, error.Status);
                Assert.Equal("40.00", api.Identify("1001").Balance);
            }
        }

        // A host the SDK contract table accepts: a V9 front with the stand-in SDK's contract.
        private static ConnectionHostIdentity Identity() => new ConnectionHostIdentity("9.1.0.0", "V9", "9.0.0.0",
            new string('1', 64), Guid.Parse("5a0d6c1e-2b3f-4c5d-8e9f-0a1b2c3d4e5f"), FrontHostContracts.VerifySdk(typeof(Resto.Front.Api.PluginContext).Assembly));
    }
}
