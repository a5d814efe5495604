/*
 * Runs a partial item return against a closed past order, going from cumulative per-line
 * quantities to a persisted return record and on to a completed server-side refund.
 * BuildItemReturn checks the sale's tenders, bonus transaction, past order and storno catalogues,
 * then builds a "preparing" record whose Prepare body is posted once by PrepareItemReturn.
 * ExecuteItemReturn then runs the native storno of past order items while the invoking fields are
 * set, and RecoverItemReturn moves the record through invoking, proven and completed using the
 * fiscal witness journal. ReturnOperation reads those invoking fields, under the same sync lock,
 * to choose the correction document type for refund cheques printed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Orders.Preorders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// Returns an unsaved "preparing" record; each Need failure throws with its code and
        /// nothing is stored.
        /// </summary>
        private OwnedItemReturn.Record BuildItemReturn(
            Guid id, IDictionary<string, decimal> quantities)
        {
            var (plan, state, source) = ItemReturnContext(id);
            // The last refund's cumulative allocation is the baseline, so the new request is read
            // as cumulative totals and not as a delta.
            var previous = state.Refunds.LastOrDefault();
            var sale = plan.Settlement();
            var built = OwnedSubsetAllocation.Build(
                sale, quantities, previous?.Body.Cumulative);
            // Each row is the difference between the new and previous cumulative figures. For
            // example, a line sold 3, earlier returned 1 and now requested at 2 cumulative gives
            // Quantity 1, with Cash and Bonus reduced the same way. Rows whose difference is not
            // positive are dropped.
            var rows = built.Lines.Select(x =>
            {
                // Single throws when the previous cumulative has no entry, or more than one, for a
                // line the new allocation contains.
                var prior = previous?.Body.Cumulative.Lines.Single(
                    l => l.LineId == x.LineId);
                var snapshot = source.Rows.Single(
                    p => p.Id.ToString() == x.LineId);
                return new OwnedItemReturn.Row
                {
                    Marker = Guid.Parse(x.LineId), Line = x.LineId,
                    Product = snapshot.Product, Kind = snapshot.Kind ?? "product",
                    Size = snapshot.Size,
                    SourceQuantity = RuleDecimal.Read(sale.Lines.Single(
                        l => l.LineId == x.LineId).Quantity, 3),
                    SourceGross = RuleDecimal.Read(sale.Lines.Single(
                        l => l.LineId == x.LineId).PreDiscountSum, 2),
                    SourceNet = RuleDecimal.Read(sale.Lines.Single(
                        l => l.LineId == x.LineId).NetSum, 2),
                    SourcePrice = snapshot.Price,
                    Quantity = RuleDecimal.Read(x.ReturnedQuantity, 3)
                        - (prior == null ? 0m : RuleDecimal.Read(
                            prior.ReturnedQuantity, 3)),
                    Cash = RuleDecimal.Read(x.MoneyReturned, 2)
                        - (prior == null ? 0m : RuleDecimal.Read(
                            prior.MoneyReturned, 2)),
                    Bonus = RuleDecimal.Read(x.BonusReturned, 2)
                        - (prior == null ? 0m : RuleDecimal.Read(
                            prior.BonusReturned, 2))
                };
            }).Where(x => x.Quantity > 0).ToArray();
            // A sale paid only with bonus and no money is treated as external. Its rows must
            // refund bonus only, while any other sale needs positive cash on every row.
            var external = RuleDecimal.Read(sale.MoneyPaid, 2) == 0m
                && RuleDecimal.Read(sale.BonusPaid, 2) > 0m;
            Need(rows.Length > 0 && rows.All(x =>
                (external
                    ? x.Cash == 0m && x.Bonus > 0m
                    : x.Cash > 0m) && x.Size != Guid.Empty),
                "item_return_positive_cash_required");
            // Copies the source payments into the shape the tender selection works with.
            var recorded = source.Payments.Select(p => new ReturnPayment
            {
                Id = p.Id, TypeId = p.Type, Amount = p.Amount,
                Kind = p.Kind, PointOfSale = p.PointOfSale
            }).ToArray();
            var payments = external
                ? ManagedReturnPayments.SelectBonusOnly(recorded)
                : ManagedReturnPayments.Select(recorded, true);
            // Tenders must match the sale exactly. For a sale paid 500 in money and 100 in bonus,
            // the bank or cash tender must be 500 and the bonus tender 100; with no bonus tender,
            // BonusPaid must be 0.
            Need((external
                    ? payments.Bank == null && payments.Cash == null
                        && payments.Bonus != null
                    : (payments.Bank ?? payments.Cash) != null
                        && (payments.Bank ?? payments.Cash).Amount
                            == RuleDecimal.Read(sale.MoneyPaid, 2))
                        && (payments.Bonus?.Amount ?? 0m)
                            == RuleDecimal.Read(sale.BonusPaid, 2),
                "item_return_original_tenders");
            var runtime = Load(id);
            // A bonus tender must be the payment this coordinator's runtime recorded, and it must
            // carry a front transaction id for the refund to reference.
            Need((payments.Bonus == null
                    || (runtime.PaymentId == payments.Bonus.Id
                        && runtime.FrontTransactionId != null)),
                "item_return_original_bonus_transaction");
            var operations = PluginContext.Operations;
            var pastOrder = operations.GetPastOrder(id);
            // The source must be the same live order, neither deleted nor storned, and have a
            // section, because the record stores that section id.
            Need(pastOrder != null && pastOrder.OrderId == id
                    && !pastOrder.Deleted && !pastOrder.Storned
                    && pastOrder.RestaurantSection != null,
                "item_return_source_unavailable");
            var removals = operations.GetRemovalTypesToStornoPastOrderItems()
                .Where(x => x.WriteoffType == WriteoffType.None).ToArray();
            // Exactly one removal type without write-off must exist. With none or several, the
            // return cannot pick one.
            Need(removals.Length == 1, "item_return_removal_ambiguous");
            var nativePayment = external
                ? payments.Bonus
                : payments.Bank ?? payments.Cash;
            // The tender used for the native storno must be offered by the storno payment types
            // with a matching kind: our bonus fiscalized as a discount for external returns,
            // otherwise bank or cash.
            Need(operations.GetPaymentTypesToStornoPastOrderItems().Any(
                    x => x.Id == nativePayment.TypeId
                        && (external
                            ? Bonuses.IsOurs(x) && x.FiscalizeAsDiscount
                                && !x.ProcessAsDiscount
                            : payments.IsBank
                                ? IsBankTender(x.Kind)
                                : x.Kind == PaymentTypeKind.Cash)),
                "item_return_cash_type_unavailable");
            if (external)
            {
                // Single throws if the chosen bonus id is missing from the source payments or
                // appears more than once.
                var captured = source.Payments.Single(
                    x => x.Id == payments.Bonus.Id);
                Need(captured.FiscalizeAsDiscount == true
                        && captured.ProcessAsDiscount == false
                        && captured.PointOfSale != Guid.Empty
                        && operations.GetHostTerminalPointsOfSale().Any(
                            p => p.Id == captured.PointOfSale),
                    "item_return_external_source_required");
            }
            // Zero or one taxation system is accepted; more than one would leave the storno's
            // taxation undecided.
            Need(operations.GetTaxationSystemsToStornoPastOrderItems()
                    .Count() <= 1, "item_return_taxation_ambiguous");

            // The witness journal is read before preparing, so a full or unreadable journal stops
            // the return before its recovery would depend on reading it.
            if (!external)
            {
                ReturnWitnesses.ReadAll();
            }
            // The attempt id becomes the record id and, as 32 hex digits after "mrp:", the prepare
            // key. A retried prepare reuses the stored body and so keeps the same key.
            var attempt = Guid.NewGuid();
            var prepare = new ReturnPrepare
            {
                Key = "mrp:" + attempt.ToString("N"),
                AttemptId = attempt.ToString(),
                OfflineEscrow = Offline.Owns(PosApi.OrderId(id)),
                SettlementId = state.Settlement.Id,
                TransactionId = state.Settlement.TransactionId,
                PaymentTypeId = payments.Primary.TypeId.ToString(),
                FrontTransactionId = payments.Bonus == null
                    ? null
                    : runtime.FrontTransactionId,
                Tender = payments.Tender,
                CashPaymentTypeId = payments.MixedCashType,
                Bank = BankIdentity(id, payments),
                External = external ? new ExternalReturnBinding
                {
                    OriginalOrderId = id.ToString(),
                    PaymentId = payments.Bonus.Id.ToString(),
                    PaymentTypeId = payments.Bonus.TypeId.ToString(),
                    PointOfSaleId = payments.Bonus.PointOfSale.ToString(),
                    OriginalBonusAmount = PosApi.Money(
                        payments.Bonus.Amount)
                } : null,
                OwnedSubset = new OwnedReturnSubset
                {
                    Cumulative = built, PreviousRefundId = previous?.Id
                }
            };
            // Records the section, order type, payment and removal types that the native storno
            // will use later, so the call does not have to look them up again.
            var record = new OwnedItemReturn.Record
            {
                Id = attempt, Order = id, Stage = "preparing",
                CreatedUtc = DateTime.UtcNow, OriginalBound = true,
                Section = pastOrder.RestaurantSection.Id,
                OrderType = pastOrder.OrderType?.Id,
                PaymentType = nativePayment.TypeId,
                RemovalType = removals[0].Id, Prepare = Json.Write(prepare),
                Rows = rows
            };
            // The candidate is checked against the loaded past order before the caller persists
            // it.
            OriginalPastOrderSelection.ValidateSource(pastOrder, record);
            return record;
        }
        /// <summary>
        /// Wait(0) does not block. A second return started while one is running fails at once with
        /// item_return_busy, and the slot is released however the core ends.
        /// </summary>
        internal Guid ExecuteItemReturn(
            Guid id, IDictionary<string, decimal> cumulativeQuantities)
        {
            if (!returnCommand.Wait(0))
            {
                throw new InvalidOperationException("item_return_busy");
            }
            try
            {
                return ExecuteItemReturnCore(id, cumulativeQuantities);
            }
            finally { returnCommand.Release(); }
        }

        /// <summary>
        /// Returns the id of the record that was handled; that can be an existing open record for
        /// the order rather than a new one.
        /// </summary>
        private Guid ExecuteItemReturnCore(
            Guid id, IDictionary<string, decimal> cumulativeQuantities)
        {
            OwnedItemReturn.Record record;
            lock (sync)
            {
                // SingleOrDefault throws if an order has more than one open record. Completed and
                // rejected records do not count, so a new return can start after them.
                record = ItemReturns.All().SingleOrDefault(
                    x => x.Order == id && x.Stage != "completed"
                        && x.Stage != "rejected");
                // A record already past preparation is only recovered. Its id is returned and the
                // quantities passed in are ignored.
                if (record != null && record.Stage != "preparing"
                    && record.Stage != "prepared")
                {
                    RecoverItemReturn(record);
                    return record.Id;
                }
                // An existing "preparing" or "prepared" record is reused as it stands, so new
                // quantities take effect only when no open record exists.
                if (record == null)
                {
                    record = ItemReturns.Create(
                        BuildItemReturn(id, cumulativeQuantities));
                }
                record = PrepareItemReturn(record);
                Need(record.Stage == "prepared", "item_return_not_prepared");
                if (!OwnedItemReturn.IsExternal(record))
                {
                    // The journal is read again right before the native call, so a journal that
                    // has become unreadable stops the return before any cheque is printed.
                    ReturnWitnesses.ReadAll();
                }
            }
            var operations = PluginContext.Operations;
            lock (sync)
            {
                // The invoking fields are set under sync so that ReturnOperation and other code
                // holding the lock see a consistent record id while the native storno runs.
                record = ItemReturns.Invoking(record.Id);
                invokingItems = record.Id;
                invokingExternalItems = OwnedItemReturn.IsExternal(record)
                    ? (Guid?)record.Id : null;
            }
            lock (sync) { invokingPreviewItems = record.Id; }
            try
            {
                // The native storno runs outside the sync lock, so code that takes sync, such as
                // ReturnOperation, is not blocked while it runs.
                OriginalPastOrderSelection.ExecuteCandidate(operations, record);

                var prepared = Json.Read<ReturnPrepare>(record.Prepare);
                // Bank and external returns are marked natively returned here. A recorded external
                // observation failure throws instead, and the finally block still clears the
                // invoking fields.
                if (prepared.Bank != null
                    || OwnedItemReturn.IsExternal(record))
                {
                    lock (sync)
                    {
                        Need(!externalObservationFailures.Contains(record.Id),
                            "item_return_external_observation_failed");
                        ItemReturns.NativeReturned(record.Id);
                    }
                }
            }
            finally
            {
                // The fields are cleared on both success and failure, so later refund cheques are
                // no longer treated as part of this return.
                lock (sync)
                {
                    invokingItems = null;
                    invokingExternalItems = null;
                }
                lock (sync) { invokingPreviewItems = null; }
            }
            // The record is read again so recovery starts from the stage that was stored during
            // the native call.
            lock (sync) { RecoverItemReturn(ItemReturns.Read(record.Id)); }
            return record.Id;
        }

        private string ItemReturnPost(
            OwnedItemReturn.Record r, string action, string body) =>
            ReturnTransport(r.Order, action, body);

        /// <summary>
        /// Posts only for "preparing" records; any other stage is returned unchanged.
        /// </summary>
        private OwnedItemReturn.Record PrepareItemReturn(
            OwnedItemReturn.Record r)
        {
            if (r.Stage != "preparing")
            {
                return r;
            }
            try
            {
                return ItemReturns.Prepared(
                    r.Id, ItemReturnPost(r, "prepare", r.Prepare));
            }
            catch (PosApiException exception)
            when (!exception.IsUnknownOutcome
                && exception.Code != "operation_pending")
            {
                ItemReturns.Reject(r.Id);
                throw;
            }
        }
        /// <summary>
        /// Each open record is recovered on its own. A failure is logged by exception type only and
        /// does not stop the records after it.
        /// </summary>
        private void RecoverItemReturns()
        {
            foreach (var record in ItemReturns.All().Where(
                x => x.Stage != "completed" && x.Stage != "rejected"))
            {
                try
                {
                    RecoverItemReturn(record);
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Warn(
                        "item return recovery: "
                        + exception.GetType().Name);
                }
            }
        }

        private void RecoverItemReturn(OwnedItemReturn.Record record)
        {
            record = PrepareItemReturn(record);
            // External records have their own recovery. If that leaves the record invoking, no
            // journal matching is tried in this pass.
            if (record.Stage == "invoking" && OwnedItemReturn.IsExternal(record))
            {
                RecoverExternalItemReturn(record);
                record = ItemReturns.Read(record.Id);
                if (record.Stage == "invoking")
                {
                    return;
                }
            }
            // A journal entry counts only when it is a successful tender for this record, was
            // first bound no earlier than the record's creation, and its printed past order
            // matches the record.
            if (record.Stage == "invoking")
            {
                var native =
                    new List<(FiscalWitnessJournal.Record,
                        OwnedItemReturn.Snapshot)>();
                foreach (var item in ReturnWitnesses.ReadAll().Where(
                    x => OwnedItemReturn.SuccessfulTender(record, x)
                        && x.Bindings[0].FirstUtc >= record.CreatedUtc))
                {
                    Resto.Front.Api.Data.Orders.PastOrder past;
                    try
                    {
                        past = PluginContext.Operations.GetPastOrder(
                            item.Results[0].Value.TaskOrderId);
                    }
                    catch (EntityNotFoundException) { continue; }
                    // Orders with any item collection missing are skipped, because the snapshot
                    // counts and maps all of them.
                    if (past != null && past.Items != null
                        && past.ItemsDeletedWithWriteoff != null
                        && past.ItemsDeletedWithoutWriteoff != null
                        && past.GroupPastOrders != null)
                    {
                        var observed = new OwnedItemReturn.Snapshot
                        {
                            Order = past.OrderId,
                            Section = past.RestaurantSection?.Id ?? Guid.Empty,
                            OriginalOrder = past.SourceOrderInfo?.OrderId
                                ?? Guid.Empty,
                            OrderType = past.OrderType?.Id,
                            Storned = past.Storned, Deleted = past.Deleted,
                            OtherRows = past.Items.Count
                                + past.ItemsDeletedWithWriteoff.Count
                                + past.GroupPastOrders.Sum(
                                    g => g.Items.Count),
                            Rows = past.ItemsDeletedWithoutWriteoff.Select(
                                x => new OwnedItemReturn.NativeRow
                                {
                                    Marker = record.OriginalBound
                                        ? record.Rows.Where(
                                            r => x.Id == Guid.Parse(r.Line)
                                                || x.SourceEventId
                                                    == Guid.Parse(r.Line))
                                            .Select(r => r.Marker)
                                            .SingleOrDefault()
                                        : x.SourceEventId ?? Guid.Empty,
                                    Product = x.Product?.Id ?? Guid.Empty,
                                    Size = x.ProductSize?.Id,
                                    IsMain = x.IsMainDish,
                                    Quantity = x.Amount,
                                    Cash = x.SumWithDiscounts
                                }).ToArray()
                        };
                        if (OwnedItemReturn.Match(record, item, observed)
                            != null)
                        {
                            native.Add((item, observed));
                        }
                    }
                }
                // Two matching witnesses cannot be told apart, so recovery throws. With none, the
                // record stays invoking and is retried later.
                Need(native.Count <= 1, "item_return_native_ambiguous");
                if (native.Count == 0)
                {
                    return;
                }
                record = ItemReturns.Prove(
                    record.Id, native[0].Item1, native[0].Item2);
            }
            // Only proven records continue. An external record with a conflict or an observation
            // failure stops here and stays proven.
            if (record.Stage != "proven"
                || (OwnedItemReturn.IsExternal(record)
                    && (record.ExternalConflict
                        || externalObservationFailures.Contains(record.Id))))
            {
                return;
            }
            // The credit acknowledgement is stored before completion, so a rerun after a failed
            // complete skips the credit post.
            if (record.Credit != null && record.CreditAck == null)
            {
                record = ItemReturns.CreditAcknowledged(
                    record.Id, ItemReturnPost(
                        record, "credit", record.Credit));
            }
            ItemReturns.Completed(record.Id,
                ItemReturnPost(record, "complete", record.Complete));
        }

        /// <summary>
        /// Returns null when the task is not a refund or has no device id, or when PreviewOperation
        /// decides, and returns Correction for refunds printed during a running return.
        /// </summary>
        public CorrectionDocumentType? ReturnOperation(
            ChequeTask task, Guid? device)
        {
            lock (sync)
            {
                if (task == null || !task.IsRefund || !device.HasValue
                    || device == Guid.Empty)
                {
                    return null;
                }
                if (invokingItems != null)
                {
                    var current = ItemReturns.Read(invokingItems.Value);
                    // A refund cheque for another order while an original-bound item return is
                    // invoking is printed as a correction. A cheque for the return's own order, or
                    // one with an empty order id, goes on to the checks below.
                    if (current.Stage == "invoking" && current.OriginalBound
                        && task.OrderId != Guid.Empty
                        && task.OrderId != current.Order)
                    {
                        return CorrectionDocumentType.Correction;
                    }
                }
                if (invokingReturn != null)
                {
                    return CorrectionDocumentType.Correction;
                }
                return PreviewOperation(task, device);
            }
        }
    }
}
