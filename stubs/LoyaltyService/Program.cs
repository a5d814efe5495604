// Stand-in of the loyalty back-end service that the plug-in talks to over HTTP: the real service
// can't be had here. It answers every endpoint under /api/pos/v1/ that the plug-in calls, with the
// wire decisions of DESIGN.md ("Back-end service stand-in"); its state lives in memory, seeded from
// the JSON file given at start (seed.example.json shows the shape).
//   dotnet run --project stubs/LoyaltyService -- --seed <seed.json> --urls http://127.0.0.1:5080
// On shutdown it prints what it received from the terminals (LoyaltyServiceHost.Received).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenraLor.Loyalty.Core;
using static LoyaltyService.Wire;

namespace LoyaltyService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string seed = null, urls = "http://127.0.0.1:5080";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--seed") seed = args[i + 1];
                else if (args[i] == "--urls") urls = args[i + 1];
            }
            if (seed == null) { Console.Error.WriteLine("usage: LoyaltyService --seed <seed.json> [--urls http://127.0.0.1:5080]"); return 2; }
            using (var host = LoyaltyServiceHost.Start(File.ReadAllText(seed), urls, args))
            {
                Console.WriteLine("Loyalty service stand-in listening on " + host.Url);
                host.WaitForShutdown();
                Console.WriteLine("Received: " + host.Received());
            }
            return 0;
        }
    }

    /// <summary>The running service: Start it on a URL (port 0 picks a free one), read Url, Dispose to stop.</summary>
    public sealed class LoyaltyServiceHost : IDisposable
    {
        private readonly WebApplication app;
        private readonly Service service;
        public string Url { get; }

        private LoyaltyServiceHost(WebApplication app, Service service) { this.app = app; this.service = service; Url = app.Urls.First(); }

        /// <summary>What the terminals sent that the service keeps (status, self-check reports, setup observations, keyed requests in order), as JSON.</summary>
        public string Received() { return service.Received(); }

        /// <summary>
        /// Other arguments (such as Kestrel's certificate settings) go to the host's configuration.
        /// </summary>
        public static LoyaltyServiceHost Start(string seedJson, string urls = "http://127.0.0.1:0", string[] args = null)
        {
            var service = new Service(seedJson);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args ?? new string[0] });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(urls);
            var app = builder.Build();
            app.Run(new RequestDelegate(service.Handle));
            app.StartAsync().GetAwaiter().GetResult();
            return new LoyaltyServiceHost(app, service);
        }

        public void WaitForShutdown() { app.WaitForShutdown(); }

        public void Dispose() { app.StopAsync().GetAwaiter().GetResult(); app.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    }

    sealed partial class Service
    {
        private const string Base = "/api/pos/v1/";
        private readonly object sync = new object();
        private readonly List<Terminal> terminals = new List<Terminal>();
        private readonly List<Wallet> cards = new List<Wallet>();
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> claimedBy = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<long, string> ruleSets = new Dictionary<long, string>();
        private readonly OfflineProduct[] products;
        private readonly SeedOffline offline;
        private readonly decimal redeemPercent;
        /// <summary>(terminal, path, key) → the request body and the first 2xx reply given to it.</summary>
        private readonly Dictionary<string, KeyValuePair<string, string>> replies = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);

        internal Service(string seedJson)
        {
            var seed = Json.Read<Seed>(seedJson);
            using (var document = JsonDocument.Parse(seedJson))
            {
                if (document.RootElement.TryGetProperty("rule_sets", out var sets))
                    foreach (var set in sets.EnumerateArray()) ruleSets[set.GetProperty("revision").GetInt64()] = set.GetProperty("rules").GetRawText();
            }
            foreach (var t in seed.Terminals ?? new SeedTerminal[0])
            {
                if (!Id(t.Id) || string.IsNullOrWhiteSpace(t.Token)) throw new InvalidDataException("seed terminal needs an id and a token");
                terminals.Add(new Terminal { Id = Guid.Parse(t.Id).ToString(), Token = t.Token, Venue = t.Venue ?? "", Offset = t.Offset });
            }
            foreach (var c in seed.Cards ?? new SeedCard[0])
            {
                if (c.Revision != null && !ruleSets.ContainsKey(c.Revision.Value)) throw new InvalidDataException("seed card " + c.Code + " names a missing rule set");
                cards.Add(new Wallet { Code = c.Code, Phone = c.Phone, Name = c.Name, Level = c.Level ?? "", Percent = c.AccrualPercent ?? "0",
                    Balance = Amount(c.Balance ?? "0.00"), Revision = c.Revision, Ready = c.Ready ?? true });
            }
            foreach (var c in seed.InstallCodes ?? new SeedCode[0]) codes[c.Code] = Terminal(c.Terminal).Id;
            foreach (var c in seed.SelfCheck ?? new SeedCommand[0])
                (c.Terminal == null ? terminals[0] : Terminal(c.Terminal)).Commands.Enqueue(new CashSelfCheckCommand { RunId = Guid.Parse(c.RunId).ToString(), Mode = c.Mode });
            products = seed.Products ?? new OfflineProduct[0];
            offline = seed.Offline;
            redeemPercent = seed.RedeemPercent == null ? 100 : decimal.Parse(seed.RedeemPercent, System.Globalization.CultureInfo.InvariantCulture);
        }

        private Terminal Terminal(string id) { return terminals.Single(x => Guid.Parse(x.Id) == Guid.Parse(id)); }

        internal async Task Handle(HttpContext http)
        {
            string body;
            using (var reader = new StreamReader(http.Request.Body, new UTF8Encoding(false))) body = await reader.ReadToEndAsync();
            var query = http.Request.Query;
            var reply = Serve(http.Request.Method, http.Request.Path.Value, k => query.TryGetValue(k, out var v) ? v.ToString() : null,
                http.Request.Headers["Authorization"].ToString(), body);
            http.Response.StatusCode = reply.Key;
            http.Response.ContentType = "application/json; charset=utf-8";
            await http.Response.WriteAsync(reply.Value, new UTF8Encoding(false));
        }

        /// <summary>Answers one request: (status, JSON body). Every refusal is {"detail":"code"} and changes nothing.</summary>
        internal KeyValuePair<int, string> Serve(string method, string path, Func<string, string> query, string authorization, string body)
        {
            lock (sync)
            {
                try
                {
                    Need(path != null && path.StartsWith(Base, StringComparison.Ordinal), 404, "not_found");
                    path = path.Substring(Base.Length);
                    if (method == "POST" && path == "install") return Ok(Install(body));
                    var terminal = terminals.SingleOrDefault(x => authorization == "Bearer " + x.Token);
                    Need(terminal != null, 401, "pos_token_invalid");
                    if (method == "GET") return Ok(Get(terminal, path.Split('/'), query));
                    Need(method == "POST", 405, "method_not_allowed");
                    var key = KeyOf(path, body);
                    if (key == null) return Ok(Post(terminal, path.Split('/'), body));
                    var slot = terminal.Id + " " + path + " " + key;
                    if (replies.TryGetValue(slot, out var stored))
                    {
                        Need(stored.Key == body, 409, "idempotency_key_reused");
                        return Ok(stored.Value);
                    }
                    var reply = Text(Post(terminal, path.Split('/'), body));
                    replies[slot] = new KeyValuePair<string, string>(body, reply);
                    return Ok(reply);
                }
                catch (Refusal e) { return Error(e.Status, e.Code); }
                catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is SerializationException || e is ArgumentException)
                {
                    // The plug-in's own rules (engine, refund deltas, bank returns) name their refusals in snake case.
                    return Error(422, e.Message.All(c => c == '_' || (c >= 'a' && c <= 'z')) && e.Message.Length > 0 ? e.Message : "invalid_request");
                }
            }
        }

        /// <summary>
        /// The body's "key"; a setup observation and a self-check report have none, their path names them.
        /// Null means the request is not idempotent by key.
        /// </summary>
        private static string KeyOf(string path, string body)
        {
            if (path.StartsWith("rules/setup-observation/", StringComparison.Ordinal) || (path.StartsWith("self-check/", StringComparison.Ordinal) && path.EndsWith("/report", StringComparison.Ordinal))) return "";
            try { return Json.Read<Keyed>(body)?.Key; } catch (Exception) { return null; }
        }

        private object Get(Terminal t, string[] p, Func<string, string> query)
        {
            if (p.Length == 2 && p[0] == "cards" && p[1] == "identify") return Identify(query("card"), query("order_id"), query("order_sum"));
            if (p.Length >= 3 && p[0] == "rules" && p[1] == "orders")
            {
                if (p.Length == 3) return OrderState(Order(p[2]));
                if (p.Length == 4 && p[3] == "execution") return Binding(t, Order(p[2]), query("quote_id"), query("generation"));
            }
            throw new Refusal(404, "not_found");
        }

        private object Post(Terminal t, string[] p, string body)
        {
            var path = string.Join("/", p);
            if (path == "status") return Status(t, body);
            if (path == "rules/status") return RulesStatus(t, body);
            if (path == "self-check/poll") return Poll(t);
            if (p.Length == 3 && p[0] == "self-check" && p[2] == "report") return Report(t, p[1], body);
            if (p.Length == 3 && p[0] == "rules" && p[1] == "setup-observation") return Observation(t, p[2], body);
            if (p.Length == 3 && p[0] == "orders") return LegacyOperation(OrderKey(p[1]), p[2], body);
            if (p.Length == 3 && p[0] == "rules" && p[1] == "offline")
            {
                Need(offline != null, 404, "offline_disabled");
                if (p[2] == "prepare") return PrepareLease(t, body);
                if (p[2] == "events") return LeaseEvent(t, body);
                if (p[2] == "close") return CloseLease(t, body);
            }
            if (p.Length >= 4 && p[0] == "rules" && p[1] == "orders")
            {
                var order = OrderKey(p[2]);
                if (p.Length == 4 && p[3] == "quote") return MakeQuote(t, order, body);
                if (p.Length == 5 && p[3] == "execution" && p[4] == "claim") return Claim(t, Order(order), body);
                if (p.Length == 5 && p[3] == "managed-return") return ManagedReturn(Order(order), p[4], body);
                if (p.Length == 4)
                {
                    var o = Order(order);
                    if (p[3] == "redeem") return Redeem(o, body);
                    if (p[3] == "cancel") return Cancel(o, body);
                    if (p[3] == "settle") return Settle(o, body);
                    if (p[3] == "refund") return RuleRefund(o, body);
                }
            }
            throw new Refusal(404, "not_found");
        }

        /// <summary>An order id in a path is 32 lowercase hex digits (Guid "N").</summary>
        private static string OrderKey(string id)
        {
            Guid g; Need(Guid.TryParseExact(id, "N", out g) && g.ToString("N") == id, 404, "order_not_found");
            return id;
        }

        /// <summary>A card by its code, or by its phone's digits; several cards for one phone are ambiguous.</summary>
        private Wallet FindCard(string text)
        {
            Need(!string.IsNullOrWhiteSpace(text), 404, "card_not_found");
            var card = cards.SingleOrDefault(x => x.Code == text.Trim());
            if (card == null)
            {
                var digits = Digits(text);
                var found = digits.Length == 0 ? new Wallet[0] : cards.Where(x => Digits(x.Phone) == digits).ToArray();
                Need(found.Length < 2, 409, "card_ambiguous");
                card = found.SingleOrDefault();
            }
            Need(card != null, 404, "card_not_found");
            Need(card.Ready, 409, "card_not_ready");
            return card;
        }

        private static string Digits(string text) { return new string((text ?? "").Where(char.IsDigit).ToArray()); }

        private static string Text(object reply) { return reply as string ?? Json.Write(reply); }
        private static KeyValuePair<int, string> Ok(object reply) { return new KeyValuePair<int, string>(200, Text(reply)); }
        private static KeyValuePair<int, string> Error(int status, string code) { return new KeyValuePair<int, string>(status, Json.Write(new ErrorReply { Detail = code })); }
    }
}
