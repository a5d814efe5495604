using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Front;
using Xunit;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>The timer, setup and diagnostic jobs (J21-J27) through the front stand-in.</summary>
    public class TimerSetupJobsTests
    {
        private const string Rules = ",\"rules_checkout_enabled\":true,\"rules_discount_type_id\":\"7747e394-ccaa-4b0c-8d8f-b1394128e106\"";

        private static int Count(string text, string part) { return text.Split(part).Length - 1; }

        // J22: the seeded command is polled at the first tick and its report posted, with the
        // payment registration, setup, rules, telemetry and identity with the licence answer.
        [Fact]
        public void SelfCheckReportsTheQueuedRun()
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                run.Run("wait 1");
                string received = run.Service.Received();
                Assert.Contains("{\"Key\":\"c3d4e5f6-a7b8-4c9d-8e0f-1a2b3c4d5e6f\",\"Value\":{\"identity\":{", received);
                Assert.Contains("\"front_terminal_id\":\"cd6f87c8-84b1-4507-999c-a9c3d54dd3cf\"", received);
                Assert.Contains("\"license\":{\"enabled\":false,\"module_id\":21133418}", received);
                Assert.Contains("\"local_status\":{\"available\":true,\"legacy_pending\":0,\"owned_unknown\":0,\"rules_pending\":0},\"marketing_discount_ok\":true,"
                    + "\"payment_registered\":true,\"payment_setup_ok\":true,\"plugin_version\":\"1.0.0.0\",\"rules_enabled\":true}", received);
            }
        }

        // J22's failures, against a scripted back-end: the report's 503 keeps it and the next tick
        // sends the same body again without polling; its 404 drops it, so the third tick polls.
        [Fact]
        public void SelfCheckResendsAfterAFailureAndDropsOn404()
        {
            string url = "http://127.0.0.1:" + Loopback.FreePort() + "/";
            var seen = new List<string>();
            var statuses = new Queue<int>(new[] { 503, 404 });
            using (var server = new HttpListener())
            using (var run = new FrontRun())
            {
                server.Prefixes.Add(url);
                server.Start();
                Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        var context = server.GetContext();
                        string path = context.Request.Url.AbsolutePath, body = new StreamReader(context.Request.InputStream).ReadToEnd(), reply = "{}";
                        lock (seen) seen.Add(path + " " + body);
                        if (path.EndsWith("/poll")) reply = "{\"command\":" + (seen.Count(x => x.Contains("/poll")) == 1 ? "{\"run_id\":\"e5f6a7b8-c9d0-4e1f-8a2b-3c4d5e6f7a81\"}" : "null") + "}";
                        if (path.EndsWith("/report")) context.Response.StatusCode = statuses.Dequeue();
                        context.Response.KeepAlive = false;
                        context.Response.Close(Encoding.UTF8.GetBytes(reply), false);
                    }
                }, TaskCreationOptions.LongRunning);
                run.WriteConfig(url.TrimEnd('/'), "t");
                string output = run.Run("wait 33");
                string[] checks;
                lock (seen) checks = seen.Where(x => x.Contains("self-check")).ToArray();
                Assert.Equal(4, checks.Length);
                Assert.Equal("/api/pos/v1/self-check/poll {}", checks[0]);
                Assert.StartsWith("/api/pos/v1/self-check/e5f6a7b8-c9d0-4e1f-8a2b-3c4d5e6f7a81/report {\"identity\":", checks[1]);
                Assert.Equal(checks[1], checks[2]);
                Assert.Equal(checks[0], checks[3]);
                Assert.Contains("Wallet self-check transport: 503", output);
                Assert.Contains("Wallet self-check transport: 404", output);
            }
        }

        // J23's first tick: the setup problem logged once, the status, the setup observation and
        // (with rules on) the rules status posted, each with what the office set-up shows.
        [Theory]
        [InlineData(Rules, "Бонусы ZenraLor", "\"setup_problem\":\"в iikoOffice нет включённого типа оплаты с платёжной системой «Бонусы ZenraLor»\"", "\"payment_setup_ok\":false")]
        [InlineData(Rules, "Бонусная скидка ZenraLor", "\"rules_status\":{\"capability_version\":\"wallet-rules-1\",\"plugin_version\":\"1.0.0.0\",\"setup_problem\":\"marketing_discount_type_not_supported\"}", "\"setup_problem\":\"Выберите подходящую скидку через «Настроить ZenraLor» на кассе.\"")]
        [InlineData("", "Счастливые часы 10%", "\"rules_status\":null", "\"setup_problem\":\"Выберите скидку через «Настроить ZenraLor» на кассе.\"")]
        public void StatusReportPostsWhatTheSetupShows(string config, string disabled, params string[] received)
        {
            using (var run = new FrontRun().WithConfig(config))
            {
                string output = run.Run("wait 1", "office disable " + disabled, "restart", "wait 1");
                Assert.Equal(disabled == "Бонусы ZenraLor" ? 1 : 0, Count(output, "[log WARN] ZenraLor: в iikoOffice нет включённого типа оплаты"));
                foreach (string part in received) Assert.Contains(part, run.Service.Received());
                Assert.DoesNotContain("[log ERROR]", output);
            }
        }

        // J25: the discount chosen and saved with rules on, the restart popup and the observation;
        // refusals leave the config as it was.
        [Theory]
        [InlineData("Счастливые часы 10%", "1", "yes", "[popup] Настроить ZenraLor: Настройка сохранена. Перезапустите iikoFront")]
        [InlineData("Бонусная скидка ZenraLor", "", "", "[error popup] В iikoOffice нужна отдельная активная ручная скидка")]
        [InlineData("Счастливые часы 10%", "cancel", "", "  < cancel")]
        public void ConfigureSavesTheChosenDiscount(string disabled, string choice, string confirm, string shown)
        {
            using (var run = new FrontRun().WithConfig())
            {
                string output = run.Run("office disable " + disabled, "menu Настроить ZenraLor", choice, confirm);
                Assert.Contains(shown, output);
                string saved = File.ReadAllText(Path.Combine(run.Configs, Core.Config.FileName));
                bool save = confirm == "yes";
                Assert.Equal(save, saved.Contains("\"rules_checkout_enabled\":true,\"rules_discount_type_id\":\"7747e394-ccaa-4b0c-8d8f-b1394128e106\""));
                Assert.Equal(save, run.Service.Received().Contains("\"requires_reload\":true,\"rules_enabled\":true"));
            }
        }

        // J26: the menu button and the flag file run the self-test; a card the service does not
        // know fails it.
        [Theory]
        [InlineData("1000001", false, "[popup] ZenraLor: SELFTEST OK тип оплаты настроен, карта найдена (баланс 500.00), очередь пуста")]
        [InlineData("1000001", true, "[log INFO] SELFTEST OK тип оплаты настроен, карта найдена (баланс 500.00), очередь пуста")]
        [InlineData("9999999", false, "[popup] ZenraLor: SELFTEST FAIL card_not_found")]
        public void SelfTestRunsFromTheMenuAndTheFlag(string card, bool flag, string shown)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "selftest.flag");
            using (var run = new FrontRun().WithConfig(",\"selftest_card\":\"" + card + "\""))
            {
                try
                {
                    if (flag) Task.Delay(1000).ContinueWith(_ => File.WriteAllText(file, ""));
                    string output = run.Run(flag ? "wait 3" : "menu ZenraLor: самопроверка");
                    Assert.Contains(shown, output);
                    Assert.False(File.Exists(file));
                }
                finally { File.Delete(file); }
            }
        }

        // J24: a bonus return and a storno refund queued while the service is down are delivered
        // in order once it is back (the restart flushes at once), and the card's balance is whole
        // again; a past-order refund the service refuses closes its chain. J25 refuses to save
        // while deliveries are pending.
        [Fact]
        public void OutboxDeliversWhatWasQueuedWhileTheServiceWasDown()
        {
            using (var run = new FrontRun().WithConfig())
            using (var link = new Link(new Uri(run.Service.Url)))
            {
                run.WriteConfig(link.Url, "pos-token-example-1");
                var output = new StringWriter();
                FrontHost.Run(AppContext.BaseDirectory, run.Configs, new Script(link, "wait 1", "order", "item coffee 150 2", "button Карта ZenraLor", "1000001",
                    "payscreen", "payment bonus", "payment cash", "pay", "wait 1", "# down", "storno",
                    "order", "item soup 100", "payscreen", "payment cash", "pay", "past-storno 3", "menu Настроить ZenraLor", "1", "yes",
                    "# up", "restart", "wait 3", "order", "item soup 100", "button Карта ZenraLor", "1000001"), output);
                string text = output.ToString(), received = run.Service.Received();
                Assert.Contains("[error popup] Сначала завершите доставку и проверку операций ZenraLor. Настройки не изменены.", text);
                Assert.Contains("/refund отклонён (404 order_not_found), цепочка закрыта", text);
                Assert.Contains("Баланс: 500.00\nМожно списать: 50.00\nНачисление: 5%\n", text);
                Assert.Matches("accrue acc:.*refund ret:.*refund storno:", received);
                Assert.Empty(Directory.GetFiles(Path.Combine(run.Root, "outbox"), "*.json"));
            }
        }

        // J21 and J27 on a paid and closed order: the BeforeDoCheque trace (rules on), and the
        // closed-order diagnostic's log lines and popup (self-test card set).
        [Theory]
        [InlineData(Rules, "help", "[log INFO] wallet-return-bound-service {\"Callback\":\"BeforeDoCheque\",\"CallbackService\":{")]
        [InlineData(",\"selftest_card\":\"1000001\"", "closed ZenraLor: исходные строки (диагностика)", "[log INFO] wallet-return-bound-service {\"Callback\":\"ReturnIdentityProbeBefore\"",
            "[log INFO] wallet-return-identity-probe [{\"Count\":1,", "[log INFO] wallet-return-kitchen-identity-probe {", "{\"Callback\":\"ReturnIdentityProbeAfter\"",
            "[popup] ZenraLor: Два снимка исходных строк записаны в журнал. Кассовых операций не выполнялось.")]
        public void ClosedOrderDiagnosticsLogWhatTheyRead(string config, string command, params string[] shown)
        {
            using (var run = new FrontRun().WithConfig(config))
            {
                string output = run.Run("order", "item soup 200", "payscreen", "payment cash", "pay", command);
                foreach (string line in shown) Assert.Contains(line, output);
            }
        }

        /// <summary>The network between the till and the service: while down, every connection is cut.</summary>
        private sealed class Link : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<TcpClient> open = new List<TcpClient>();
            private bool down;

            public Link(Uri service)
            {
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        lock (open)
                        {
                            if (down) { client.Close(); continue; }
                            var server = new TcpClient(service.Host, service.Port);
                            open.Add(client);
                            open.Add(server);
                            _ = client.GetStream().CopyToAsync(server.GetStream());
                            _ = server.GetStream().CopyToAsync(client.GetStream());
                        }
                    }
                });
            }

            public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

            public bool Down { set { lock (open) { down = value; open.ForEach(c => c.Close()); open.Clear(); } } }

            public void Dispose() { listener.Stop(); Down = true; }
        }

        /// <summary>The front's command lines; "# down" and "# up" switch the link as the front reads them.</summary>
        private sealed class Script : TextReader
        {
            private readonly Link link;
            private readonly Queue<string> lines;

            public Script(Link link, params string[] lines) { this.link = link; this.lines = new Queue<string>(lines); }

            public override string ReadLine()
            {
                string line = lines.Count == 0 ? null : lines.Dequeue();
                if (line == "# down" || line == "# up") link.Down = line == "# down";
                return line;
            }
        }
    }
}
