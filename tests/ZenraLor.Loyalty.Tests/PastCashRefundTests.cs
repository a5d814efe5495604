/*
 * Checks PastCashRefund against one fixed sale of two lines paid wholly in money. Build turns a
 * refund's returned items and payment into a RuleRefundRequest whose cumulative lines add it to
 * every earlier request passed in. It refuses with a snake-case message whatever the sale cannot
 * cover. IsFull tells whether the given items return the whole sale.
 */
using System;
using System.Linq;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    public class PastCashRefundTests
    {
        private static readonly Guid First = new Guid("10000000-0000-0000-0000-000000000001");
        private static readonly Guid Second = new Guid("20000000-0000-0000-0000-000000000002");
        private const string A = "aaaaaaaa-0000-0000-0000-000000000001", B = "bbbbbbbb-0000-0000-0000-000000000002";

        // Line a: 3 sold for 10.00 net; line b: 1 sold for 5.00; all paid in money.
        private static RuleSettlementInput Sale() => new RuleSettlementInput
        {
            OrderId = "cccccccc00000000000000000000000c", OrderTotal = "15.00", MoneyPaid = "15.00", BonusPaid = "0.00",
            Lines = new[]
            {
                new RulePaymentLine { LineId = A, ProductId = "pa", Quantity = "3", PreDiscountSum = "12.00", Discount = "2.00", NetSum = "10.00", MoneyPaid = "10.00", BonusPaid = "0.00" },
                new RulePaymentLine { LineId = B, ProductId = "pb", Quantity = "1", PreDiscountSum = "5.00", Discount = "0.00", NetSum = "5.00", MoneyPaid = "5.00", BonusPaid = "0.00" },
            }
        };

        // "a:2:6.67,b:1:5.00" is line a quantity 2 money 6.67, then line b; "x" names line a with
        // line b's product, "z" names no settled line.
        private static PastCashRefund.Line[] Items(string spec) => spec.Split(',').Select(x => x.Split(':')).Select(x => new PastCashRefund.Line
        {
            Id = x[0] == "b" ? B : x[0] == "z" ? "zz" : A, ProductId = x[0] == "a" ? "pa" : "pb",
            Quantity = decimal.Parse(x[1], System.Globalization.CultureInfo.InvariantCulture),
            Money = decimal.Parse(x[2], System.Globalization.CultureInfo.InvariantCulture)
        }).ToArray();

        /// <summary>
        /// Renders each cumulative line as returned quantity/money/bonus, in the sale's line order:
        /// the second refund lists b first, yet its result starts with line a.
        /// </summary>
        private static string Lines(RuleRefundRequest r) => string.Join(" ", r.Cumulative.Lines.Select(x =>
            x.ReturnedQuantity + "/" + x.MoneyReturned + "/" + x.BonusReturned));

        /// <summary>
        /// Runs once per kind. A cheque refund is keyed "rf:" with source "cheque:", a past refund
        /// "rp:" with source "past:", and each prefix is followed by the refund Guid in "N" form.
        /// </summary>
        [Theory]
        [InlineData("cheque", "rf:", "cheque:")]
        [InlineData("past", "rp:", "past:")]
        public void SecondRefundAddsToTheFirstAndAReplayGivesTheSameRequest(string kind, string key, string source)
        {
            var sale = Sale();
            // Returns one of line a's three units; 10.00 split three ways gives 3.33 per unit.
            var first = PastCashRefund.Build(sale, First, Items("a:1:3.33"), 3.33m, new RuleRefundRequest[0], kind);
            Assert.Equal(key + First.ToString("N"), first.Key);
            Assert.Equal(source + First.ToString("N"), first.SourceRefundId);
            Assert.Equal(sale.OrderId, first.Cumulative.OrderId);
            Assert.Equal("1/3.33/0.00 0/0.00/0.00", Lines(first));

            // The last unit of line a carries the cent the truncated first share left behind.
            var second = PastCashRefund.Build(sale, Second, Items("b:1:5.00,a:2:6.67"), 11.67m, new[] { first }, kind);
            // After both refunds, line a totals 1 + 2 = 3 units and 3.33 + 6.67 = 10.00, and line
            // b totals 1 unit and 5.00.
            Assert.Equal("3/10.00/0.00 1/5.00/0.00", Lines(second));

            var history = new[] { first, second };
            // Building again a refund whose Guid is already in history gives the same JSON as the
            // first build, even with its items listed in another order.
            Assert.Equal(Json.Write(first), Json.Write(PastCashRefund.Build(sale, First, Items("a:1:3.33"), 3.33m, history, kind)));
            Assert.Equal(Json.Write(second), Json.Write(PastCashRefund.Build(sale, Second, Items("a:2:6.67,b:1:5.00"), 11.67m, history, kind)));
        }

        /// <summary>
        /// Every case follows an earlier refund of one unit of a at 3.33. Three more units of a, or
        /// two of b, exceed what is left. 3.34 for one unit, or a 3.00 payment against 3.33 of
        /// items, is a money mismatch. A line id with another line's product, an unknown id, a line
        /// named twice or a zero quantity breaks line identity. The kind "storno" is not an
        /// accepted source.
        /// </summary>
        [Theory]
        [InlineData("a:3:6.67", 6.67, "cheque", "subset_allocation_quantity")]
        [InlineData("b:2:5.00", 5.00, "cheque", "subset_allocation_quantity")]
        [InlineData("a:1:3.34", 3.34, "cheque", "cash_return_money_mismatch")]
        [InlineData("a:1:3.33", 3.00, "cheque", "cash_return_money_mismatch")]
        [InlineData("x:1:3.33", 3.33, "cheque", "cash_return_line_identity")]
        [InlineData("z:1:3.33", 3.33, "cheque", "cash_return_line_identity")]
        [InlineData("a:1:3.33,a:1:3.33", 6.66, "cheque", "cash_return_line_identity")]
        [InlineData("a:0:0.00", 0.00, "cheque", "cash_return_line_identity")]
        [InlineData("a:1:3.33", 3.33, "storno", "cash_return_source_invalid")]
        public void RefusesWhatTheSaleCannotCover(string items, decimal payment, string kind, string code)
        {
            var sale = Sale();
            var earlier = PastCashRefund.Build(sale, First, Items("a:1:3.33"), 3.33m, new RuleRefundRequest[0], "cheque");
            Assert.Equal(code, Assert.Throws<InvalidOperationException>(() =>
                PastCashRefund.Build(sale, Second, Items(items), payment, new[] { earlier }, kind)).Message);
        }

        /// <summary>
        /// Full needs every sale line back in its whole quantity and money, in any order. Missing
        /// line b, a short line a, or a twice-listed a without b is not full.
        /// </summary>
        [Theory]
        [InlineData("a:3:10.00,b:1:5.00", true)]
        [InlineData("b:1:5.00,a:3:10.00", true)]
        [InlineData("a:3:10.00", false)]
        [InlineData("a:2:6.66,b:1:5.00", false)]
        [InlineData("a:3:10.00,a:3:10.00", false)]
        public void FullOnlyWhenEveryLineReturnsWhole(string items, bool full)
        {
            Assert.Equal(full, PastCashRefund.IsFull(Sale(), Items(items)));
        }
    }
}
