using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenraLor.Loyalty.Tests
{
    /// <summary>
    /// The return jobs through the front stand-in against the service stand-in, on rules orders of
    /// card 2000002 settled first (two coffees 300, 10 % off: 270; the bonus chosen pays part).
    /// </summary>
    public class ReturnJobsTests
    {
        private const string Rules = ",\"rules_checkout_enabled\":true,\"rules_discount_type_id\":\"7747e394-ccaa-4b0c-8d8f-b1394128e106\"";
        /// <summary>The managed return's steps as the service received them, in order.</summary>
        private const string Managed = @"managed-return\\/prepare mrp:.*managed-return\\/credit mrc:.*managed-return\\/complete mrf:";
        private static readonly string Share = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenraLor");

        /// <summary>A rules order of the items paid with the bonus (none when 0) and the tender, closed and settled.</summary>
        private static string[] Settled(string bonus, string tender, string items = "item coffee 150 2")
        {
            return items.Split('|').Concat(new[] { "button Карта ZenraLor", "2000002", bonus, "payscreen" })
                .Concat(bonus == "0" ? new string[0] : new[] { "payment bonus " + bonus })
                .Concat(new[] { "payment " + tender, "paybutton Оплатить ZenraLor", "restart", "wait 2" }).ToArray();
        }

        private static string Run(FrontRun run, string[] settle, params string[] steps)
        {
            return run.Run(new[] { "order" }.Concat(settle).Concat(steps).ToArray()).Replace("\r", "");
        }

        private static string[] Files(FrontRun run, string pattern)
        {
            return Directory.GetFiles(Path.Combine(run.Root, "outbox"), pattern, SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        }

        // J16 on both screens and J17: the quantities asked per line, the managed return prepared,
        // the past order stornoed with its refund cheque (cash, or the bank card), the credit and the
        // completion posted, the result popup. A weighed line travels with three places.
        [Theory]
        [InlineData("100", "cash", "item coffee 150 2", "closed Частичный возврат ZenraLor|1|yes", "[cheque] refund #2: Кофе 1 = 85.00; total 85.00; cash 85.00; card 0.00")]
        [InlineData("100", "card", "item coffee 150 2", "past 1 Частичный возврат ZenraLor|1|yes", "[cheque] refund #2: Кофе 1 = 85.00; total 85.00; cash 0.00; card 85.00")]
        [InlineData("50", "cash", "item soup 400 0.375", "past 1 Частичный возврат ZenraLor|0.125|yes", "[cheque] refund #2: Суп 0.125 = 33.34; total 33.34; cash 33.34")]
        [InlineData("100", "cash", "item coffee 150 2", "past 1 Полный возврат ZenraLor|yes", "[cheque] refund #2: Кофе 2 = 170.00; total 170.00; cash 170.00")]
        public void ItemReturnFromTheScreens(string bonus, string tender, string items, string steps, string cheque)
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                string output = Run(run, Settled(bonus, tender, items), steps.Split('|'));
                Assert.Contains(cheque, output);
                Assert.Contains("[popup] ZenraLor: Возврат подтверждён. Списанные бонусы восстановлены", output);
                Assert.Matches(Managed, run.Service.Received());
            }
        }

        // J16: a quantity above what remains is refused with the error popup, nothing returned.
        [Fact]
        public void QuantityAboveWhatRemainsIsRefused()
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                string output = Run(run, Settled("100", "cash"), "past 1 Частичный возврат ZenraLor", "1", "yes", "past 1 Частичный возврат ZenraLor", "2");
                Assert.Contains("осталось 1\n", output);
                Assert.Contains("[log WARN] item return: item_return_quantity_exceeded\n[error popup] ZenraLor: возврат не подтверждён.", output);
                Assert.DoesNotContain("refund #3", output);
            }
        }

        // J18 with cash and with the bank card, and J14 for the order it stornoes: the payment
        // returned through the storno, the refund cheque, prepare, credit and complete posted; the
        // storno's evidence kept; a second press only confirms.
        [Theory]
        [InlineData("cash", "cash 170.00; card 0.00")]
        [InlineData("card", "cash 0.00; card 170.00")]
        public void FullReturnFromTheClosedOrderScreen(string tender, string cheque)
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                string output = Run(run, Settled("100", tender), "closed Полный возврат ZenraLor", "yes", "closed Полный возврат ZenraLor");
                Assert.Contains("[cheque] refund #2: Кофе 2 = 170.00; total 170.00; " + cheque, output);
                Assert.Contains("[popup] ZenraLor: Полный возврат оплаты подтверждён.", output);
                Assert.EndsWith("[popup] ZenraLor: Возврат подтверждён.\n[front] plug-ins stopped\n", output);
                Assert.Matches(Managed, run.Service.Received());
                Assert.Contains(Files(run, "*.json"), x => x.Contains("\"Kind\":\"order_storned\""));
            }
        }

        // J19: the items chosen on the closed order pass the selection, their cash refund cheque is
        // journaled before it prints and confirmed after, its refund delivered on the next flush;
        // every cheque's fiscal witness is written.
        [Fact]
        public void SameOrderCashRefundIsJournaledAndDelivered()
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                string output = Run(run, Settled("0", "cash"), "partial-return 1:1", "restart", "wait 2");
                Assert.Contains("[cheque] refund #2: Кофе 1 = 135.00; total 135.00; cash 135.00", output);
                Assert.Contains("\"Stage\":\"queued\"", Assert.Single(Files(run, "*.cash-return")));
                Assert.Matches("refund rf:[0-9a-f]{32}", run.Service.Received());
                Assert.DoesNotContain("fiscal-witness unavailable", output);
                Assert.All(Directory.GetFiles(Path.Combine(Share, "outbox", "fiscal-witness"), "*.fiscal-witness"), x => Assert.Contains("\"AfterCount\":1,", File.ReadAllText(x)));
            }
        }

        // J19 and the selection guard: refunds of an owned order that no ZenraLor command approved
        // are stopped before a cheque prints (the storno's removal type, a selection of a bonus
        // order) or by the cheque task processor (a cash refund above what was paid in money, a
        // card refund of a cash order).
        [Theory]
        [InlineData("100", "storno", "[front] storno cancelled: OperationCanceledException: Для этого заказа используйте полный возврат ZenraLor")]
        [InlineData("100", "partial-return 1:1", "[front] partial return cancelled: CheckoutAdapterException: partial_return_cash_only")]
        [InlineData("100", "past-storno 1", "! InvalidOperationException: cash_return_money_mismatch")]
        [InlineData("0", "past-storno 1 card", "! InvalidOperationException: partial_return_cheque_not_cash")]
        public void UnapprovedRefundsOfAnOwnedOrderAreBlocked(string bonus, string step, string shown)
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                string output = Run(run, Settled(bonus, "cash"), step);
                Assert.Contains(shown, output);
                Assert.DoesNotContain("refund #2", output);
            }
        }

        // J15 for an order the rules own: the past-order storno's cash cheque is journaled and its
        // refund queued once, the evidence kept.
        [Fact]
        public void PastOrderStornoOfAnOwnedOrderQueuesItsRefund()
        {
            using (var run = new FrontRun().WithConfig(Rules))
            {
                string output = Run(run, Settled("0", "cash"), "past-storno 1", "restart", "wait 2");
                Assert.Contains("[cheque] refund #2: Кофе 2 = 270.00; total 270.00; cash 270.00", output);
                Assert.Single(run.Service.Received().Split("\\/refund rf:").Skip(1));
                Assert.Contains(Files(run, "*.json"), x => x.Contains("\"Kind\":\"past_order_storned\""));
            }
        }

        // J14 with rules on, for an order the rules don't own: its storno's refund cheque prints.
        [Fact]
        public void StornoOfAnUnownedOrderPrints()
        {
            using (var run = new FrontRun().WithConfig(Rules))
                Assert.Contains("[cheque] refund #2: Кофе 2 = 300.00; total 300.00; cash 300.00", run.Run("order", "item coffee 150 2", "payscreen", "payment cash", "pay", "storno"));
        }

        // J20: deleting from an owned closed order is refused, with the reconciliation message once
        // a cash refund is journaled; an owned open order's items, printed or not, and the order may go.
        [Theory]
        [InlineData("delete-item 1", "[front] deletion cancelled: OperationCanceledException: Для этого заказа используйте полный возврат ZenraLor")]
        [InlineData("partial-return 1:1|delete-order", "[front] deletion cancelled: OperationCanceledException: ZenraLor: исход возврата требует сверки; удаление отменено.")]
        [InlineData("order|item coffee 150 2|button Карта ZenraLor|2000002|0|send|item soup 100|delete-item 1|delete-item 1|delete-order", "Суп 1 × 100.00 = 100.00; total 100.00\n> delete-item 1\n  order 2 (New, rev 7): ; total 0.00\n> delete-order\n  order 2 deleted")]
        public void DeletionGuard(string steps, string shown)
        {
            using (var run = new FrontRun().WithConfig(Rules))
                Assert.Contains(shown, Run(run, Settled("0", "cash"), steps.Split('|')));
        }
    }
}
