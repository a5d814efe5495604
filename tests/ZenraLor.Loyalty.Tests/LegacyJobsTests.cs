using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Front;
using Xunit;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>
    /// The legacy jobs (rules checkout off) through the front stand-in against the service stand-in:
    /// card 1000001 (Анна, balance 500, accrual 5 %, bonuses pay at most half an order).
    /// </summary>
    public class LegacyJobsTests
    {
        private static readonly string[] Card = { "button Карта ZenraLor", "1000001" };
        private static readonly string[] Coffee300 = { "order", "item coffee 150 2" };

        private static FrontRun Start() { return new FrontRun().WithConfig(",\"card_pattern\":\"^[0-9]{7}$\""); }

        private static string[] Script(params string[][] parts) { return parts.SelectMany(x => x).ToArray(); }

        /// <summary>The card's balance as a new order's card popup shows it.</summary>
        private static string Balance(FrontRun run)
        {
            return Regex.Match(run.Run(Script(new[] { "order" }, Card)), "Баланс: ([0-9.]+)").Groups[1].Value;
        }

        // J3: the card button's dialog and a scan matching card_pattern identify and attach the card
        // (the bill then carries the bonus block); an unknown card is refused and not attached; a
        // scan outside the pattern is left to the front.
        [Theory]
        [InlineData("button Карта ZenraLor", "1000001", "[popup] Карта ZenraLor: Анна\nУровень: silver\nБаланс: 500.00\nМожно списать: 150.00\nНачисление: 5%", true)]
        [InlineData("barcode 1000001", null, "[popup] Карта ZenraLor: Анна", true)]
        [InlineData("button Карта ZenraLor", "9999999", "[error popup] Карта не найдена.", false)]
        [InlineData("barcode 12345", null, "barcode 12345: no such product", false)]
        public void AttachCard(string press, string answer, string shown, bool attached)
        {
            using (var run = Start())
            {
                string output = run.Run(Script(Coffee300, new[] { press }, answer == null ? new string[0] : new[] { answer }, new[] { "bill" })).Replace("\r", "");
                Assert.Contains(shown, output);
                Assert.Equal(attached, output.Contains("<center>Бонусы ZenraLor</center>"));
            }
        }

        // J5: the printed bill carries the card's bonus block.
        [Fact]
        public void BillCarriesBonusBlock()
        {
            using (var run = Start())
            {
                string output = run.Run(Script(Coffee300, Card, new[] { "bill" }));
                Assert.Contains("[bill] order 1 (Bill, rev 4)", output);
                Assert.Contains("[bill] <left><line /><center>Бонусы ZenraLor</center><pair left=\"Уровень\" right=\"silver\" fit=\"right\" />"
                    + "<pair left=\"Бонусов на карте\" right=\"500.00\" fit=\"right\" /><pair left=\"Можно оплатить бонусами\" right=\"150.00\" fit=\"right\" />"
                    + "<pair left=\"Начислим\" right=\"5% от оплаты деньгами\" fit=\"right\" /></left>", output);
            }
        }

        // J6: the bonus payment asks for the card when the order has none, is capped at what may be
        // redeemed and redeems it; a payment whose custom data names the card is paid silently; a
        // redeem the service refuses fails the payment with its message and the order stays open.
        [Theory]
        [InlineData("payment bonus|1000001|payment cash|pay", "redeem", "150.00, баланс 350.00", "report info ZenraLor: 1000001", "[cheque] sale #1: Кофе 2 = 150.00; total 150.00; cash 150.00")]
        [InlineData("payment-data bonus 100 silent:1000001|payment cash|pay", "paid Бонусы ZenraLor 100.00 (silently)", "Closed", "[cheque] sale #1: Кофе 2 = 200.00")]
        [InlineData("payment-data bonus 200 silent:1000001|payment cash|pay", "[error popup] Бонусами можно оплатить только часть чека", "1. Бонусы ZenraLor 200.00 NotProcessed")]
        public void PayWithBonuses(string payments, params string[] shown)
        {
            using (var run = Start())
            {
                string output = run.Run(Script(Coffee300, new[] { "payscreen" }, payments.Split('|')));
                foreach (string line in shown) Assert.Contains(line, output);
            }
        }

        // J7: deleting an unprocessed bonus row returns nothing; cancelling a processed one (its
        // sibling was refused) queues the return and delivers it: the balance is whole again.
        [Fact]
        public void CancelledBonusPaymentIsReturned()
        {
            using (var run = Start())
            {
                string output = run.Run(Script(Coffee300, Card, new[] { "payscreen", "payment bonus", "payment bonus", "pay", "payment-delete 1", "payment-delete 1", "wait 1" }));
                Assert.Contains("[error popup] Бонусами можно оплатить только часть чека", output);
                Assert.Contains("\"Callback\":\"EmergencyCancelPayment\"", output);
                Assert.EndsWith("payments: (none); left to pay 300.00", output.Split('\n').Last(l => l.Contains("payments:")).TrimEnd());
                Assert.Equal("500.00", Balance(run));
            }
        }

        // J8: with a rules card on the order, or when the card can't be identified, payment stops
        // with the gate's popup before anything is processed.
        [Theory]
        [InlineData("2000002", false)]
        [InlineData("1000001", true)]
        public void LegacyGateStopsPayment(string card, bool serviceDown)
        {
            using (var run = Start())
            {
                var output = new StringWriter();
                string script = string.Join("\n", Script(Coffee300, new[] { "button Карта ZenraLor", card, "payscreen", "payment cash", "# down", "pay" }));
                FrontHost.Run(AppContext.BaseDirectory, run.Configs, new Down(script, serviceDown ? run : null), output);
                Assert.Contains("[error popup] ZenraLor: расчёт не подтверждён.", output.ToString());
                Assert.Contains("[front] payment cancelled: checkout_protocol_not_legacy", output.ToString());
                Assert.DoesNotContain("[cheque]", output.ToString());
            }
        }

        // J13: closing a paid order with a card accrues 5 % of the money paid, once, even when the
        // closed order changes again.
        [Fact]
        public void CloseAccruesOnce()
        {
            using (var run = Start())
            {
                run.Run(Script(Coffee300, Card, new[] { "payscreen", "payment cash", "pay", "wait 1" }, Card, new[] { "wait 1" }));
                Assert.Equal("515.00", Balance(run));
            }
        }

        // J14: the storno of a closed order returns the bonus payment and refunds the order: what was
        // redeemed comes back and the accrual is taken back.
        [Fact]
        public void StornoRefundsOrder()
        {
            using (var run = Start())
            {
                string output = run.Run(Script(Coffee300, Card, new[] { "payscreen", "payment bonus", "payment cash", "pay", "wait 1", "storno", "wait 1" }));
                Assert.Contains(": 150.00, баланс 350.00", output);
                Assert.Contains("\"Callback\":\"ReturnPayment\"", output);
                Assert.Contains("[cheque] refund #2: Кофе 2 = 150.00; total 150.00; cash 150.00", output);
                Assert.Equal("500.00", Balance(run));
            }
        }

        // J15: the return of a past order refunds its money: the accrual is taken back.
        [Fact]
        public void PastStornoRefundsMoney()
        {
            using (var run = Start())
            {
                string output = run.Run(Script(Coffee300, Card, new[] { "payscreen", "payment cash", "pay", "wait 1", "past-storno 1", "wait 1" }));
                Assert.Contains("[cheque] refund #2: Кофе 2 = 300.00; total 300.00; cash 300.00", output);
                Assert.Equal("500.00", Balance(run));
            }
        }

        /// <summary>A script that stops the service when it reaches the line "# down".</summary>
        private sealed class Down : StringReader
        {
            private readonly FrontRun run;
            public Down(string script, FrontRun run) : base(script) { this.run = run; }
            public override string ReadLine()
            {
                string line = base.ReadLine();
                if (line == "# down" && run != null) { run.Service.Dispose(); run.Service = null; }
                return line;
            }
        }
    }
}
