using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>
    /// The rules checkout jobs through the front stand-in against the service stand-in, with card
    /// 2000002 (Борис, balance 300; two drinks take 10 % off, bonuses pay at most half, 5 % of the
    /// money paid is earned): online, the service refusing offline leases, and offline, the service
    /// granting a lease that escrows 200 of the balance.
    /// </summary>
    public class RulesJobsTests
    {
        private const string Rules = ",\"rules_checkout_enabled\":true,\"rules_discount_type_id\":\"7747e394-ccaa-4b0c-8d8f-b1394128e106\"";
        private const string Lease = "{ \"reserve\": \"200.00\", \"minutes\": 60 }";
        /// <summary>Coffee 2 × 150, the card attached and 100 bonuses chosen: 30 off, 170 in money.</summary>
        private static readonly string[] Quoted = { "order", "item coffee 150 2", "button Карта ZenraLor", "2000002", "100" };
        private static readonly string[] Tenders = { "payscreen", "payment bonus 100", "payment cash" };

        private static FrontRun Start(bool offline) { return new FrontRun().WithConfig(Rules, offline ? Lease : null); }

        private static string Run(FrontRun run, params string[][] parts) { return run.Run(parts.SelectMany(x => x).ToArray()).Replace("\r", ""); }

        /// <summary>What a new order's bonus dialog offers: the card's balance online, what the lease has left offline.</summary>
        private static string Offered(FrontRun run)
        {
            return Regex.Match(run.Run("wait 1", "order", "item coffee 150 2", "button Карта ZenraLor", "2000002", "cancel"), "(Баланс|на кассе): ([0-9]+\\.[0-9]{2})").Groups[2].Value;
        }

        /// <summary>The card's balance at the service.</summary>
        private static string Balance(FrontRun run)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Add("Authorization", "Bearer pos-token-example-1");
                return Regex.Match(http.GetStringAsync(run.Service.Url + "/api/pos/v1/cards/identify?card=2000002").Result, "\"balance\":\"([0-9.]+)\"").Groups[1].Value;
            }
        }

        // J4 and J5: the card attached is quoted at 0 for the dialog, the chosen bonus is quoted again
        // and applied as the rules discount; the bill shows the rules bonus block. Offline the quote
        // spends from the lease; online nothing is held before the payment screen.
        [Theory]
        [InlineData(false, "Баланс: 300.00", "300.00")]
        [InlineData(true, "Доступно бонусов на кассе: 200.00", "100.00")]
        public void QuoteAppliedAndBilled(bool offline, string offered, string after)
        {
            using (var run = Start(offline))
            {
                string output = Run(run, Quoted, new[] { "bill" });
                Assert.Contains("[input] Бонусы ZenraLor: " + offered + ". Введите сумму бонусов", output);
                Assert.Contains("[popup] ZenraLor: Скидка: 30.00\nБонусами: 100.00\nДеньгами: 170.00", output);
                Assert.Contains("[bill] order 1 (Bill, rev 7): Кофе 2 × 150.00 = 270.00; total 270.00\n[bill] <left><line /><center>Бонусы ZenraLor</center>"
                    + "<pair left=\"Скидка\" right=\"30.00\" fit=\"right\" /><pair left=\"К оплате\" right=\"270.00\" fit=\"right\" />"
                    + "<pair left=\"Бонусами\" right=\"100.00\" fit=\"right\" /><pair left=\"Деньгами\" right=\"170.00\" fit=\"right\" /></left>", output);
                Assert.Equal(after, Offered(run));
            }
        }

        // J9, J12 and J7's delete: entering the payment screen reserves the bonus (online the service
        // holds it); leaving the screen, cancelling the bill or deleting the bonus row releases it.
        // With a bonus row left on the order, entering again needs a requote, which is refused.
        [Theory]
        [InlineData(false, "payscreen", "payments: (none); left to pay 270.00", "200.00")]
        [InlineData(true, "payscreen", "payments: (none); left to pay 270.00", "100.00")]
        [InlineData(false, "payscreen|back", "> back", "300.00")]
        [InlineData(true, "payscreen|back", "> back", "200.00")]
        [InlineData(false, "payscreen|bill|bill-cancel", "> bill-cancel\n  order 1 (New", "300.00")]
        [InlineData(true, "payscreen|payment bonus 100|payment-delete 1", "payments: (none); left to pay 270.00", "200.00")]
        [InlineData(false, "payscreen|payment bonus 100|payment-delete 1", "payments: (none); left to pay 270.00", "300.00")]
        [InlineData(false, "payscreen|payment bonus 100|back|payscreen", "[error popup] ZenraLor: расчёт не подтверждён. Вернитесь в заказ и повторите.\n[front] stays on the order", "300.00")]
        public void PaymentScreenReservesAndReleases(bool offline, string steps, string shown, string after)
        {
            using (var run = Start(offline))
            {
                Assert.Contains(shown, Run(run, Quoted, steps.Split('|')));
                Assert.Equal(after, Offered(run));
            }
        }

        // J10: a plain payment of the rules order, and a bonus row for another sum than chosen, are
        // refused with the popup that names the checkout button; nothing is paid.
        [Theory]
        [InlineData(false, "payment bonus 100|payment cash|pay", "[front] payment cancelled: rules_owned_checkout_button_required")]
        [InlineData(true, "payment bonus 100|payment cash|pay", "[front] payment cancelled: rules_owned_checkout_button_required")]
        [InlineData(false, "payment bonus 50", "[front] payment not added: rules_owned_checkout_button_required")]
        public void PlainPaymentBlocked(bool offline, string steps, string shown)
        {
            using (var run = Start(offline))
            {
                string output = Run(run, Quoted, new[] { "payscreen" }, steps.Split('|'));
                Assert.Contains("[error popup] ZenraLor: для оплаты этого заказа нажмите «Оплатить ZenraLor».\n" + shown, output);
                Assert.DoesNotContain("[cheque]", output);
            }
        }

        // J11 and J13: «Оплатить ZenraLor» claims the execution, adds the cash tender to the order,
        // pays and closes it; the settlement (online) or the lease's sale (offline) reaches the
        // service at the next flush: 5 % of 170 earned, after 100 spent (offline, 200 escrowed).
        [Theory]
        [InlineData(false, "208.50")]
        [InlineData(true, "108.50")]
        public void OwnedCheckoutPaysAndSettles(bool offline, string balance)
        {
            using (var run = Start(offline))
            {
                string output = Run(run, Quoted, Tenders, new[] { "paybutton Оплатить ZenraLor", "restart", "wait 2" });
                Assert.Contains("  paid Бонусы ZenraLor 100.00\n  paid Наличные 170.00\n", output);
                Assert.Contains("[cheque] sale #1: Кофе 2 = 170.00; total 170.00; cash 170.00", output);
                Assert.Contains("order 1 (Closed", output);
                Assert.Equal(balance, Balance(run));
            }
        }

        // J13 and J16 offline: while a return of a leased sale is prepared and open, the wallet
        // records no other refund of it, and the expired lease is not closed under it.
        [Fact]
        public void OpenOfflineReturnHoldsRefundsAndTheLease()
        {
            using (var run = Start(true))
            {
                var later = TimeSpan.Zero;
                var wallet = new OfflineWallet(new PosApi(run.Service.Url, "pos-token-example-1", TimeSpan.FromSeconds(5)), Path.Combine(run.Root, "wallet"), () => DateTimeOffset.UtcNow + later);
                wallet.Warm("2000002");
                string order = Guid.NewGuid().ToString("N");
                var quote = wallet.Reserve("2000002", new RuleBasket { OrderId = order, OrderTotal = "150.00", PlannedBonus = "0.00", PaymentMode = "money_only",
                    Lines = new[] { new RuleBasketLine { LineId = "line-1", ProductId = "0b8f5c3e-1d2a-4f6b-8c9d-2e3f4a5b6c7d", Quantity = "1", PreDiscountSum = "150.00" } } }).Calculation.Quote.Quote.Id;
                wallet.Dispatch(order, () => { }, () => true);
                wallet.Flush();
                wallet.ReturnCommand(order, "prepare", Json.Write(new ReturnPrepare { AttemptId = Guid.NewGuid().ToString(), SettlementId = quote, TransactionId = "checkout:" + quote }));
                var all = new RuleRefundInput { OrderId = order, Lines = new[] { new RuleReturnedLine { LineId = "line-1", ReturnedQuantity = "1", MoneyReturned = "150.00", BonusReturned = "0.00" } } };
                Assert.Equal("offline_return_pending", Assert.Throws<InvalidOperationException>(() => wallet.Refund(order, all, d => { }, id => false)).Message);
                later = TimeSpan.FromHours(2);
                Assert.Equal("offline_reconciliation_pending", Assert.Throws<InvalidOperationException>(() => wallet.Warm("2000002")).Message);
            }
        }

        // J11: tenders that differ from the quote stop the checkout; the reservation is released.
        [Fact]
        public void CheckoutWithOtherTendersRefused()
        {
            using (var run = Start(false))
            {
                string output = Run(run, Quoted, new[] { "payscreen", "payment bonus 100", "payment cash 200", "paybutton Оплатить ZenraLor" });
                Assert.Contains("[log WARN] rules checkout: actual_tenders_differ_from_quote", output);
                Assert.DoesNotContain("[cheque]", output);
                Assert.Equal("300.00", Offered(run));
            }
        }
    }
}
