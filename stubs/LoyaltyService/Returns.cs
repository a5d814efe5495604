// Stand-in of the loyalty back-end service: managed returns of a settled rules order
// (prepare, credit, complete, compensate), the online side of the contract that the plug-in's
// offline wallet keeps locally in OfflineWallet.ReturnCommand.
using System;
using System.Linq;
using ZenraLor.Loyalty.Core;
using static LoyaltyService.Wire;

namespace LoyaltyService
{
    sealed partial class Service
    {
        /// <summary>
        /// prepare reserves a return (all lines, or the owned subset's cumulative) against the
        /// settlement and the last refund; credit puts the bonus back on the card under one ledger
        /// entry; complete records the refund and takes back earning; compensate drops a return
        /// before any credit or completion. One open attempt an order.
        /// </summary>
        private object ManagedReturn(RuleOrder o, string action, string body)
        {
            Need(action == "prepare" || action == "credit" || action == "complete" || action == "compensate", 404, "not_found");
            Need(o.Settlement != null, 409, "order_not_settled");
            var sale = o.Settled.Calculation;
            var request = Json.Read<ReturnRequest>(body);
            Need(Id(request.AttemptId), 422, "return_attempt_invalid");
            var a = o.Returns.SingleOrDefault(x => x.Id == request.AttemptId);
            if (action == "prepare")
            {
                var p = Json.Read<ReturnPrepare>(body);
                if (a != null) Need(a.Prepare == body && !a.Compensated, 409, "return_conflict");
                else
                {
                    Need(!o.Returns.Any(x => !x.Compensated && x.Completion == null), 409, "return_pending");
                    Need(p.SettlementId == o.Settlement.Id && p.TransactionId == o.Settlement.TransactionId, 409, "return_sale_binding");
                    ManagedBankReturn.ValidateIntent(Guid.ParseExact(o.Id, "N"), p);
                    var last = o.Refunds.LastOrDefault();
                    if (p.OwnedSubset != null) Need(p.OwnedSubset.PreviousRefundId == last?.Id, 409, "return_history_changed");
                    else Need(last == null, 409, "partial_return_already_started");
                    var cumulative = p.OwnedSubset?.Cumulative ?? new RuleRefundInput { OrderId = o.Id, Lines = sale.Payment.Lines.Select(x =>
                        new RuleReturnedLine { LineId = x.LineId, ReturnedQuantity = x.Quantity, MoneyReturned = x.MoneyPaid, BonusReturned = x.BonusPaid }).ToArray() };
                    var check = OfflineWallet.RefundDelta(sale, cumulative, last?.Cumulative);
                    Need(Amount(check.Money) + Amount(check.Bonus) > 0, 409, "return_empty");
                    a = new Attempt { Id = request.AttemptId, Prepare = body, Cumulative = cumulative, Fingerprint = Sha(body) };
                    o.Returns.Add(a);
                }
            }
            Need(a != null, 409, "return_not_prepared");
            var prepare = Json.Read<ReturnPrepare>(a.Prepare);
            // The step is measured against the refund before this attempt's own, so a repeat after completion gives the same amounts.
            var delta = OfflineWallet.RefundDelta(sale, a.Cumulative, o.Refunds.TakeWhile(x => x.Id != a.RefundId).LastOrDefault()?.Cumulative);
            decimal money = Amount(delta.Money), bonus = Amount(delta.Bonus);
            // A bank return pays its money step to the card: its cheque evidence carries no cash.
            decimal cash = prepare.Bank == null ? money : 0m;
            if (action == "credit")
            {
                var c = Json.Read<ReturnCredit>(body);
                Need(!a.Compensated && c.FrontTransactionId == prepare.FrontTransactionId && c.PaymentTypeId == prepare.PaymentTypeId && Amount(c.Amount) == bonus && bonus > 0
                    && (prepare.OwnedSubset == null || (prepare.External == null ? Proof(c.SubsetEvidence, a, o.Id, cash)
                        : ExternalProof(Json.Read<ExternalReturnCredit>(body).SubsetEvidence, prepare, a, o.Id, bonus))), 409, "return_credit_binding");
                Need(a.Credit == null || a.Credit == body, 409, "return_credit_conflict");
                if (a.Credit == null) { a.Credit = body; a.EntryId = NewId(); o.Card.Balance += bonus; }
            }
            else if (action == "complete")
            {
                Need(!a.Compensated && (a.Completion == null || a.Completion == body), 409, "return_completion_conflict");
                var c = Json.Read<ReturnComplete>(body); var external = prepare.External == null ? null : Json.Read<ExternalReturnComplete>(body).SubsetEvidence;
                Guid front;
                Need(Guid.TryParse(c.FrontOrderId, out front) && front != Guid.Empty && front.ToString("N") != o.Id && !(bonus > 0 && a.Credit == null)
                    && (prepare.OwnedSubset == null ? c.Evidence == "storno_order_returned_clone"
                        : prepare.External != null ? ExternalProof(external, prepare, a, o.Id, bonus) && c.FrontOrderId == external.FrontOrderId && c.Evidence == "owned_subset_after_external_return"
                        : Proof(c.SubsetEvidence, a, o.Id, cash) && c.FrontOrderId == c.SubsetEvidence.FrontOrderId && c.Evidence == "owned_subset_after_cheque_success"), 409, "return_completion_unproven");
                if (prepare.Bank != null) ManagedBankReturn.ValidateCompletion(prepare, c, prepare.OwnedSubset == null ? (decimal?)null : money);
                if (a.Completion == null)
                {
                    Move(o.Card, 0, Amount(delta.Earned));
                    var refund = new Refund { Id = NewId(), Source = "return:" + a.Id, Cumulative = a.Cumulative };
                    refund.Reply = Json.Write(new RuleMutationReply { State = "refunded", Balance = Money(o.Card.Balance), OrderId = o.Id, SourceRefundId = refund.Source });
                    o.Refunds.Add(refund); a.RefundId = refund.Id; a.Completion = body;
                }
            }
            else if (action == "compensate")
            {
                var c = Json.Read<ReturnCompensate>(body);
                Need(a.Completion == null && a.Credit == null && c.Evidence == "sole_callback_aborted_before_cheque", 409, "return_compensation_unproven");
                a.Compensated = true;
            }
            return new ReturnAck { State = action == "prepare" ? "prepared" : action == "credit" ? "credited" : action == "complete" ? "refunded" : "compensated",
                Action = action, OrderId = o.Id, AttemptId = request.AttemptId, EntryIds = action == "credit" ? new[] { a.EntryId } : new string[0],
                OwnedSubset = prepare.OwnedSubset != null, ReservationFingerprint = a.Fingerprint, Money = delta.Money, Bonus = delta.Bonus, RefundId = a.RefundId };
        }

        /// <summary>Cheque evidence names this reservation, a task, a device and a new front order, with cash equal to the cash step.</summary>
        private static bool Proof(OwnedReturnEvidence p, Attempt a, string order, decimal cash)
        {
            return p != null && p.Kind == "owned_subset_after_cheque_success" && p.ReservationFingerprint == a.Fingerprint && Id(p.TaskId) && Id(p.DeviceId)
                && Id(p.FrontOrderId) && Guid.Parse(p.FrontOrderId).ToString("N") != order && Amount(p.CashAmount) == cash;
        }

        private static bool ExternalProof(OwnedExternalReturnEvidence p, ReturnPrepare prepare, Attempt a, string order, decimal bonus)
        {
            return p != null && p.Kind == "owned_subset_after_external_return" && p.NormalReturn && p.ReservationFingerprint == a.Fingerprint
                && p.OriginalOrderId == prepare.External.OriginalOrderId && p.PaymentTypeId == prepare.External.PaymentTypeId && p.PointOfSaleId == prepare.External.PointOfSaleId
                && p.NativeReturnEventId == p.FrontOrderId && Id(p.FrontOrderId) && Guid.Parse(p.FrontOrderId).ToString("N") != order && Amount(p.BonusAmount) == bonus;
        }
    }
}
