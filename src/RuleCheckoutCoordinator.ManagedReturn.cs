/*
 * Runs a full refund of a closed loyalty order through the front's storno and keeps a stored
 * ManagedReturnRecord in step with it. The record moves from new to prepared to invoking, then to
 * front_completed or compensation_pending, and finally to completed or compensated; each step is
 * posted to the server or the offline queue before the local transition. ManagedFullReturn
 * prepares the record, asks the cashier, and calls StornoOrder while invokingReturn marks the
 * order. ManagedReturnCallback, reached during storno, credits the bonus back and sets the flags
 * that later decide between completion and compensation. The remaining members guard cash-subset
 * and preview item returns and read closed-order snapshots.
 */
using System;
using System.IO;
using System.Linq;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// Handles the bonus refund that the front requests during storno. It returns false for any
        /// order other than the one ManagedFullReturn marked in invokingReturn, so other returns
        /// fall through to other handlers. For the marked order it accepts only a silent call on a
        /// bonus record in the invoking stage, with the prepared transaction and payment type and a
        /// sum equal to ClosedBonus.
        /// </summary>
        private bool ManagedReturnCallback(Guid? orderId, decimal sum, Guid transactionId, Guid paymentTypeId, bool silent)
        {
            lock (sync)
            {
                if (orderId == null || invokingReturn != orderId) return false;
                try
                {
                    // The credit reuses the attempt id that the prepare step stored, so it matches
                    // the same server attempt.
                    var r = managedReturns.Read(orderId.Value);
                    var p = Json.Read<ReturnPrepare>(r.Prepare);
                    Need(silent && r.Bonus && r.Stage == "invoking" &&
                         p.FrontTransactionId == transactionId.ToString() &&
                         p.PaymentTypeId == paymentTypeId.ToString() &&
                         sum == ClosedBonus(orderId.Value), "managed_return_callback_mismatch");
                    // Each step of an attempt gets its own key prefix (mrp, mrc, mrx, mrf)
                    // followed by the same AttemptId. A repeated step therefore sends the same
                    // key.
                    var credit = new ReturnCredit
                    {
                        Key = "mrc:" + r.AttemptId, AttemptId = r.AttemptId,
                        FrontTransactionId = transactionId.ToString(),
                        PaymentTypeId = paymentTypeId.ToString(),
                        Amount = PosApi.Money(sum)
                    };
                    var body = managedReturns.CreditRequest(orderId.Value, credit);
                    ReturnPost(r, "credit", body, "credited");
                    // ManagedFullReturn reads this flag after storno: a bonus record cannot
                    // complete unless the credit was acknowledged here.
                    returnCallbackSucceeded = true;
                    return true;
                }
                catch
                {
                    // Any failure, including a mismatch from Need, marks the callback as aborted
                    // before rethrowing. CanCompensate later weighs this when storno fails.
                    returnCallbackAborted = true;
                    throw;
                }
            }
        }

        /// <summary>
        /// Entry point for the full-return command. Work under sync is split into three phases
        /// around the cashier prompt and the storno call, so no lock is held while the UI waits or
        /// the front processes the payment.
        /// </summary>
        public void ManagedFullReturn(IOrder selected, IViewManager vm)
        {
            // Non-blocking try-acquire: a second click while a return runs gets a popup instead of
            // waiting. The outer finally releases the semaphore on every path past this point,
            // including the early returns.
            if (!returnCommand.Wait(0))
            {
                vm.ShowErrorPopup("ZenraLor: возврат уже выполняется.");
                return;
            }
            try
            {
                var operations = PluginContext.Operations;
                ManagedReturnRecord record;
                lock (sync)
                {
                    // A full return is refused once any partial path has begun. This covers
                    // pending subset intents, cash partials, recorded cash refunds and item
                    // returns.
                    Need(!PendingSubset(selected.Id) && !HasCashPartial(selected.Id)
                        && !CashRefundHistory(selected.Id).Any(), "partial_return_already_started");
                    Need(!HasItemReturn(selected.Id), "partial_return_already_started");
                    record = managedReturns.Read(selected.Id);
                    // A compensated attempt is finished and counts as absent, so the command
                    // starts a fresh attempt with a new id.
                    if (record?.Stage == "compensated") record = null;
                    // A record past prepared means an earlier run got into or beyond storno. It is
                    // driven to its end state instead of starting storno again. Only completed
                    // counts as success; any other stage needs reconciliation.
                    if (record != null && record.Stage != "new" && record.Stage != "prepared")
                    {
                        FinishManagedReturn(record);
                        record = managedReturns.Read(selected.Id);
                        if (record.Stage == "completed")
                        {
                            vm.ShowOkPopup("ZenraLor", "Возврат подтверждён.");
                            return;
                        }
                        throw new InvalidOperationException("return_requires_reconciliation");
                    }
                    var order = operations.GetOrderById(selected.Id);
                    var snapshot = ClosedSnapshot(order.Id);
                    Adapter(operations).VerifyClosedOrder(snapshot, order);
                    var payments = ReturnPayments(order);
                    var primary = payments.Primary;
                    var hadBonus = payments.Bonus != null;
                    // The server must already hold the order as settled with a settlement, because
                    // the prepare payload copies its id and transaction id.
                    var committed = ServerState(order.Id, snapshot);
                    Need(committed.State == "settled" && committed.Settlement != null,
                        "return_settlement_not_acknowledged");
                    var state = Load(order.Id);
                    // When a bonus payment exists, the stored state must belong to the primary
                    // payment and carry the front transaction id. The callback later compares that
                    // id against the transaction id it receives.
                    Need(!hadBonus || (state.PaymentId == primary.Id && state.FrontTransactionId != null),
                        "return_original_transaction_missing");
                    if (record == null)
                    {
                        var attempt = Guid.NewGuid().ToString();
                        record = managedReturns.Create(order.Id, new ReturnPrepare
                        {
                            Key = "mrp:" + attempt, AttemptId = attempt,
                            SettlementId = committed.Settlement.Id,
                            TransactionId = committed.Settlement.TransactionId,
                            PaymentTypeId = primary.TypeId.ToString(),
                            FrontTransactionId = hadBonus ? Guid.Parse(state.FrontTransactionId).ToString() : null,
                            Tender = payments.Tender,
                            CashPaymentTypeId = payments.MixedCashType,
                            Bank = BankIdentity(order, payments),
                            OfflineEscrow = Offline.Owns(PosApi.OrderId(order.Id))
                        });
                    }
                    // A record created now, or one left at new by an earlier failed post, is
                    // prepared here. The server acknowledgement comes before the local transition,
                    // so a failed post leaves the stage at new and the next click retries it.
                    if (record.Stage == "new")
                    {
                        ReturnPost(record, "prepare", record.Prepare, "prepared");
                        record = managedReturns.Transition(order.Id, "new", "prepared");
                    }
                }
                // Declining leaves the record at prepared; the next run skips creation and
                // preparation and asks again.
                if (!vm.ShowYesNoPopup("Возврат ZenraLor", "Вернуть всю оплату выбранного заказа?", "Вернуть", "Отмена"))
                    return;
                lock (sync)
                {
                    // The order is re-read and re-verified after the prompt because it may have
                    // changed while the dialog was open.
                    var latest = operations.GetOrderById(selected.Id);
                    Adapter(operations).VerifyClosedOrder(ClosedSnapshot(selected.Id), latest);
                    var prepared = Json.Read<ReturnPrepare>(record.Prepare);
                    var p = ReturnPayments(latest);
                    p.Verify(prepared, Load(selected.Id).PaymentId);
                    if (p.IsBank)
                        Need(Json.Write(BankIdentity(latest, p)) == Json.Write(prepared.Bank), "return_bank_identity_changed");
                    // invoking is persisted before the shared fields are set and storno starts. A
                    // crash from here on leaves a stage that the next run finishes or reconciles
                    // instead of storning again.
                    record = managedReturns.Transition(selected.Id, "prepared", "invoking");
                    invokingReturn = selected.Id;
                    invokingBank = prepared.Bank;
                    bankBefore = null;
                    bankResult = null;
                    bankBinding = prepared.Bank == null ? null : new BankChequeBinding(selected.Id, Guid.Parse(prepared.Bank.DeviceId));
                    // Both callback flags are reset per attempt so a previous run's outcome cannot
                    // leak into CanCompensate or the completion check.
                    returnCallbackAborted = false;
                    returnCallbackSucceeded = false;
                }
                IOrder after;
                try
                {
                    // StornoOrder is called outside sync. The callback it may trigger takes sync
                    // itself and checks invokingReturn.
                    after = operations.StornoOrder(operations.GetOrderById(selected.Id), operations.GetDefaultCredentials());
                }
                catch (PaymentActionFailedException ex)
                {
                    lock (sync)
                    {
                        // Compensation is attempted only when CanCompensate accepts the callback
                        // flags and whether the front reported CommandNotCompleted. Otherwise the
                        // record stays at invoking and the outer handler reports an unconfirmed
                        // return.
                        if (record.CanCompensate(returnCallbackAborted, returnCallbackSucceeded, ex.Reason == PaymentActionFailedExceptionReason.CommandNotCompleted))
                        {
                            var body = Json.Write(new ReturnCompensate
                            {
                                Key = "mrx:" + record.AttemptId, AttemptId = record.AttemptId,
                                Evidence = "sole_callback_aborted_before_cheque"
                            });
                            managedReturns.Transition(selected.Id, "invoking", "compensation_pending", body);
                            FinishManagedReturn(managedReturns.Read(selected.Id));
                        }
                    }
                    // The exception is rethrown even after compensation, so the outer catch
                    // chooses the message from the stage now stored.
                    throw;
                }
                finally
                {
                    lock (sync)
                    {
                        // Cleared on success and failure alike, so a later callback for this order
                        // is not treated as part of this return.
                        invokingReturn = null;
                        invokingBank = null;
                    }
                }
                lock (sync)
                {
                    // StornoOrder must return a new order that points back to the original; its id
                    // becomes the FrontOrderId evidence.
                    Need(after != null && after.Id != Guid.Empty && after.Id != selected.Id && after.StornedOrderId == selected.Id,
                        "return_clone_identity_missing");
                    Need(!record.Bonus || returnCallbackSucceeded, "return_callback_ack_missing");
                    var complete = new ReturnComplete
                    {
                        Key = "mrf:" + record.AttemptId, AttemptId = record.AttemptId,
                        FrontOrderId = after.Id.ToString(),
                        Evidence = "storno_order_returned_clone",
                        BankResult = CompleteBankReturn(selected, after, Json.Read<ReturnPrepare>(record.Prepare))
                    };
                    var body = Json.Write(complete);
                    // The completion body is stored with the transition to front_completed before
                    // it is posted. If the post fails, the next run's FinishManagedReturn resends
                    // the same body.
                    managedReturns.Transition(selected.Id, "invoking", "front_completed", body);
                    FinishManagedReturn(managedReturns.Read(selected.Id));
                }
                vm.ShowOkPopup("ZenraLor", "Полный возврат оплаты подтверждён.");
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                PluginContext.Log.Warn("managed return: " + ex.GetType().Name);
                var stage = managedReturns.Read(selected.Id)?.Stage;
                // The message depends on the stage now stored: at null, new or prepared nothing
                // was refunded; after compensation a retry is allowed; any later stage warns
                // against repeating the return at the register.
                vm.ShowErrorPopup(stage == null || stage == "new" || stage == "prepared"
                    ? "ZenraLor: возврат не начат. Проверьте поддержку возврата исходного способа оплаты. Проверьте связь и состояние заказа."
                    : stage == "compensated"
                    ? "ZenraLor: возврат отменён, изменение бонусов отменено. Можно повторить команду."
                    : "ZenraLor: возврат не подтверждён. Не повторяйте возврат через кассу; требуется проверка результата.");
            }
            finally { returnCommand.Release(); }
        }

        /// <summary>
        /// Classifies each payment for ManagedReturnPayments.Select. Prepay and donation come
        /// first, so such a payment is unsupported even if its type is our bonus. Card, acquiring
        /// and SBP count as bank; other kinds are unsupported.
        /// </summary>
        private static ManagedReturnPayments ReturnPayments(IOrder order)
        {
            return ManagedReturnPayments.Select(order.Payments.Select(p => new ReturnPayment
            {
                Id = p.Id, TypeId = p.Type.Id, Amount = p.Sum,
                PointOfSale = p.PointOfSale?.Id ?? Guid.Empty,
                Kind = p.IsPrepay || p.DonationType != null ? "unsupported"
                    : Bonuses.IsOurs(p.Type) ? "bonus"
                    : p.Type.Kind == PaymentTypeKind.Cash ? "cash"
                    : p.Type.Kind == PaymentTypeKind.CreditCard
                        || p.Type.Kind == PaymentTypeKind.Acquiring
                        || p.Type.Kind == PaymentTypeKind.Sbp ? "bank" : "unsupported"
            }).ToArray(), true);
        }

        /// <summary>
        /// Returns the stored plan of a closed order after RequireClosed checks that it was applied
        /// and has no pending, cancel or queued-settlement state. It also passes the state's quote
        /// id and the plan's quote id.
        /// </summary>
        private RuleCheckoutPlan ClosedSnapshot(Guid id)
        {
            var closed = store.Load(id);
            var state = Load(id);
            ManagedReturnSnapshot.RequireClosed(
                closed?.Applied != null, state.Pending != null, state.CancelRequested,
                state.SettlementQueued, state.QuoteId, closed?.Plan.QuoteId);
            return closed.Plan;
        }

        private decimal ClosedBonus(Guid id)
        {
            // The planned bonus of the closed quote is read with precision argument 2 and must be
            // positive. ManagedReturnCallback requires the front's refund sum to equal it exactly.
            var planned = RuleDecimal.Read(ClosedSnapshot(id).Response.Quote.Body.BonusPlanned, 2);
            Need(planned > 0m, "closed_order_bonus_missing");
            return planned;
        }

        /// <summary>
        /// Sends one step and hands the response to Acknowledge together with the state the server
        /// should report. The prepare payload supplies the offline-escrow flag.
        /// </summary>
        private void ReturnPost(ManagedReturnRecord record, string action, string body, string state)
        {
            ManagedReturnStore.Acknowledge(
                ReturnTransport(record.OrderId, action, body), record.OrderId,
                record.AttemptId, action, state,
                Json.Read<ReturnPrepare>(record.Prepare).OfflineEscrow);
        }
        private string ReturnTransport(Guid order, string action, string body)
        {
            // Orders held by the offline component go through its return command; others are
            // posted to rules/orders/{id}/managed-return/{action}.
            return !Offline.Owns(PosApi.OrderId(order))
                ? bonuses.Api.PostRaw("rules/orders/" + PosApi.OrderId(order)
                    + "/managed-return/" + action, body)
                : Offline.ReturnCommand(PosApi.OrderId(order), action, body);
        }

        /// <summary>
        /// Finishes a record whose storno outcome is already stored: front_completed is posted as
        /// complete, and compensation_pending is posted as compensate. Both send the stored
        /// Completion body; any other stage is left alone. Callers re-read the record afterwards,
        /// because this method does not return the new stage.
        /// </summary>
        private void FinishManagedReturn(ManagedReturnRecord record)
        {
            if (record.Stage == "front_completed")
            {
                ReturnPost(record, "complete", record.Completion, "refunded");
                managedReturns.Transition(record.OrderId, "front_completed", "completed");
            }
            if (record.Stage == "compensation_pending")
            {
                ReturnPost(record, "compensate", record.Completion, "compensated");
                managedReturns.Transition(record.OrderId, "compensation_pending", "compensated");
            }
        }

        private OwnedSubsetIntent Subsets
        {
            // Created on first use under the plugin directory's owned-subsets folder.
            get { return subsetStore ?? (subsetStore = new OwnedSubsetIntent(
                Path.Combine(directory, "owned-subsets"))); }
        }

        private bool PendingSubset(Guid order)
        {
            // An intent counts as pending unless its task's journal entry is queued. An intent
            // without a task, or whose journal entry is missing, blocks a full return.
            return Subsets.All().Any(x => x.Order == order && (x.Task == null
                || CashJournal.Read(x.Task.Value)?.Stage != "queued"));
        }

        public void OwnedPartialReturn(IOrder selected, IViewManager vm)
        {
            ItemReturnButton(selected.Id, vm);
        }

        private bool SubsetRemovalSelected(Guid order, Guid removal)
        {
            // Only applies while a subset return is in progress. The removal type must match the
            // intent, and the intent must still be invoking or have a confirmed or queued cash
            // journal entry.
            if (invokingSubset == null) return false;
            var record = Subsets.Read(invokingSubset.Value);
            Need(record.Order == order && record.RemovalType == removal,
                "subset_removal_conflict");
            Need(record.Stage == "invoking" || (record.Task != null
                && (CashJournal.Read(record.Task.Value)?.Stage == "confirmed"
                    || CashJournal.Read(record.Task.Value)?.Stage == "queued")),
                "subset_requires_reconciliation");
            return true;
        }

        /// <summary>
        /// Recognises a storno of an earlier order that a subset intent produced, found by matching
        /// its native order id. SingleOrDefault throws if two intents claim that order. The payment
        /// must be a plain cash payment equal to the sum of the intent's rows before the cash
        /// partial is queued.
        /// </summary>
        private bool HandledSubsetPast(StornedPastOrderInfo info)
        {
            var record = Subsets.All().SingleOrDefault(x => x.NativeOrder != null
                && x.NativeOrder == info.StornoOrderInfo?.OrderId);
            if (record == null) return false;
            var payment = info.Payment;
            Need(info.PastOrderInfo?.OrderId == record.Order && record.Task != null
                && payment?.PaymentType != null
                && payment.PaymentType.Id == record.PaymentType
                && payment.PaymentType.Kind == PaymentTypeKind.Cash
                && !payment.IsPrepay && !payment.IsDonation
                && payment.Sum == record.Rows.Sum(x => x.Money),
                "subset_past_evidence_conflict");
            var task = CashJournal.Read(record.Task.Value);
            Need(task != null && (task.Stage == "confirmed" || task.Stage == "queued"),
                "subset_requires_reconciliation");
            QueueCashPartial(task);
            return true;
        }

        /// <summary>
        /// Binds the cheque task created during a subset return to its intent. The task must belong
        /// to a new order that this class does not own, whose original is the intent's order. The
        /// quote id, rule revision and serialised settlement must equal the values stored with the
        /// intent.
        /// </summary>
        private bool BindOwnedSubset(ChequeTask task, Guid device, Guid? original)
        {
            if (invokingSubset == null) return false;
            var record = Subsets.Read(invokingSubset.Value);
            Need(original == record.Order && task.OrderId != record.Order
                && !Owns(task.OrderId) && record.Stage == "invoking",
                "subset_binding_conflict");
            var snapshot = ClosedSnapshot(record.Order);
            Need(snapshot.QuoteId == record.Quote && snapshot.Response.Quote.Body.RuleRevision == record.Revision
                && Json.Write(snapshot.Settlement()) == record.Settlement,
                "subset_quote_changed");
            NativeCashReturn.RequireCashTask(task);
            Need(task.CashPayment == record.Rows.Sum(x => x.Money),
                "subset_cheque_amount_mismatch");
            // The refund is built, using earlier cash refunds, before anything is recorded. A
            // failure here leaves neither the binding nor a journal entry behind.
            var refund = NativeCashReturn.BuildSubset(task, original.Value,
                record.Rows, snapshot.Settlement(), CashRefundHistory(record.Order));
            Subsets.Bind(record.Id, record.Order, task.Id.Value, task.OrderId);
            CashJournal.Begin(record.Order, task.Id.Value, device,
                NativeCashReturn.ReturnFingerprint(task), refund,
                task.OrderId);
            return true;
        }

        private PreviewReturnPolicy PreviewReturns
        {
            get
            {
                // Created on first use under the plugin directory's preview-return-claims folder.
                return previewReturnPolicy ?? (previewReturnPolicy = new PreviewReturnPolicy(
                    Path.Combine(directory, "preview-return-claims")));
            }
        }

        private bool PreviewBeforeRefund(ChequeTask task, Guid device, Guid? pastOrderId)
        {
            // While an item return is in progress, the cheque task is authorised against it. A
            // known past order must be the one the item return belongs to.
            if (invokingPreviewItems != null)
            {
                var owned = ItemReturns.Read(invokingPreviewItems.Value);
                Need(pastOrderId == null || pastOrderId == owned.Order, "preview_owned_original_conflict");
                PreviewReturns.Authorize(owned, task, device);
                return true;
            }
            return false;
        }

        public CorrectionDocumentType? PreviewOperation(ChequeTask task, Guid? device)
        {
            lock (sync)
            {
                // Taken under sync so the answer matches the current preview claims.
                return PreviewReturns.ProvenOperation(task, device);
            }
        }

        public void BeforeDeletion(IOrder order)
        {
            // Only orders owned here are blocked from a concurrent return when the front deletes
            // them.
            if (Owns(order.Id)) BlockConcurrentReturn(order.Id);
        }

        private bool HasOpenTransaction(Guid id)
        {
            var state = Load(id);
            // A transaction counts as open only while it has an id and neither settlement nor
            // cancellation has been queued or requested.
            return state.TransactionId != null && !state.SettlementQueued && !state.CancelRequested;
        }

        /// <summary>
        /// Data-contract record of one returned line. ItemIdCount is kept beside the ItemIds array,
        /// and the scalar members are nullable so an unknown value is stored as null.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class ReturnLineTrace
        {
            [System.Runtime.Serialization.DataMember]
            public Guid[] ItemIds;

            [System.Runtime.Serialization.DataMember]
            public int? ItemIdCount;

            [System.Runtime.Serialization.DataMember]
            public Guid? SourceEventId;

            [System.Runtime.Serialization.DataMember]
            public Guid? ProductId;

            [System.Runtime.Serialization.DataMember]
            public decimal? Quantity;

            [System.Runtime.Serialization.DataMember]
            public decimal? Sum;

            [System.Runtime.Serialization.DataMember]
            public decimal? BeforeDiscount;
        }
    }
}
