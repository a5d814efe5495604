/*
 * Runs the PosApi client against a one-shot local HTTP server and checks the request line, bearer
 * header and body it sends, and what it returns or throws. Loopback takes a free port, answers
 * exactly one request with a fixed status and reply, and keeps what it received for the test to
 * assert on. The tests cover raw and typed calls, how failures are classified, checking the echoed
 * order on execution bindings, and culture-independent money text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>Answers one request on a free loopback port and records it.</summary>
    internal sealed class Loopback : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Task served;
        /// <summary>
        /// Computed once per instance; the trailing slash is required by HttpListener prefixes, and
        /// Api trims it again before handing the address to PosApi.
        /// </summary>
        public string Url { get; } = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>
        /// Set by the serving task before the response is closed, so they are filled in by the time
        /// the client call has returned.
        /// </summary>
        public string Request, Authorization, Body;

        public Loopback(int status, string reply)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // GetContext is called only once, so only the first request gets an answer.
            served = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                Request = context.Request.HttpMethod + " " + context.Request.RawUrl;
                Authorization = context.Request.Headers["Authorization"];
                // The body is read fully before the reply is written, so Body holds exactly what
                // the client posted.
                using (var reader = new StreamReader(context.Request.InputStream)) Body = reader.ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }

        /// <summary>
        /// Port 0 lets the OS choose an unused port, which is freed at once so the listener or a
        /// deliberately absent server can use it.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Closing the listener makes a still-pending GetContext throw, and Wait surfaces that
            // as the AggregateException swallowed below.
            listener.Close();
            try { served.Wait(); } catch (AggregateException) { }
        }
    }

    public class PosApiTests
    {
        /// <summary>
        /// The /api/pos/v1 prefix in the recorded requests is therefore added by PosApi, not
        /// carried in the base address.
        /// </summary>
        private static PosApi Api(string url) => new PosApi(url.TrimEnd('/'), "secret-token", TimeSpan.FromSeconds(5));

        [Fact]
        public void CallsCarryBearerUnderApiPrefixAndReturnRepliesAsSent()
        {
            // Cyrillic text and uneven spacing show that the reply comes back byte-for-byte, not
            // re-serialized.
            const string reply = "{ \"state\" : \"ok\", \"note\": \"бонус\" }";
            using (var server = new Loopback(201, reply))
            {
                Assert.Equal(reply, Api(server.Url).PostRaw("rules/status", "{\"a\":1}"));
                Assert.Equal("POST /api/pos/v1/rules/status", server.Request);
                Assert.Equal("Bearer secret-token", server.Authorization);
                Assert.Equal("{\"a\":1}", server.Body);
            }
            var order = Guid.NewGuid();
            using (var server = new Loopback(200, "{\"balance\":\"5.00\",\"redeem_available\":null}"))
            {
                // The expected query shows the card's space encoded as %20, the order in "N" form
                // and 12.5 written as 12.50.
                Card card = Api(server.Url).Identify("7 01", PosApi.OrderId(order), 12.5m);
                Assert.Equal("GET /api/pos/v1/cards/identify?card=7%2001&order_id=" + order.ToString("N")
                    + "&order_sum=12.50", server.Request);
                Assert.Equal("5.00", card.Balance);
            }
        }

        /// <summary>
        /// Each row gives status, reply, whether the typed Status call is used, the expected code
        /// and whether the outcome counts as unknown: 4xx is definite, while 5xx, 408, 429, a 200
        /// without a usable body and status 0 (nothing listening) are unknown.
        /// </summary>
        [Theory]
        [InlineData(404, "{\"detail\":\"card_not_found\"}", false, "card_not_found", false)]
        [InlineData(401, "denied", false, null, false)]
        [InlineData(500, "{\"detail\":\"boom\"}", false, "boom", true)]
        [InlineData(408, "", false, null, true)]
        [InlineData(429, "", false, null, true)]
        [InlineData(200, "{\"rules_engine\":null}", true, null, true)]
        [InlineData(0, null, false, null, true)]
        public void FailuresAreClassifiedByOutcome(int status, string reply, bool typed, string code, bool unknown)
        {
            using (var server = status == 0 ? null : new Loopback(status, reply))
            {
                PosApi api = Api(server?.Url ?? "http://127.0.0.1:" + Loopback.FreePort());
                var error = Assert.Throws<PosApiException>(() =>
                {
                    if (typed) api.Status(null, "1.0", null);
                    else api.PostRaw("orders/x/redeem", "{}");
                });
                Assert.Equal(status, error.Status);
                Assert.Equal(code, error.Code);
                Assert.Equal(unknown, error.IsUnknownOutcome);
                // Error messages must never carry the bearer token.
                Assert.DoesNotContain("secret-token", error.Message);
                // When the reply has a detail value, it is both the code and the whole message.
                if (code != null) Assert.Equal(code, error.Message);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExecutionBindingRequiresTheServerToEchoTheOrder(bool echoed)
        {
            Guid order = Guid.NewGuid(), quote = Guid.NewGuid(), terminal = Guid.NewGuid();
            string fingerprint = new string('a', 64);
            // Unless echoed, the reply names a different random order, which ExecutionBinding must
            // reject as an unknown outcome.
            string reply = "{\"order_id\":\"" + (echoed ? order : Guid.NewGuid()).ToString("N") + "\",\"terminal_id\":\""
                + terminal + "\",\"quote_id\":\"" + quote + "\",\"generation\":3,\"frozen_fingerprint\":\"" + fingerprint + "\"}";
            using (var server = new Loopback(200, reply))
            {
                PosApi api = Api(server.Url);
                if (echoed)
                {
                    var binding = api.ExecutionBinding(order, quote, 3);
                    Assert.Equal(terminal, binding.TerminalId);
                    Assert.Equal(fingerprint, binding.Fingerprint);
                }
                else Assert.True(Assert.Throws<PosApiException>(() => api.ExecutionBinding(order, quote, 3)).IsUnknownOutcome);
                // The request is recorded in both cases, so the query is checked even when the
                // reply is refused.
                Assert.Equal("GET /api/pos/v1/rules/orders/" + order.ToString("N") + "/execution?quote_id=" + quote
                    + "&generation=3", server.Request);
            }
        }

        [Theory]
        [InlineData("0", "0.00")]
        [InlineData("100", "100.00")]
        [InlineData("1234.5", "1234.50")]
        [InlineData("1.005", "1.01")]
        public void MoneyIsInvariantWithTwoDecimals(string value, string text)
        {
            CultureInfo previous = CultureInfo.CurrentCulture;
            // ru-RU writes decimals with a comma, so getting "1234.50" proves invariant
            // formatting.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                decimal amount = decimal.Parse(value, CultureInfo.InvariantCulture);
                Assert.Equal(text, PosApi.Money(amount));
                // For 1.005, Money gives "1.01" by rounding away from zero, and parsing that text
                // equals the same rounded amount.
                Assert.Equal(decimal.Round(amount, 2, MidpointRounding.AwayFromZero), PosApi.ParseMoney(text));
            }
            finally { CultureInfo.CurrentCulture = previous; }
        }
    }
}
