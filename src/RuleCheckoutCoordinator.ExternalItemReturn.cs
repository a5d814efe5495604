/*
 * Records and checks bonus item returns that the POS carries out natively outside the plugin's own
 * flow ("external" returns), and builds the return context those returns depend on. A return is
 * found through ItemReturns, then confirmed by whichever arrives: the external-return callback
 * (ExternalItemReturnCallback), a storned past-order event (HandledExternalItemPast), or a later
 * reread of the past order (RecoverExternalItemReturn). Every failed observation adds the record
 * id to externalObservationFailures, and recovery then skips that record. The callback runs under
 * the sync lock and reads invokingExternalItems, the id of the return currently in progress.
 * ItemReturnContext and CaptureReturnSource decide whether a closed order qualifies for an item
 * return at all.
 */
using System;
using System.Collections.Generic;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// Guard helper: a false condition becomes a CheckoutAdapterException that carries the
        /// short reason code, which Gate later logs.
        /// </summary>
        private static void Need(bool ok, string reason)
        {
            if (!ok) throw new CheckoutAdapterException(reason);
        }

        /// <summary>
        /// Runs a checkout step and turns any exception into an error popup and an
        /// OperationCanceledException, so the POS operation is cancelled and the original exception
        /// is not rethrown.
        /// </summary>
        private static void Gate(Resto.Front.Api.UI.IViewManager vm, Action action, Action aborted = null)
        {
            try { action(); }
            catch (Exception error)
            {
                // The abort callback is best effort: its own exception is logged by type name
                // only, so it never hides the original error.
                try { if (aborted != null) aborted(); }
                catch (Exception other)
                {
                    Resto.Front.Api.PluginContext.Log.Warn("rules abort held: " + other.GetType().Name);
                }
                // Picks the log reason in this order: the adapter's own reason code, then the API
                // error code (or "connection_unknown" when that code is null), and otherwise just
                // the exception type name.
                var reason = error as CheckoutAdapterException == null
                    ? ((error as ZenraLor.Loyalty.Core.PosApiException == null)
                        ? error.GetType().Name
                        : ((ZenraLor.Loyalty.Core.PosApiException)error).Code ?? "connection_unknown")
                    : ((CheckoutAdapterException)error).Reason;
                Resto.Front.Api.PluginContext.Log.Warn("rules checkout: " + reason);
                // Shows the text from OfflineRefusal for the error message, or a fixed fallback
                // text when that returns null.
                vm.ShowErrorPopup(
                    ZenraLor.Loyalty.Core.Messages.OfflineRefusal(error.Message)
                        ?? "ZenraLor: расчёт не подтверждён. Вернитесь в заказ и повторите.", null);
                throw new OperationCanceledException("ZenraLor checkout blocked");
            }
        }

        /// <summary>
        /// Returns false when no external return is in progress, so the caller can tell that the
        /// plugin did not handle this callback.
        /// </summary>
        public bool ExternalItemReturnCallback(
            Guid? original, decimal amount, Guid type, Guid? pointOfSale)
        {
            lock (sync)
            {
                if (!invokingExternalItems.HasValue) return false;
                var id = invokingExternalItems.Value;
                try
                {
                    // The record must already be marked as external before the callback can be
                    // accepted.
                    Need(ZenraLor.Loyalty.Core.OwnedItemReturn.IsExternal(ItemReturns.Read(id)),
                        "item_return_external_required");
                    // A missing point of sale is stored as Guid.Empty. Any conflict between these
                    // callback values and what the store already holds rejects the callback.
                    Need(!ItemReturns.ObserveExternalCallback(
                        id, original, type,
                        pointOfSale ?? Guid.Empty, amount).ExternalConflict,
                        "item_return_external_callback_mismatch");
                }
                catch
                {
                    // Marking the id as failed stops RecoverExternalItemReturn from later proving
                    // this record from the past order.
                    externalObservationFailures.Add(id);
                    throw;
                }
                return true;
            }
        }

        /// <summary>
        /// Late proof for a return whose native part is confirmed and whose callback and snapshot
        /// were both recorded. It rebuilds the snapshot from the stored past order and proves it
        /// only when MatchExternal accepts it.
        /// </summary>
        private void RecoverExternalItemReturn(
            ZenraLor.Loyalty.Core.OwnedItemReturn.Record record)
        {
            if (!record.NativeReturnConfirmed || record.ExternalConflict
                || externalObservationFailures.Contains(record.Id)
                || record.Callback == null || record.Observed == null) return;
            Resto.Front.Api.Data.Orders.PastOrder full;
            // If the observed order no longer exists, the method quietly gives up and leaves the
            // record as it is.
            try { full = Resto.Front.Api.PluginContext.Operations.GetPastOrder(record.Observed.Order); }
            catch (Resto.Front.Api.Exceptions.EntityNotFoundException) { return; }
            if (full == null || full.Items == null || full.GroupPastOrders == null) return;
            var observed = new ZenraLor.Loyalty.Core.OwnedItemReturn.Snapshot
            {
                Order = full.OrderId,
                OriginalOrder = full.SourceOrderInfo == null
                    ? Guid.Empty : full.SourceOrderInfo.OrderId,
                Section = full.RestaurantSection == null ? Guid.Empty : full.RestaurantSection.Id,
                OrderType = full.OrderType == null ? (Guid?)null : full.OrderType.Id,
                Storned = full.Storned, Deleted = full.Deleted
            };
            // Any null item collection makes the row counts unreliable, so recovery stops instead
            // of counting a missing list as zero.
            if (full.ItemsDeletedWithWriteoff == null || full.ItemsDeletedWithoutWriteoff == null
                || System.Linq.Enumerable.Any(full.GroupPastOrders, delegate(
                    Resto.Front.Api.Data.Orders.PastOrder group) { return group.Items == null; })) return;
            // Counts every row that is not a deletion without write-off: live items, items deleted
            // with write-off, and the items of group orders. For example, 3 items, 1 deleted with
            // write-off and two groups of 2 rows each give 8.
            observed.OtherRows = full.Items.Count + full.ItemsDeletedWithWriteoff.Count
                + System.Linq.Enumerable.Sum(full.GroupPastOrders, delegate(
                    Resto.Front.Api.Data.Orders.PastOrder group) { return group.Items.Count; });
            // Only items deleted without write-off count as the returned rows. Each one takes the
            // marker of the record row whose Line equals the item id or its source event id. With
            // no matching row the marker is the default value, and two matching rows make
            // SingleOrDefault throw.
            observed.Rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                full.ItemsDeletedWithoutWriteoff,
                delegate(Resto.Front.Api.Data.Orders.PastOrderItem x)
            {
                return new ZenraLor.Loyalty.Core.OwnedItemReturn.NativeRow
                {
                    Marker = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(record.Rows,
                            delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Row r)
                            { return x.Id == Guid.Parse(r.Line) || x.SourceEventId == Guid.Parse(r.Line); }),
                        delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Row r) { return r.Marker; })),
                    Product = x.Product == null ? Guid.Empty : x.Product.Id,
                    Size = x.ProductSize == null ? (Guid?)null : x.ProductSize.Id,
                    IsMain = x.IsMainDish, Quantity = x.Amount, Cash = x.SumWithDiscounts
                };
            }));
            if (ZenraLor.Loyalty.Core.OwnedItemReturn.MatchExternal(record, observed) != null)
                ItemReturns.ProveExternal(record.Id, observed);
        }

        /// <summary>
        /// On any observation failure, the return currently in progress is marked as failed before
        /// the exception reaches the caller.
        /// </summary>
        private bool HandledExternalItemPast(Resto.Front.Api.Data.Orders.StornedPastOrderInfo info)
        {
            try { return ObserveExternalItemPast(info); }
            catch
            {
                if (invokingExternalItems.HasValue) externalObservationFailures.Add(invokingExternalItems.Value);
                throw;
            }
        }

        /// <summary>
        /// Returns false when the storno event does not concern a tracked external return, and true
        /// once the event is stored or confirmed. On mismatch it throws, and in most cases it also
        /// rejects the pending record.
        /// </summary>
        private bool ObserveExternalItemPast(Resto.Front.Api.Data.Orders.StornedPastOrderInfo info)
        {
            Guid? original = info == null || info.PastOrderInfo == null ? (Guid?)null : info.PastOrderInfo.OrderId;
            Guid? clone = info == null || info.StornoOrderInfo == null ? (Guid?)null : info.StornoOrderInfo.OrderId;
            var records = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                ItemReturns.All(), ZenraLor.Loyalty.Core.OwnedItemReturn.IsExternal));
            // Looks for an external record that already observed this storno order. Records
            // without a snapshot cannot match here, because clone is known to be non-null. Two
            // records on the same clone make SingleOrDefault throw.
            var candidate = clone != null && clone.Value != Guid.Empty
                ? System.Linq.Enumerable.SingleOrDefault(records, delegate(
                    ZenraLor.Loyalty.Core.OwnedItemReturn.Record r)
                { var snapshot = r.Observed; return snapshot == null ? clone == null : snapshot.Order == clone; }) : null;
            // The storno order already belongs to a return of a different original order. A record
            // that is not yet completed is rejected; a completed one is left untouched, but the
            // event still fails.
            if (candidate != null && candidate.Order != original)
            {
                if (candidate.Stage != "completed")
                {
                    externalObservationFailures.Add(candidate.Id);
                    ItemReturns.RejectExternalObservation(candidate.Id);
                }
                throw new InvalidOperationException("item_return_external_event_conflict");
            }
            if (original == null) return false;
            var predecessors = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                records, delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Record x)
                { return x.Order == original.Value; }));
            if (predecessors.Length == 0) return false;
            // A completed predecessor whose snapshot is for this same clone means the event is a
            // replay. Otherwise exactly one "invoking" predecessor must be waiting for it.
            var completed = System.Linq.Enumerable.SingleOrDefault(predecessors,
                delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Record x)
                { var snapshot = x.Observed; return x.Stage == "completed" && (snapshot == null ? clone == null : snapshot.Order == clone); });
            var record = completed != null ? completed : System.Linq.Enumerable.SingleOrDefault(
                predecessors, delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Record x)
                { return x.Stage == "invoking"; });
            Need(record != null, "item_return_external_unexpected_clone");
            ZenraLor.Loyalty.Core.OwnedItemReturn.Snapshot observed;
            try
            {
                // The event must mirror the record exactly: a new non-empty storno order, one item
                // per record row, and a single non-prepay, non-donation payment of our bonus type.
                // The payment sum must equal the sum of the row bonuses (rows with bonuses 30 and
                // 20 need a payment of 50), and the section and order type must also match.
                Need(clone != null && clone.Value != Guid.Empty && clone.Value != original
                    && info.Items != null && info.Payment != null && !info.Payment.IsPrepay
                    && info.Items.Count == record.Rows.Length && !info.Payment.IsDonation
                    && Bonuses.IsOurs(info.Payment.PaymentType)
                    && info.Payment.PaymentType.Id == record.PaymentType
                    && info.Payment.Sum == System.Linq.Enumerable.Sum(
                        record.Rows, delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Row x)
                    { return x.Bonus; })
                    && (info.RestaurantSection != null
                        && info.RestaurantSection.Id == record.Section)
                    && (info.OrderType == null ? record.OrderType == null
                        : record.OrderType != null && info.OrderType.Id == record.OrderType.Value),
                    "item_return_external_event_mismatch");
                var rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(info.Items, delegate(
                    Resto.Front.Api.Data.Orders.PastOrderItem item)
                {
                    var matches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                        record.Rows, delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Row row)
                    {
                        // A row matches on product, size, main-dish versus modifier kind,
                        // quantity, bonus equal to the discounted sum, and line id. Exactly one
                        // match is required. Guid.Parse throws if a stored Line is not a GUID.
                        return item.Product != null && row.Product == item.Product.Id && row.Size
                            == (item.ProductSize == null ? (Guid?)null : item.ProductSize.Id)
                            && item.IsMainDish == (row.Kind != "modifier")
                            && row.Quantity == item.Amount && row.Bonus == item.SumWithDiscounts
                            && (item.Id == Guid.Parse(row.Line)
                                || item.SourceEventId == Guid.Parse(row.Line));
                    })); Need(matches.Length == 1, "item_return_external_event_rows_ambiguous");
                    return new ZenraLor.Loyalty.Core.OwnedItemReturn.NativeRow
                    {
                        Marker = matches[0].Marker, Product = item.Product.Id,
                        Size = item.ProductSize == null ? (Guid?)null : item.ProductSize.Id,
                        IsMain = item.IsMainDish, Quantity = item.Amount, Cash = item.SumWithDiscounts
                    };
                }));
                // The snapshot is marked as storned and as coming from the event, unlike the
                // snapshot that recovery builds.
                observed = new ZenraLor.Loyalty.Core.OwnedItemReturn.Snapshot
                {
                    OriginalOrder = original.Value, Order = clone.Value,
                    Section = info.RestaurantSection.Id,
                    OrderType = info.OrderType == null ? (Guid?)null : info.OrderType.Id,
                    Storned = true, FromEvent = true, Rows = rows
                };
                if (completed != null)
                {
                    // For a replay, the stored and the new snapshot are compared by their JSON
                    // text. Equal text accepts the event again without writing anything.
                    Need(ZenraLor.Loyalty.Core.Json.Write(completed.Observed)
                        == ZenraLor.Loyalty.Core.Json.Write(observed),
                        "item_return_external_event_conflict");
                    return true;
                }
            }
            catch
            {
                // Only a pending record is rejected. A completed record whose replay differs just
                // fails and keeps its stored state.
                if (completed == null) { externalObservationFailures.Add(record.Id);
                    ItemReturns.RejectExternalObservation(record.Id); }
                throw;
            }
            try
            {
                // Storing the native observation can still report a conflict with the callback
                // data recorded earlier.
                Need(!ItemReturns.ObserveExternalNative(record.Id, observed).ExternalConflict,
                    "item_return_external_event_conflict");
            }
            catch { externalObservationFailures.Add(record.Id); throw; }
            return true;
        }

        /// <summary>
        /// Created on first use over the "item-returns" folder under directory and kept in
        /// itemReturnStore afterwards.
        /// </summary>
        private ZenraLor.Loyalty.Core.OwnedItemReturn ItemReturns
        {
            get
            {
                return itemReturnStore ?? (itemReturnStore = new ZenraLor.Loyalty.Core.OwnedItemReturn(
                    System.IO.Path.Combine(directory, "item-returns")));
            }
        }

        /// <summary>
        /// Builds a new journal instance on every access, rooted in the machine-wide application
        /// data folder.
        /// </summary>
        private ZenraLor.Loyalty.Core.FiscalWitnessJournal ReturnWitnesses
        {
            get
            {
                return new ZenraLor.Loyalty.Core.FiscalWitnessJournal(
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "ZenraLor", "outbox", "fiscal-witness"));
            }
        }

        /// <summary>
        /// Rejected records do not count, so an order whose return was rejected can be returned
        /// again.
        /// </summary>
        private bool HasItemReturn(Guid order)
        {
            return System.Linq.Enumerable.Any(ItemReturns.All(), delegate(ZenraLor.Loyalty.Core.OwnedItemReturn.Record x)
            {
                return x.Order == order && x.Stage != "rejected";
            });
        }

        /// <summary>
        /// Card, Loyalty and LoyaltyCard tenders count as bank payments. Any other kind does not.
        /// </summary>
        private static bool IsBankTender(Resto.Front.Api.Data.Payments.PaymentTypeKind kind)
        {
            switch (kind)
            {
                case Resto.Front.Api.Data.Payments.PaymentTypeKind.Card:
                case Resto.Front.Api.Data.Payments.PaymentTypeKind.Loyalty: return true;
                default: return kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.LoyaltyCard;
            }
        }

        /// <summary>
        /// Captures the closed order's returnable rows and payments. Supported is false unless the
        /// rows agree one to one with the plan baseline and every payment is our bonus, cash or
        /// bank.
        /// </summary>
        private ItemReturnSource CaptureReturnSource(
            RuleCheckoutPlan plan, Resto.Front.Api.Data.Orders.IOrder order)
        {
            // Only non-deleted root items that are product items are kept. Other root item kinds
            // are dropped by OfType.
            var products = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<
                Resto.Front.Api.Data.Orders.IOrderProductItem>(System.Linq.Enumerable.Where(
                order.Items, delegate(Resto.Front.Api.Data.Orders.IOrderRootItem x) { return !x.Deleted; })));
            var rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(products,
                delegate(Resto.Front.Api.Data.Orders.IOrderProductItem p)
                {
                    var values = new List<ItemReturnSourceRow>();
                    values.Add(new ItemReturnSourceRow { Id = p.Id, Product = p.Product.Id, Name = p.Product.Name,
                        Size = p.Size == null ? (Guid?)null : p.Size.Id, Kind = "product", Root = p.Id,
                        Quantity = p.Amount, Price = p.Price });
                    // Deleted modifiers are skipped. A dependent modifier's quantity is scaled by
                    // its parent: amount 2 on a product of amount 3 gives 6.
                    values.AddRange(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                        p.AssignedModifiers, delegate(Resto.Front.Api.Data.Orders.IOrderModifierItem m) { return !m.Deleted; }),
                        delegate(Resto.Front.Api.Data.Orders.IOrderModifierItem m)
                        { return new ItemReturnSourceRow { Id = m.Id, Product = m.Product.Id, Name = m.Product.Name,
                            Kind = "modifier", Root = p.Id, Quantity = m.AmountIndependentOfParentAmount ? m.Amount : m.Amount * p.Amount, Price = m.Price }; }));
                    return values;
                }));
            // Each baseline line must match exactly one row by id, product, kind, root and
            // quantity, and the two counts must be equal. The size test only excludes Guid.Empty,
            // so modifier rows with a null size still pass.
            var lines = plan.Baseline.Lines; var supported = lines.Count == rows.Length && System.Linq.Enumerable.All(lines,
                delegate(RuleCheckoutAdapter.Line x) { return (x.Kind == "product" || x.Kind == "modifier")
                    && System.Linq.Enumerable.Count(rows, delegate(ItemReturnSourceRow p)
                    { return p.Id == x.LineId && p.Product == x.ProductId && p.Kind == x.Kind && p.Root == x.RootId
                        && p.Quantity == x.Quantity && p.Size != Guid.Empty; }) == 1; })
                && System.Linq.Enumerable.All(order.Payments, delegate(Resto.Front.Api.Data.Payments.IPaymentItem x)
                { return !x.IsPrepay && x.DonationType == null && (Bonuses.IsOurs(x.Type)
                    || x.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Cash
                    || IsBankTender(x.Type.Kind)); });
            // Payments are recorded even when unsupported. The discount flags are set only for our
            // bonus type and stay null for every other payment.
            return new ItemReturnSource { Supported = supported, Payments = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                order.Payments, delegate(Resto.Front.Api.Data.Payments.IPaymentItem p)
                { return new ItemReturnPayment { Id = p.Id, Type = p.Type.Id, PointOfSale = p.PointOfSale == null
                    ? Guid.Empty : p.PointOfSale.Id, Amount = p.Sum,
                    Kind = Bonuses.IsOurs(p.Type) ? "bonus"
                        : p.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Cash ? "cash"
                        : IsBankTender(p.Type.Kind) ? "bank" : "unsupported",
                    FiscalizeAsDiscount = !Bonuses.IsOurs(p.Type) ? (bool?)null
                        : p.Type.FiscalizeAsDiscount,
                    ProcessAsDiscount = !Bonuses.IsOurs(p.Type) ? (bool?)null
                        : p.Type.ProcessAsDiscount }; })), Rows = rows };
        }

        /// <summary>
        /// Returns the server state, not the locally saved state, as State. The local state only
        /// supplies the cached return source.
        /// </summary>
        private (RuleCheckoutPlan Plan, ZenraLor.Loyalty.Core.RuleOrderState State, ItemReturnSource Source)
            ItemReturnContext(Guid id)
        {
            // Item returns are allowed only on owned orders that have no pending subset, cash
            // partial or cash refund history, and no managed return other than a compensated one.
            Need(Owns(id) && !PendingSubset(id) && !HasCashPartial(id)
                && !System.Linq.Enumerable.Any(CashRefundHistory(id)), "item_return_history_required");
            Need(managedReturns.Read(id) == null || managedReturns.Read(id).Stage == "compensated",
                "managed_return_in_progress");
            var plan = ClosedSnapshot(id);
            var state = Load(id);
            // The source is captured once, after the closed order is verified against the plan,
            // and then saved. Later calls reuse that first capture even if the order changes.
            if (state.ReturnSource == null)
            {
                var order = Resto.Front.Api.PluginContext.Operations.GetOrderById(id);
                Adapter(Resto.Front.Api.PluginContext.Operations).VerifyClosedOrder(plan, order);
                state.ReturnSource = CaptureReturnSource(plan, order);
                Save(id, state);
            }
            Need(state.ReturnSource.Supported, "item_return_plain_cash_bonus_products_required");
            // A source whose row count differs from the settlement lines is treated as missing.
            Need(state.ReturnSource.Rows != null && state.ReturnSource.Rows.Length == plan.Settlement().Lines.Length, "item_return_source_missing");
            var server = ServerState(id, plan);
            // The server must confirm the settlement for this quote, and it must report a refund
            // list, even an empty one, before a return can proceed.
            ZenraLor.Loyalty.Core.CashPartialJournal.RequireSettlement(server, ZenraLor.Loyalty.Core.PosApi.OrderId(id), plan.QuoteId);
            Need(server.Refunds != null, "item_return_history_missing");
            return (plan, server, state.ReturnSource);
        }
    }
}
