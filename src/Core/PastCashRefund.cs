using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenraLor.Loyalty.Core
{
    /// <summary>
    /// Turns the lines of a cash refund cheque, or of a past-order storno, into the cumulative
    /// refund request for the frozen settlement. The cumulative totals come from
    /// OwnedSubsetAllocation, so they follow the same rules as OfflineWallet.RefundDelta.
    /// </summary>
    public static class PastCashRefund
    {
        public sealed class Line
        {
            public string Id, ProductId;
            public decimal Quantity, Money;
        }

        /// <summary>
        /// The request is keyed by the source: "rf:" and "cheque:" plus the task id for a cheque,
        /// "rp:" and "past:" plus the storno order id for a past-order storno. Its base is the
        /// refund in history just before its own, so a replay whose history already holds its own
        /// refund builds the same request. Each line's money must equal the cash that the
        /// allocation gives it, and the payment must equal the sum of the lines.
        /// </summary>
        public static RuleRefundRequest Build(RuleSettlementInput sale, Guid source, Line[] items,
            decimal payment, IEnumerable<RuleRefundRequest> history, string kind)
        {
            Need(source != Guid.Empty && (kind == "cheque" || kind == "past") && sale?.Lines != null,
                "cash_return_source_invalid");
            var own = kind + ":" + source.ToString("N");
            var previous = history.TakeWhile(x => x.SourceRefundId != own).LastOrDefault()?.Cumulative;
            // Every line names one settled line and its product, once, with a positive quantity.
            Need(items != null && items.Length != 0 && items.All(x => x != null && x.Quantity > 0 &&
                sale.Lines.Count(l => l.LineId == x.Id && l.ProductId == x.ProductId) == 1) &&
                items.Select(x => x.Id).Distinct().Count() == items.Length, "cash_return_line_identity");
            var cumulative = OwnedSubsetAllocation.Build(sale,
                items.ToDictionary(x => x.Id, x => Returned(previous, x.Id).Quantity + x.Quantity), previous);
            Need(payment == items.Sum(x => x.Money) && items.All(x => x.Money ==
                Returned(cumulative, x.Id).Money - Returned(previous, x.Id).Money), "cash_return_money_mismatch");
            return new RuleRefundRequest
            {
                Key = (kind == "cheque" ? "rf:" : "rp:") + source.ToString("N"),
                SourceRefundId = own,
                Cumulative = cumulative
            };
        }

        /// <summary>
        /// True when the lines return every settled line at its whole quantity, each line once.
        /// </summary>
        public static bool IsFull(RuleSettlementInput sale, Line[] items)
        {
            return items.Length == sale.Lines.Length && sale.Lines.All(l => items.Count(x =>
                x.Id == l.LineId && x.Quantity == RuleDecimal.Read(l.Quantity, 3)) == 1);
        }

        static (decimal Quantity, decimal Money) Returned(RuleRefundInput refund, string line)
        {
            var item = refund?.Lines?.FirstOrDefault(x => x != null && x.LineId == line);
            return item == null ? (0m, 0m)
                : (RuleDecimal.Read(item.ReturnedQuantity, 3), RuleDecimal.Read(item.MoneyReturned, 2));
        }

        static void Need(bool valid, string reason)
        {
            if (!valid) throw new InvalidOperationException(reason);
        }
    }
}
