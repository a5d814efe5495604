/*
 * Handles startup recovery and the refund and return callbacks for rule-based loyalty checkout,
 * keeping per-order runtime snapshots as JSON files in `directory`. Recovery replays interrupted
 * work in a fixed order: cash partials, item returns, managed returns, pending quotes, stored
 * checkout plans, then queued server deliveries. Return callbacks write refund-diagnostics
 * evidence files before acting or refusing. PastStorned can queue a cash refund into the same
 * delivery journal that recovery replays. Server mutations pass through PostDelivery, which
 * answers offline-owned refunds locally and checks that server acknowledgements match what was
 * sent. All shared state is touched under `sync`.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using ZenraLor.Loyalty.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// Any order added to `closeFirst` keeps its delivery journal from being replayed at the
        /// end. For those orders the remote side must wait until the front order is settled.
        /// </summary>
        private void RecoverOrdersAndReturns()
        {
            lock (sync) {
                // Each stage runs before the next. A failing managed return is logged and skipped,
                // so the later stages still run.
                RecoverCashPartials();
                RecoverItemReturns();
                foreach (var record in managedReturns.Recover())
                    try { FinishManagedReturn(record); }
                    catch (Exception caught) { PluginContext.Log.Warn("managed return recovery: " + caught.GetType().Name); }
                var closeFirst = new HashSet<Guid>();
                foreach (var path in Directory.EnumerateFiles(directory, "*.runtime")) {
                    var id = Guid.ParseExact(Path.GetFileNameWithoutExtension(path), "N");
                    try {
                        // A snapshot with a pending quote is completed here, before the store
                        // records below read the same snapshots.
                        var state = Load(id);
                        if (state.Pending != null) CompleteQuote(id, state, PluginContext.Operations, false);
                    }
                    catch (Exception caught) { PluginContext.Log.Warn("rules quote recovery " + id + ": " + caught.GetType().Name); }
                }
                foreach (var record in store.Recover()) {
                    var orderId = record.Plan.Baseline.OrderId;
                    try {
                        var state = Load(orderId);
                        var front = PluginContext.Operations.TryGetOrderById(orderId);
                        // An open or missing front order whose checkout was already admitted is
                        // deferred whole. It is neither cancelled nor closed here.
                        if ((front == null || front.Status != OrderStatus.Closed) && bonuses.CheckoutAdmitted(orderId)) {
                            closeFirst.Add(orderId);
                            continue;
                        }
                        if (state.CancelRequested)
                            CancelCore(orderId, state, record.Plan, false);
                        // Only interrupted payments with no cancel request and no queued
                        // settlement are checked further.
                        if (interruptedPayments.Contains(orderId) && !state.CancelRequested && !state.SettlementQueued) {
                            if (front == null) {
                                closeFirst.Add(orderId);
                                continue;
                            }
                            if (front.Status != OrderStatus.Closed) {
                                // The processed-payment test depends on the reservation kind. A
                                // payment reservation accepts any processed payment. A money
                                // reservation needs a processed payment of a type that is not
                                // ours. Otherwise the payment must be the one with
                                // `state.PaymentId` and of our type. If no payment matches, the
                                // order waits.
                                if (CanCancelUnprocessed(front))
                                    CancelCore(orderId, state, record.Plan, false);
                                else if (!front.Payments.Any(p => p.Status == PaymentStatus.Processed && (state.PaymentReservation
                                    ? true
                                    : state.MoneyReservation
                                    ? !Bonuses.IsOurs(p.Type)
                                    : state.PaymentId == p.Id && Bonuses.IsOurs(p.Type)))) {
                                    closeFirst.Add(orderId);
                                    continue;
                                }
                            }
                        }
                        // A `continue` above skips this and the removal below, so deferred orders
                        // stay marked as interrupted for the next recovery.
                        if (front != null && front.Status == OrderStatus.Closed) Closed(front);
                        interruptedPayments.Remove(orderId);
                    }
                    catch (Exception caught) {
                        // A failure of any kind also defers delivery, because the order's state is
                        // unknown.
                        closeFirst.Add(orderId);
                        PluginContext.Log.Warn("rules recovery " + orderId + ": " + caught.GetType().Name);
                    }
                }
                foreach (var journal in delivery.Inspect()) {
                    // Each remaining journal is redelivered from its last step's key. Journals
                    // with no steps are skipped.
                    if (closeFirst.Contains(journal.OrderId) || journal.Steps.Count == 0) continue;
                    delivery.Deliver(journal.OrderId, journal.Steps.Last().Key);
                }
            }
        }
        public void ReturnedPayment(Guid? orderId, decimal sum, Guid transactionId, Guid paymentTypeId, bool silent)
        {
            // If the managed-return path accepts the callback, nothing is recorded here. Otherwise
            // a diagnostic is written and the return is always refused.
            if (ManagedReturnCallback(orderId, sum, transactionId, paymentTypeId, silent)) return;
            lock (sync) {
                // The evidence kind records whether the return was silent, and the sum is tagged
                // as a bonus payment.
                Diagnostic(silent ? "return_payment_silently_needs_source_event" : "return_payment_needs_source_event", orderId, null, sum,
                    null, new RefundPaymentEvidence { TypeId = paymentTypeId, Sum = sum, IsBonus = true }, null, default, transactionId);
            }
            throw new PaymentActionFailedException("Возврат бонусов требует подтверждённых строк исходного чека. Событие сохранено для проверки.", false);
        }
        public void ReturnedWithoutTransaction(Guid? orderId, decimal sum, Guid paymentTypeId)
        {
            // This path has no handler. It always records the event and then refuses the return.
            lock (sync) {
                Diagnostic("return_payment_without_transaction", orderId, null, sum,
                    null, new RefundPaymentEvidence { TypeId = paymentTypeId, Sum = sum, IsBonus = true });
            }
            throw new PaymentActionFailedException("Возврат бонусов требует подтверждённых строк и события возврата. Событие сохранено для проверки.", false);
        }
        public void PartialReturnSelected(Guid orderId, IEnumerable<(Guid ItemId, decimal Quantity)> items, Guid removalTypeId)
        {
            // The selection is captured before the ownership check, so orders that are not ours
            // are captured too.
            ReturnSelectionTrace.Capture(orderId, items, removalTypeId);
            TraceReturn("PartialOrderItemsRemovalTypeSelected", "enter", orderId, removalTypeId, selected: items);
            try {
                if (!Owns(orderId)) return;
                // The lock covers only the diagnostic write. SelectCashPartial runs outside it.
                lock (sync) Diagnostic("partial_return_intent_not_completion", orderId, null, null,
                    items.Select(x => new RefundEvidenceLine { Id = x.ItemId, Quantity = x.Quantity }).ToArray(), removalTypeId: removalTypeId);
                // Any exception is traced as "rejected" and rethrown. The "exit" trace is written
                // in every case.
                SelectCashPartial(orderId, items);
            }
            catch (Exception caught) { TraceReturn("PartialOrderItemsRemovalTypeSelected", "rejected", orderId, removalTypeId, error: caught); throw; }
            finally { TraceReturn("PartialOrderItemsRemovalTypeSelected", "exit", orderId, removalTypeId); }
        }
        public void RemovalSelected(Guid orderId, Guid removalTypeId)
        {
            TraceReturn("RemovalTypeSelected", "enter", orderId, removalTypeId);
            try {
                if (!Owns(orderId)) return;
                // These are two separate lock scopes. If SubsetRemovalSelected handles the
                // removal, BlockConcurrentReturn is not reached.
                lock (sync) Diagnostic("removal_intent_not_completion", orderId, null, null, removalTypeId: removalTypeId);
                lock (sync) if (SubsetRemovalSelected(orderId, removalTypeId)) return;
                BlockConcurrentReturn(orderId);
            }
            catch (Exception caught) { TraceReturn("RemovalTypeSelected", "rejected", orderId, removalTypeId, error: caught); throw; }
            finally { TraceReturn("RemovalTypeSelected", "exit", orderId, removalTypeId); }
        }
        public void Storned(IOrder order, Guid newOrderId)
        {
            // Only evidence is written: revision, status, root item ids, and each payment with
            // bonus, prepay and donation flags. No refund is started here.
            lock (sync) Diagnostic("order_storned", order.Id, newOrderId, order.ResultSum, null, storno:
                new StornoEvidence { Revision = order.Revision, Status = order.Status.ToString(), RootItemIds = order.Items.Select(x => x.Id).ToArray(),
                    Payments = order.Payments.Select(x => new RefundPaymentEvidence { Id = x.Id, TypeId = x.Type?.Id, Sum = x.Sum, Status = x.Status.ToString(),
                        IsBonus = Bonuses.IsOurs(x.Type), IsPrepay = x.IsPrepay, IsDonation = x.DonationType != null }).ToArray() });
        }
        public void PastStorned(StornedPastOrderInfo info)
        {
            lock (sync) {
                // Item-level past returns take precedence. When HandledItemPast handles one,
                // nothing is recorded.
                if (HandledItemPast(info))
                    return;
                var original = info.PastOrderInfo?.OrderId;
                var storno = info.StornoOrderInfo?.OrderId;
                var evidence = info.Items?.Select(x => new RefundEvidenceLine {
                    Id = x.Id, SourceEventId = x.SourceEventId, ProductId = x.Product?.Id, Quantity = x.Amount,
                    BeforeDiscount = x.SumWithoutDiscounts, AfterDiscount = x.SumWithDiscounts }).ToArray();
                // The diagnostic is written before any check below, so the evidence survives even
                // when a later check rejects the storno.
                Diagnostic("past_order_storned", original, storno, info.Payment?.Sum, evidence,
                    info.Payment == null ? null : new RefundPaymentEvidence { TypeId = info.Payment.PaymentType?.Id, Sum = info.Payment.Sum,
                        IsBonus = Bonuses.IsOurs(info.Payment.PaymentType), IsPrepay = info.Payment.IsPrepay, IsDonation = info.Payment.IsDonation });
                // The method returns silently if either id is missing, the two ids are equal, or
                // the storno id is empty. It also returns if no stored plan exists or the subset
                // handler took the event.
                if (!original.HasValue || !storno.HasValue || original == storno || storno == Guid.Empty) return;
                var plan = store.Load(original.Value)?.Plan;
                if (plan == null) return;
                if (HandledSubsetPast(info)) return;
                Need(!PendingSubset(original.Value), "subset_requires_reconciliation");
                // A past cash refund needs a queued settlement for the original order and item
                // evidence from the storno.
                Need(Load(original.Value).SettlementQueued && evidence != null, "past_return_evidence_incomplete");
                var payment = info.Payment;
                // Only a plain payment qualifies. It must have a type, must not be a donation,
                // prepay or our bonus type, and the quote must have planned 0.00 bonus to 2
                // places.
                Need(payment != null && payment.PaymentType != null && !payment.IsDonation && !payment.IsPrepay &&
                    !Bonuses.IsOurs(payment.PaymentType) && RuleDecimal.Read(plan.Response.Quote.Body.BonusPlanned, 2) == 0, "past_return_payment_requires_reconciliation");
                var settlement = plan.Settlement();
                var lines = evidence.Select(x => new PastCashRefund.Line { Id = x.Id.ToString(),
                    ProductId = x.ProductId?.ToString(), Quantity = x.Quantity, Money = x.AfterDiscount.Value }).ToArray();
                // A non-cash tender is accepted only when PastCashRefund.IsFull judges the lines
                // to be a full refund of the settlement.
                Need(payment.PaymentType.Kind == PaymentTypeKind.Cash || PastCashRefund.IsFull(settlement, lines),
                    "past_return_partial_tender_requires_reconciliation");
                var returned = managedReturns.Read(original.Value);
                // A managed return in any stage other than "compensated" takes precedence, and no
                // cash refund is queued.
                if (returned != null && returned.Stage != "compensated")
                    return;
                // SingleOrDefault expects at most one journal per order. Earlier "refund" step
                // bodies are passed to PastEvidence along with the new lines.
                var journal = delivery.Inspect().SingleOrDefault(x => x.OrderId == original.Value);
                var earlierRefunds = journal?.Steps.Where(x => x.Action == "refund").Select(
                    x => Json.Read<RuleRefundRequest>(x.Body)) ?? Enumerable.Empty<RuleRefundRequest>();
                var refund = CashJournal.PastEvidence(settlement, storno.Value, lines, payment.Sum, earlierRefunds.ToArray());
                // The refund is queued under its own key as a "refund" step, and recovery replays
                // it later.
                delivery.Add(original.Value, refund.Key, "refund", refund);
            }
        }
        private RuleCheckoutPlan Active(Guid id)
        {
            var record = store.Load(id); var state = Load(id);
            // An order is active only when all of these hold: the stored record has been applied,
            // no quote is pending, no cancel or settlement is queued, and the snapshot's quote id
            // equals the plan's.
            Need(record?.Applied != null && state.Pending == null && !state.CancelRequested && !state.SettlementQueued && state.QuoteId == record.Plan.QuoteId,
                "prepare_rules_on_order_screen_first");
            return record.Plan;
        }
        private RuleOrderState ServerState(Guid id, RuleCheckoutPlan plan)
        {
            // An offline sale takes precedence. Its server state is built locally, with the quote
            // id as the transaction record's id and only completed refunds listed.
            var sale = Offline.Sale(PosApi.OrderId(id));
            if (sale != null) {
                var transaction = new RuleTransactionRecord { Id = sale.Calculation.Quote.Quote.Id, OrderId = PosApi.OrderId(id), QuoteId = plan.QuoteId, TransactionId = Load(id).TransactionId };
                return new RuleOrderState {
                    OrderId = PosApi.OrderId(id), State = sale.Closed ? "settled" : "redeemed",
                    Quote = sale.Calculation.Quote.Quote, Redemption = transaction, Settlement = sale.Closed ? transaction : null,
                    Refunds = sale.Refunds.Where(x => x.Completed).Select(x => new RuleRefundRecord { Id = x.Event.Id, Body = new RuleRefundBody { Cumulative = x.Event.Cumulative } }).ToArray()
                };
            }
            // Without an offline sale, the server's state is used. It is accepted only if both its
            // order id and its quote id still match this plan.
            var result = Json.Read<RuleOrderState>(bonuses.Api.RuleOrderState(id));
            Need(result.OrderId == PosApi.OrderId(id) && result.Quote?.Id == plan.QuoteId, "server_quote_changed");
            return result;
        }
        private string PostDelivery(string path, string body)
        {
            // Paths from PathForApi split into four parts: "rules", "orders", the order id and the
            // action.
            var route = path.Split('/');
            if (route.Length == 4 && route[3] == "refund" && Offline.Owns(route[2])) {
                // An offline-owned refund never reaches the server. Its cumulative amount is
                // recorded locally and a synthetic "refunded" reply with a 0.00 balance is
                // returned.
                var request = Json.Read<RuleRefundRequest>(body); Offline.RecordObservedRefund(route[2], request.Cumulative);
                return Json.Write(new RuleMutationReply { State = "refunded", Balance = "0.00", OrderId = route[2], SourceRefundId = request.SourceRefundId });
            }
            var raw = bonuses.Api.PostRaw(path, body); var reply = Json.Read<RuleMutationReply>(raw);
            // The balance is read to 2 places, but the parsed value is not kept.
            RuleDecimal.Read(reply.Balance, 2);
            var orderId = route[2]; var action = route[3];
            // "redeem" reads Redemption and "cancel" reads Cancellation. Any other action,
            // including "settle", reads Settlement.
            var transaction = action == "redeem" ? reply.Redemption
                : action == "cancel" ? reply.Cancellation : reply.Settlement;
            if (action == "refund") {
                var sent = Json.Read<RuleRefundRequest>(body);
                if (reply.OrderId != orderId || reply.SourceRefundId != sent.SourceRefundId)
                    throw new SerializationException("refund_ack_mismatch");
            } else {
                // Every non-refund body is read as a RuleCancelRequest only to get its QuoteId for
                // comparison.
                var sent = Json.Read<RuleCancelRequest>(body);
                if (transaction == null || transaction.OrderId != orderId ||
                    transaction.QuoteId != sent.QuoteId || !Guid.TryParse(transaction.Id, out _))
                    throw new SerializationException("checkout_ack_mismatch");
                // Redeem and settle acknowledgements must also echo the transaction id that was
                // sent.
                if ((action == "redeem" && transaction.TransactionId != Json.Read<RuleRedeemRequest>(body).TransactionId) ||
                    (action == "settle" && transaction.TransactionId != Json.Read<RuleSettleRequest>(body).TransactionId))
                    throw new SerializationException("transaction_ack_mismatch");
                if (action == "redeem") {
                    // For a redeem, the redeemed amount must equal the plan's planned bonus at 2
                    // decimal places. For example, a reply of 150.00 against a plan of 150 passes.
                    var plan = store.Load(Guid.ParseExact(orderId, "N"))?.Plan;
                    if (plan?.QuoteId != sent.QuoteId || RuleDecimal.Read(reply.Redeemed, 2) != RuleDecimal.Read(plan.Basket.PlannedBonus, 2))
                        throw new SerializationException("redemption_amount_mismatch");
                }
            }
            // On success, the unparsed server reply is returned.
            return raw;
        }
        private RuntimeState Load(Guid id)
        {
            var path = PathFor(id);
            // A missing file yields a fresh, empty state rather than an error.
            if (!File.Exists(path)) return new RuntimeState();
            // Snapshots larger than 2,097,152 bytes (2 MiB) are rejected before reading.
            Need(new FileInfo(path).Length <= 2 * 1024 * 1024, "runtime_snapshot_size");
            return Json.Read<RuntimeState>(File.ReadAllText(path));
        }
        private void Save(Guid id, RuntimeState state) { Write(PathFor(id), Json.Write(state)); }
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which recovery parses back with
        /// ParseExact "N".
        /// </summary>
        private string PathFor(Guid id) { return Path.Combine(directory, id.ToString("N") + ".runtime"); }
        private static string PathForApi(Guid id, string action) { return "rules/orders/" + PosApi.OrderId(id) + "/" + action; }
        private static void Write(string path, string text)
        {
            // The temporary file sits beside the target under a random name. CreateNew refuses to
            // overwrite an existing file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                var bytes = Encoding.UTF8.GetBytes(text);
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Replace needs an existing target, so a new target is moved into place
                // instead. The finally block removes a leftover temporary file.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        private void Diagnostic(string kind, Guid? orderId, Guid? sourceId = null, decimal? sum = null, RefundEvidenceLine[] lines = null, RefundPaymentEvidence payment = null,
            StornoEvidence storno = null, Guid? removalTypeId = default, Guid? callbackTransactionId = default)
        {
            // Each event gets its own randomly named JSON file, and the folder is created on
            // demand.
            var folder = Path.Combine(directory, "refund-diagnostics"); Directory.CreateDirectory(folder);
            // When an order id is given, its snapshot supplies the quote, transaction and payment
            // ids that are stored beside the event.
            var runtime = orderId.HasValue ? Load(orderId.Value) : null;
            var evidence = new RefundEvidence { Kind = kind, Host = host, OrderId = orderId, SourceId = sourceId, Sum = sum, Lines = lines, Payment = payment, Storno = storno, RemovalTypeId = removalTypeId,
                QuoteId = runtime?.QuoteId, CheckoutTransactionId = runtime?.TransactionId, FrontTransactionId = runtime?.FrontTransactionId,
                FrontPaymentId = runtime?.PaymentId, CallbackTransactionId = callbackTransactionId, SettlementQueued = runtime?.SettlementQueued,
                ObservedUtc = DateTime.UtcNow.ToString("O") };
            Write(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"), Json.Write(evidence));
        }
        private static string Hash(string value)
        {
            // This returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters, with the
            // dashes from BitConverter removed.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
    }
}
