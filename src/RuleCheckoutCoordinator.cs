/*
 * Logs diagnostic snapshots of return callbacks and coordinates partial cash refunds of owned
 * orders. SelectCashPartial validates a cashier's item selection and holds it in cashSelections.
 * BeforeCashPartial turns that selection and the cheque into a refund request and begins a journal
 * record keyed by the cheque task id. AfterCashPartial confirms the record with the print outcome,
 * and QueueCashPartial hands confirmed records to the delivery outbox and then marks them queued.
 * RecoverCashPartials replays the journal so confirmed records left unqueued are queued again; the
 * public entry points and TraceReturn take the sync lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// Caps how many selected lines, card payments, sales, past items and cash stages one trace
        /// copies. The full counts are still recorded beside each list.
        /// </summary>
        private const int ReturnTraceLimit = 100;
        /// <summary>
        /// Caps the item ids listed per sale line; ItemIdCount keeps the real count.
        /// </summary>
        private const int ReturnTraceIdsLimit = 8;
        private const int MaxCardLength = 100;
        /// <summary>
        /// Incremented with Interlocked for each trace, so together with returnTraceRun it orders
        /// the traces of one run.
        /// </summary>
        private long returnTraceSequence;
        private readonly string returnTraceRun;

        /// <summary>
        /// Guards cashSelections, the journal and the invoking flags across callbacks; Monitor
        /// locks are reentrant, so a thread already holding it can still trace.
        /// </summary>
        private readonly object sync;
        private readonly Bonuses bonuses;
        private readonly Guid discountType;
        private readonly Guid host;
        private readonly CheckoutHostBinding hostBinding;
        private readonly string directory;
        private readonly RuleCheckoutLocalStore store;
        private readonly RuleCheckoutOutbox delivery;
        /// <summary>
        /// Each field in this block is shared state that the locked methods read and write.
        /// </summary>
        private readonly Dictionary<Guid, IPaymentItem[]> screenPayments;
        private readonly Dictionary<Guid, string> approved;
        private readonly HashSet<Guid> interruptedPayments;
        private Guid? paymentScreenOrder;
        private PaymentPreparation preparingPayments;
        private Guid? cleaningPaymentOrder;
        private readonly HashSet<Guid> externalObservationFailures;
        private OwnedItemReturn itemReturnStore;
        private Guid? invokingItems;
        private Guid? invokingExternalItems;
        private BankReturnIdentity invokingBank;
        private string bankBefore;
        private BankReturnResult bankResult;
        private BankChequeBinding bankBinding;
        private ManagedReturnStore managedReturns;
        private readonly SemaphoreSlim returnCommand;
        private Guid? invokingReturn;
        private bool returnCallbackAborted;
        private bool returnCallbackSucceeded;
        private OwnedSubsetIntent subsetStore;
        /// <summary>
        /// When set, SelectCashPartial only checks the selection against the stored intent, and
        /// BeforeCashPartial hands refunds to BindOwnedSubset.
        /// </summary>
        private Guid? invokingSubset;
        private Guid? invokingPreviewItems;
        private PreviewReturnPolicy previewReturnPolicy;

        /// <summary>
        /// Builds one snapshot of the order, task, past-order info and coordinator state and logs
        /// it as a single JSON line. Parameters left null produce null fields in the trace.
        /// </summary>
        public void TraceReturn(string callback, string phase, Guid orderId, Guid? removalType = null,
            ChequeTask task = null, Guid? device = null, bool? success = null, Exception error = null,
            Guid? pastOrderId = null, StornedPastOrderInfo past = null,
            IEnumerable<(Guid ItemId, decimal Quantity)> selected = null)
        {
            // Every failure while building the trace is caught, so tracing never throws into the
            // callback. Only the exception type name is logged, and a logger failure is swallowed.
            try
            {
                lock (sync)
                {
                    // An order that cannot be found is recorded with state "missing" instead of
                    // failing.
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    var trace = new ReturnTrace
                    {
                        Run = returnTraceRun,
                        Sequence = Interlocked.Increment(ref returnTraceSequence),
                        Utc = DateTime.UtcNow.ToString("O"),
                        Callback = callback,
                        Phase = phase,
                        OrderId = orderId,
                        OrderState = order == null ? "missing" : order.Status.ToString(),
                        Owned = Owns(orderId),
                        RemovalTypeId = removalType,
                        SelectedItemCount = selected?.Count(),
                        SelectedItems = selected?.Take(ReturnTraceLimit)
                            .Select(x => new ReturnLineTrace
                            {
                                ItemIds = new[] { x.ItemId }, ItemIdCount = 1, Quantity = x.Quantity
                            }).ToArray()
                    };
                    // Only active removal types are searched, so an inactive or unknown id leaves
                    // Writeoff null.
                    trace.Writeoff = removalType == null
                        ? null
                        : PluginContext.Operations.GetActiveRemovalTypes()
                            .FirstOrDefault(x => x.Id == removalType.Value)?.WriteoffType.ToString();
                    // The `as` casts leave the fields that belong only to BillTask null for other
                    // task kinds.
                    trace.TaskId = (task as CashRegisterTask)?.Id;
                    trace.DeviceId = device;
                    trace.Success = success;
                    trace.IsRefund = (task as BillTask)?.IsRefund;
                    trace.IsProductRefund = task?.IsProductRefund;
                    trace.IsBuy = task == null ? null : ChequeOperationKind.Buy(task);
                    trace.IsCancellation = (task as BillTask)?.IsCancellation;
                    trace.IsPaymentTypeFastReplacement = task?.IsPaymentTypeFastReplacement;
                    trace.PrepaymentSum = (task as BillTask)?.PrepaymentSum;
                    trace.CreditSum = task?.CreditSum;
                    trace.ConsiderationSum = task?.ConsiderationSum;
                    trace.RoundSum = task?.RoundSum;
                    trace.CardPaymentCount = task?.CardPayments?.Count;
                    trace.CardPayments = task?.CardPayments?.Take(ReturnTraceLimit)
                        .Select(x => x.Sum).ToArray();
                    trace.Cash = task?.CashPayment;
                    trace.Total = (task as BillTask)?.ResultSum;
                    trace.ExtensionPastOrderId = pastOrderId;
                    // Stays false when no past order id is given.
                    trace.ExtensionOriginalOwned = pastOrderId.HasValue && Owns(pastOrderId.Value);
                    trace.SaleCount = (task as BillTask)?.Sales?.Count;
                    // Each sale lists at most eight item ids, so a sale over 12 items logs 8 ids
                    // with ItemIdCount 12.
                    trace.Sales = (task as BillTask)?.Sales?.Take(ReturnTraceLimit).Select(x => new ReturnLineTrace
                    {
                        ItemIds = x.OrderItemIds?.Take(ReturnTraceIdsLimit).ToArray(),
                        ItemIdCount = x.OrderItemIds?.Count, Quantity = x.Amount, Sum = x.Sum
                    }).ToArray();
                    trace.PastOriginal = past?.PastOrderInfo?.OrderId;
                    trace.PastReturn = past?.StornoOrderInfo?.OrderId;
                    trace.PastPayment = past?.Payment?.Sum;
                    trace.PastPaymentType = past?.Payment?.PaymentType?.Id;
                    trace.PastPaymentKind = past?.Payment?.PaymentType?.Kind.ToString();
                    trace.PastIsPrepay = past?.Payment?.IsPrepay;
                    trace.PastIsDonation = past?.Payment?.IsDonation;
                    // Null when there is no past payment; otherwise reports whether the payment
                    // type belongs to Bonuses.
                    trace.PastIsBonus = past?.Payment == null ? (bool?)null : Bonuses.IsOurs(past.Payment.PaymentType);
                    trace.PastItemCount = past?.Items?.Count;
                    trace.PastItems = past?.Items?.Take(ReturnTraceLimit).Select(x => new ReturnLineTrace
                    {
                        ItemIds = new[] { x.Id }, ItemIdCount = 1, SourceEventId = x.SourceEventId,
                        ProductId = x.Product?.Id, Quantity = x.Amount, Sum = x.SumWithDiscounts,
                        BeforeDiscount = x.SumWithoutDiscounts
                    }).ToArray();
                    // Stages match on either the order or the native order and are written as the
                    // task id in "N" format, a colon, then the stage.
                    trace.CashStages = CashJournal.ReadAll().Where(x => x.Order == orderId || x.NativeOrder == orderId)
                        .Take(ReturnTraceLimit).Select(x => $"{x.Task:N}:{x.Stage}").ToArray();
                    trace.ManagedStage = managedReturns.Read(orderId)?.Stage;
                    trace.SelectionPresent = cashSelections.ContainsKey(orderId);
                    // Only the error type name is kept, not its message.
                    trace.ErrorType = error?.GetType().Name;
                    PluginContext.Log.Info("wallet-return-trace " + Json.Write(trace));
                }
            }
            catch (Exception traceError)
            {
                try { PluginContext.Log.Warn("wallet-return-trace unavailable: " + traceError.GetType().Name); }
                catch { }
            }
        }

        public void TracePastReturn(StornedPastOrderInfo info)
        {
            // A null info or past order still produces a trace, under Guid.Empty.
            TraceReturn("PastOrderStorned", "observed", info?.PastOrderInfo?.OrderId ?? Guid.Empty, past: info);
        }

        /// <summary>
        /// Maps order id to item id and quantity chosen by SelectCashPartial. BeforeCashPartial
        /// uses the entry and then removes it.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<Guid, decimal>> cashSelections = new Dictionary<Guid, Dictionary<Guid, decimal>>();
        private CashPartialJournal cashJournal;
        /// <summary>
        /// The journal is created lazily on first use, in the "cash-partial" folder under
        /// directory.
        /// </summary>
        private CashPartialJournal CashJournal => cashJournal ?? (cashJournal = new CashPartialJournal(Path.Combine(directory, "cash-partial")));

        /// <summary>
        /// True for a record of this order in any stage, including queued.
        /// </summary>
        private bool HasCashPartial(Guid order) =>
            CashJournal.ReadAll().Any(x => x.Order == order);

        private RuleRefundRequest[] CashRefundHistory(Guid order)
        {
            // SingleOrDefault throws if the outbox holds two entries for one order. With no entry
            // the history is empty; otherwise each "refund" step body is read back as a
            // RuleRefundRequest.
            return delivery.Inspect().SingleOrDefault(x => x.OrderId == order)
                ?.Steps.Where(x => x.Action == "refund")
                .Select(x => Json.Read<RuleRefundRequest>(x.Body))
                .ToArray() ?? Array.Empty<RuleRefundRequest>();
        }

        private void SelectCashPartial(Guid id, IEnumerable<(Guid ItemId, decimal Quantity)> items)
        {
            lock (sync)
            {
                // During an owned subset invocation, the selection must equal the stored intent.
                // Intent rows {A:1, B:2} accept (A,1),(B,2) but reject (A,1),(A,1): the lengths
                // match, but row B is unmatched. Nothing is stored in this case.
                if (invokingSubset.HasValue)
                {
                    var intent = Subsets.Read(invokingSubset.Value);
                    var selection = items.ToArray();
                    Need(intent.Order == id && selection.Length == intent.Rows.Length &&
                        intent.Rows.All(row => selection.Count(x => x.ItemId == row.Id && x.Quantity == row.Quantity) == 1),
                        "subset_selection_conflict");
                    return;
                }
                Need(!PendingSubset(id), "subset_requires_reconciliation");
                Need(!HasItemReturn(id), "item_return_use_remaining_items");
                // A previous selection is dropped before the remaining checks, so a rejected
                // selection never leaves an older one in force.
                cashSelections.Remove(id);
                var order = PluginContext.Operations.TryGetOrderById(id);
                // A missing or unclosed order goes to BlockConcurrentReturn, and no selection is
                // recorded.
                if (order == null || order.Status != OrderStatus.Closed)
                {
                    BlockConcurrentReturn(id);
                    return;
                }
                var operation = managedReturns.Read(id);
                // A managed return blocks selection unless it has reached "compensated".
                Need(operation == null || operation.Stage == "compensated", "managed_return_in_progress");
                // Any journal record for this order past "queued" must be reconciled first.
                Need(!CashJournal.ReadAll().Any(x => x.Order == id && x.Stage != "queued"), "cash_return_requires_reconciliation");
                var plan = ClosedSnapshot(id);
                // Orders with prepayment or donation payments are rejected.
                Need(order.Payments.All(x => !x.IsPrepay && x.DonationType == null), "partial_return_prepay_unsupported");
                CashPartialJournal.RequireSettlement(ServerState(id, plan), PosApi.OrderId(id), plan.QuoteId);
                // Only a cash tender whose planned bonus, read at two decimals, is zero may be
                // split.
                Need(ReturnPayments(order).Tender == "cash" && RuleDecimal.Read(plan.Response.Quote.Body.BonusPlanned, 2) == 0,
                    "partial_return_cash_only");
                // ToDictionary throws on a repeated item id; the old selection is already gone, so
                // none remains.
                var selected = items.ToDictionary(x => x.ItemId, x => x.Quantity);
                // Each quantity must be positive and not exceed its settlement line read at three
                // decimals. A line of 2.000 allows 1.5 but not 2.5, and an empty selection fails.
                Need(selected.Count > 0 && selected.All(x => x.Value > 0 &&
                    plan.Settlement().Lines.Any(l => l.LineId == x.Key.ToString() && RuleDecimal.Read(l.Quantity, 3) >= x.Value)),
                    "partial_return_selection_invalid");
                cashSelections[id] = selected;
            }
        }

        /// <summary>
        /// Runs before a cheque is printed. Ownership and the stored selection decide whether the
        /// refund is journaled.
        /// </summary>
        public void BeforeCashPartial(ChequeTask task, Guid device, Guid? pastOrderId)
        {
            lock (sync)
            {
                // The cheque id must not already be in the journal. The casts throw if the task is
                // not a CashRegisterTask and BillTask.
                if (((CashRegisterTask)task).Id != null) CashJournal.RequireFreshCheque(((CashRegisterTask)task).Id.Value);
                // For a past-order return the original order comes from pastOrderId; otherwise it
                // is the task's own order.
                var id = pastOrderId ?? ((BillTask)task).OrderId;
                // The item-return and preview paths fully handle their cheques; a non-refund
                // cheque needs nothing more.
                if (BeforeOwnedItemCheque(task, device, pastOrderId)) return;
                if (PreviewBeforeRefund(task, device, pastOrderId)) return;
                if (!((BillTask)task).IsRefund) return;
                if (invokingSubset.HasValue)
                {
                    BindOwnedSubset(task, device, pastOrderId);
                    return;
                }
                // An unowned order only gets identity checks. A pending selection or subset
                // anywhere is passed on as a flag.
                if (!Owns(id))
                {
                    Need(!pastOrderId.HasValue || !Owns(((BillTask)task).OrderId), "partial_return_original_identity");
                    NativeCashReturn.RequireUnownedIdentity(((BillTask)task).OrderId, pastOrderId,
                        cashSelections.Count != 0 || Subsets.All().Any(x => PendingSubset(x.Order)));
                    return;
                }
                Need(!PendingSubset(id), "subset_requires_reconciliation");
                Need(!HasItemReturn(id), "item_return_use_remaining_items");
                // A plain refund raised by this coordinator's own return invocation for the order
                // skips journaling.
                if (!pastOrderId.HasValue && invokingReturn == id) return;
                // For a past return, the original and return orders must both be non-empty and
                // differ, and the return order must not be owned.
                Need(!pastOrderId.HasValue || id != Guid.Empty && ((BillTask)task).OrderId != Guid.Empty &&
                    ((BillTask)task).OrderId != id && !Owns(((BillTask)task).OrderId),
                    "partial_return_original_identity");
                var plan = ClosedSnapshot(id);
                CashPartialJournal.RequireSettlement(ServerState(id, plan), PosApi.OrderId(id), plan.QuoteId);
                var operation = managedReturns.Read(id);
                Need(operation == null || operation.Stage == "compensated", "managed_return_in_progress");
                Dictionary<Guid, decimal> selected;
                cashSelections.TryGetValue(id, out selected);
                var request = NativeCashReturn.Build(task, pastOrderId, selected, plan.Settlement(), CashRefundHistory(id));
                // The task's own order is stored as the native order, which TraceReturn also
                // matches on. The selection is removed only after Begin succeeds, so it applies to
                // one cheque.
                CashJournal.Begin(id, ((CashRegisterTask)task).Id.Value, device,
                    NativeCashReturn.ReturnFingerprint(task), request, ((BillTask)task).OrderId);
                cashSelections.Remove(id);
            }
        }

        public void AfterCashPartial(ChequeTask task, Guid device, bool success)
        {
            lock (sync)
            {
                // Cheques without an id or without a journal record were not journaled by
                // BeforeCashPartial and are ignored.
                if (((CashRegisterTask)task).Id == null || CashJournal.Read(((CashRegisterTask)task).Id.Value) == null)
                    return;
                var record = CashJournal.Confirm(((CashRegisterTask)task).Id.Value, device,
                    NativeCashReturn.ReturnFingerprint(task), success);
                QueueCashPartial(record);
            }
        }

        private void QueueCashPartial(CashPartialJournal.Record record)
        {
            // Only confirmed records are queued, so replaying already-queued records does nothing.
            if (record.Stage != "confirmed") return;
            var request = Json.Read<RuleRefundRequest>(record.Request);
            // The step is filed under action "refund", which CashRefundHistory reads back. The
            // record is marked queued only after the outbox accepts it.
            delivery.Add(record.Order, request.Key, "refund", request);
            CashJournal.Queued(record.Task);
        }

        private void RecoverCashPartials()
        {
            // Every journal record is passed through; QueueCashPartial skips any that are not
            // confirmed.
            foreach (var record in CashJournal.ReadAll()) QueueCashPartial(record);
        }

        internal OfflineWallet Offline { get; }
    }
}
