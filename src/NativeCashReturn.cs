/*
 * Checks refund cheque tasks from the front API and turns the lines of a past order being returned
 * into a refund request. Fingerprint and ReturnFingerprint turn a task's identity, flags, payment
 * sums and sale lines into one pipe-joined string, sorting every list so the same content always
 * gives the same string. RequireCashTask and RequireBankTask accept a refund only when it is paid
 * wholly in cash, or wholly by one card, with no prepayment, credit, consideration or rounding.
 * Build matches each sale line to exactly one line of the frozen settlement input and hands the
 * result to PastCashRefund.Build. BuildSubset first proves that the task's sales equal an owned
 * subset of rows, then calls Build. Every failed check throws InvalidOperationException whose
 * message is a reason code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api.Data.Device.Tasks;

namespace ZenraLor.Loyalty
{
    internal static class NativeCashReturn
    {
        /// <summary>
        /// Invariant culture keeps the decimal point as '.', and decimal ToString keeps trailing
        /// zeros, so 10.50m gives "10.50" and 10.5m gives "10.5"; values that differ only in scale
        /// give different fingerprints.
        /// </summary>
        private static string Exact(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fields are written in a fixed order, and item ids, prepayment ids and the per-sale
        /// strings are each sorted, so reordering the same sales leaves the string unchanged. A
        /// null id list is written as "null" while an empty one gives "", so the two stay distinct.
        /// A null RoundSum becomes an empty field. Card payments count only by number. Example: a
        /// sale with item ids {b, a}, amount 2 and sum 10.00 is written as "a,b:2:10.00".
        /// </summary>
        public static string Fingerprint(ChequeTask task,
            CorrectionDocumentType? provenOperation = null)
        {
            return string.Join("|", new[]
            {
                task.Id.ToString(),
                task.OrderId.ToString(),
                task.IsRefund.ToString(),
                task.IsProductRefund.ToString(),
                ChequeOperationKind.Fingerprint(task, provenOperation),
                task.IsCancellation.ToString(),
                task.PrepaymentIds == null ? "null" :
                    string.Join(",", task.PrepaymentIds.OrderBy(id => id)),
                Exact(task.ResultSum),
                Exact(task.CashPayment),
                Exact(task.PrepaymentSum),
                Exact(task.CreditSum),
                Exact(task.ConsiderationSum),
                task.RoundSum?.ToString(CultureInfo.InvariantCulture),
                task.IsPaymentTypeFastReplacement.ToString(),
                task.CardPayments.Count.ToString(),
                string.Join(";", task.Sales.Select(x => string.Concat(
                    x.OrderItemIds == null ? "null" :
                        string.Join(",", x.OrderItemIds.OrderBy(id => id)),
                    ":",
                    x.Amount?.ToString(CultureInfo.InvariantCulture),
                    ":",
                    x.Sum?.ToString(CultureInfo.InvariantCulture))).OrderBy(x => x))
            });
        }

        /// <summary>
        /// Same fields as Fingerprint, plus a leading tag and each sale's ProductId in "N" form, 32
        /// hex digits without hyphens; the tag means its output never equals a Fingerprint string,
        /// and a changed product changes the result.
        /// </summary>
        public static string ReturnFingerprint(ChequeTask task,
            CorrectionDocumentType? provenOperation = null)
        {
            return string.Join("|", new[]
            {
                "native-return-task-v2",
                task.Id.ToString(), task.OrderId.ToString(),
                task.IsRefund.ToString(), task.IsProductRefund.ToString(),
                ChequeOperationKind.Fingerprint(task, provenOperation),
                task.IsCancellation.ToString(),
                task.PrepaymentIds == null ? "null" : string.Join(",",
                    task.PrepaymentIds.OrderBy(id => id)),
                Exact(task.ResultSum), Exact(task.CashPayment),
                Exact(task.PrepaymentSum), Exact(task.CreditSum),
                Exact(task.ConsiderationSum),
                task.RoundSum?.ToString(CultureInfo.InvariantCulture),
                task.IsPaymentTypeFastReplacement.ToString(),
                task.CardPayments.Count.ToString(),
                string.Join(";", task.Sales.Select(x => string.Concat(
                    x.ProductId.ToString("N"), ":",
                    x.OrderItemIds == null ? "null" : string.Join(",",
                        x.OrderItemIds.OrderBy(id => id)), ":",
                    x.Amount?.ToString(CultureInfo.InvariantCulture), ":",
                    x.Sum?.ToString(CultureInfo.InvariantCulture))).OrderBy(x => x))
            });
        }

        /// <summary>
        /// With a past order id, that id and the cheque's order id must both be non-empty and
        /// differ, meaning the cheque belongs to a separate return order. With none, a pending
        /// selection cannot be tied to an original order, so it throws.
        /// </summary>
        public static void RequireUnownedIdentity(Guid chequeOrderId, Guid? pastOrderId,
            bool hasPendingSelection)
        {
            if (pastOrderId != null)
            {
                Need(pastOrderId != Guid.Empty && chequeOrderId != Guid.Empty &&
                    pastOrderId != chequeOrderId,
                    "partial_return_original_identity");
                return;
            }

            Need(!hasPendingSelection, "partial_return_original_identity_missing");
        }

        /// <summary>
        /// frozen.OrderId must be a 32-digit "N" guid, or ParseExact throws FormatException. The
        /// original order is pastOrderId when given, otherwise the task's own order. When
        /// pastOrderId is given, the task must be on another, non-empty order. A null selection is
        /// allowed only together with a pastOrderId.
        /// </summary>
        public static RuleRefundRequest Build(ChequeTask task, Guid? pastOrderId,
            IDictionary<Guid, decimal> selected, RuleSettlementInput frozen,
            RuleRefundRequest[] history)
        {
            var original = Guid.ParseExact(frozen.OrderId, "N");
            Need(task.IsRefund && (pastOrderId ?? task.OrderId) == original,
                "partial_return_original_identity");
            Need(pastOrderId == null || (pastOrderId != Guid.Empty &&
                task.OrderId != Guid.Empty && task.OrderId != original),
                "partial_return_original_identity");
            RequireCashTask(task);
            Need(pastOrderId != null || selected != null,
                "partial_return_selection_missing");

            // The lambda runs inside ToArray, so every per-line check throws from there. Each sale
            // must map to exactly one order item, because lines that group items cannot be split
            // across frozen lines.
            var lines = task.Sales.Select(x =>
            {
                Need(x.OrderItemIds != null && x.OrderItemIds.Count == 1,
                    "partial_return_grouped_lines_unsupported");
                var id = x.OrderItemIds.Single();
                // A null Amount makes the lifted comparison false, so it fails here. With a
                // selection, the chosen quantity must equal the cheque amount exactly: selected 2
                // with cheque amount 1.5 throws.
                Need(x.Amount > 0m && x.Sum != null && (selected == null ||
                    (selected.TryGetValue(id, out var chosen) && chosen == x.Amount)),
                    "partial_return_cheque_selection_mismatch");
                // LineId is compared with the guid's default hyphenated lowercase form; if two
                // frozen lines share the id, SingleOrDefault throws instead of picking one.
                var item = frozen.Lines.SingleOrDefault(l => l.LineId == id.ToString());
                Need(item != null, "partial_return_line_identity");
                return new PastCashRefund.Line
                {
                    Id = item.LineId,
                    ProductId = item.ProductId,
                    Quantity = x.Amount.Value,
                    Money = x.Sum.Value
                };
            }).ToArray();
            // Catches selected items that no cheque line covered, and an item on two cheque
            // lines.
            Need(selected == null || lines.Length == selected.Count &&
                lines.Select(x => x.Id).Distinct().Count() == lines.Length,
                "partial_return_cheque_lines_incomplete");
            // Since the task already passed RequireCashTask, task.Id has a value here; the full
            // cash payment goes on as the refunded money, with "cheque" as the source label.
            return PastCashRefund.Build(frozen, task.Id.Value, lines,
                task.CashPayment, history, "cheque");
        }

        /// <summary>
        /// Rows must be non-empty with unique ids, which also keeps ToDictionary from throwing.
        /// Each row must be matched by exactly one sale with the same single item id, quantity and
        /// money, and the sale count must equal the row count, which makes the match one-to-one.
        /// Build then checks everything again, with original as the past order.
        /// </summary>
        public static RuleRefundRequest BuildSubset(ChequeTask task, Guid original,
            OwnedSubsetIntent.Row[] rows, RuleSettlementInput frozen,
            RuleRefundRequest[] history)
        {
            Need(original.ToString("N") == frozen.OrderId && task.OrderId != original,
                "subset_original_identity");
            RequireCashTask(task);
            Need(rows.Length != 0 && rows.Select(x => x.Id).Distinct().Count() ==
                rows.Length, "subset_selection_invalid");
            Need(task.Sales.Count == rows.Length && rows.All(row =>
                task.Sales.Count(x => x.OrderItemIds != null &&
                x.OrderItemIds.Count == 1 && x.OrderItemIds.Single() == row.Id &&
                x.Amount == row.Quantity && x.Sum == row.Money) == 1),
                "subset_task_rows_unproven");
            return Build(task, original, rows.ToDictionary(x => x.Id, x => x.Quantity),
                frozen, history);
        }

        /// <summary>
        /// The first check tests identity and sale presence, the second tests the payment shape,
        /// and each has its own reason code. Buy must compare equal to false. Example: ResultSum
        /// 500 with CashPayment 500 passes, while CashPayment 300, or any card payment, throws.
        /// </summary>
        public static void RequireCashTask(ChequeTask task,
            CorrectionDocumentType? provenOperation = null)
        {
            Need(task.IsRefund && !task.IsCancellation &&
                task.OrderId != Guid.Empty && task.Sales != null &&
                task.Sales.Count > 0, "subset_cheque_identity");
            Need(task.Id.HasValue && task.Id.Value != Guid.Empty &&
                ChequeOperationKind.Buy(task, provenOperation) == false &&
                !task.IsPaymentTypeFastReplacement &&
                task.PrepaymentIds != null && task.PrepaymentIds.Count == 0 &&
                task.PrepaymentSum == 0m && task.CreditSum == 0m &&
                task.ConsiderationSum == 0m &&
                (task.RoundSum == null || task.RoundSum == 0m) &&
                task.CardPayments != null && task.CardPayments.Count == 0 &&
                task.CashPayment == task.ResultSum && task.ResultSum > 0m,
                "partial_return_cheque_not_cash");
        }

        /// <summary>
        /// Mirror of RequireCashTask for card refunds: no cash, exactly one non-null card payment
        /// whose Sum equals ResultSum. A null task fails with the reason code, and every failure
        /// here gives one single code.
        /// </summary>
        public static void RequireBankTask(ChequeTask task,
            CorrectionDocumentType? provenOperation = null)
        {
            Need(task != null && task.IsRefund && !task.IsCancellation &&
                task.OrderId != Guid.Empty && task.Id != null &&
                task.Id.Value != Guid.Empty && task.Sales != null &&
                task.Sales.Count > 0 &&
                ChequeOperationKind.Buy(task, provenOperation) == false &&
                !task.IsPaymentTypeFastReplacement &&
                task.PrepaymentIds != null && task.PrepaymentIds.Count == 0 &&
                task.PrepaymentSum == 0m && task.CreditSum == 0m &&
                task.ConsiderationSum == 0m &&
                (task.RoundSum == null || task.RoundSum == 0m) &&
                task.CardPayments != null && task.CardPayments.Count == 1 &&
                task.CardPayments[0] != null && task.CashPayment == 0m &&
                task.ResultSum > 0m && task.CardPayments[0].Sum == task.ResultSum,
                "partial_return_cheque_not_bank");
        }

        /// <summary>
        /// Callers read the exception message as a machine reason code, not as text for display.
        /// </summary>
        private static void Need(bool valid, string reason)
        {
            if (!valid) throw new InvalidOperationException(reason);
        }
    }

}
