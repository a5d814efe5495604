/*
 * Logs diagnostic snapshots of one order as seen through up to three routes: an order handed in
 * with a notification, the operation service passed to the callback, and the global
 * PluginContext.Operations service. Capture builds a Trace stamped with a per-process run id and
 * an increasing sequence number, asks Read for one OrderView per route, and writes the trace as
 * JSON to the plugin log. Read records lookup and snapshot errors as type names instead of
 * throwing, and Append caps each view at RowLimit rows. Any exception left over is swallowed by
 * IgnoreFailure, so tracing does not throw into the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;

namespace ZenraLor.Loyalty {
    /// <summary>
    /// Captures readings of one order through the notification order, the
    /// callback-scoped service and the process-global service, and writes them
    /// to the plugin log as one bounded snapshot.
    /// </summary>
    internal static class ReturnBoundServiceTrace {
        /// <summary>
        /// Generated once per process load, so log lines of one run can be grouped and told apart
        /// from those after a restart.
        /// </summary>
        private static readonly string Run = Guid.NewGuid().ToString("N");
        internal const int RowLimit = 100;
        /// <summary>
        /// Shared counter advanced atomically in Capture; the first trace of a run gets 1.
        /// </summary>
        private static long sequence;

        [DataContract] internal sealed class Trace {
            [DataMember] public string Run;
            [DataMember] public long Sequence;
            /// <summary>
            /// Round-trip "O" format text of the UTC capture time.
            /// </summary>
            [DataMember] public string Utc;
            [DataMember] public string Callback;
            [DataMember] public Guid RequestedOrderId;
            [DataMember] public Guid? TaskId;
            [DataMember] public Guid? DeviceId;
            [DataMember] public bool? Success;
            /// <summary>
            /// Tells a null callback service apart from a lookup that found no order.
            /// </summary>
            [DataMember] public bool CallbackServicePresent;
            [DataMember] public OrderView NotificationOrder;
            [DataMember] public OrderView CallbackService;
            [DataMember] public OrderView GlobalService;
        }

        /// <summary>
        /// LookupOutcome is "resolved", "missing" or "error"; unless it is resolved, every order
        /// field stays null.
        /// </summary>
        [DataContract] internal sealed class OrderView {
            [DataMember] public string Route;
            [DataMember] public string LookupOutcome;
            [DataMember] public string LookupErrorType;
            [DataMember] public string SnapshotErrorType;
            [DataMember] public Guid? Id;
            [DataMember] public bool? MatchesRequestedId;
            [DataMember] public string Status;
            [DataMember] public long? Revision;
            [DataMember] public Guid? StornedOrderId;
            [DataMember] public Guid? ParentOrderId;
            [DataMember] public Guid? GroupOrderId;
            [DataMember] public int? RootItemCount;
            [DataMember] public int? RemovedItemCount;
            /// <summary>
            /// Set once Append refuses a row; UnexpandedRootCount counts root items that are not
            /// product items.
            /// </summary>
            [DataMember] public bool RowsTruncated;
            [DataMember] public int UnexpandedRootCount;
            [DataMember] public List<Row> Rows;
        }

        [DataContract] internal sealed class Row {
            [DataMember] public Guid Id;
            [DataMember] public Guid? ParentItemId;
            [DataMember] public string Kind;
            [DataMember] public string Collection;
            [DataMember] public Guid? ProductId;
            [DataMember] public decimal? Amount;
            [DataMember] public decimal? ResultSum;
            [DataMember] public bool? Deleted;
            [DataMember] public string Status;
            [DataMember] public int? ModifierCount;
            [DataMember] public bool? AmountIndependentOfParentAmount;
        }

        /// <summary>
        /// The notification route is read only when an order was passed; the callback route is
        /// always read and reports "missing" when os is null, because the lookup then yields null.
        /// </summary>
        internal static void Capture(string callback, Guid orderId, IOperationService os,
            Guid? taskId = null, Guid? deviceId = null, bool? success = null,
            Resto.Front.Api.Data.Orders.IOrder notificationOrder = null) {
            IgnoreFailure(() => {
                // Interlocked.Increment keeps sequence numbers unique when callbacks run on
                // different threads.
                var trace = new Trace { Run = Run, Sequence = Interlocked.Increment(ref sequence),
                    Utc = DateTime.UtcNow.ToString("O"), Callback = callback, RequestedOrderId = orderId,
                    TaskId = taskId, DeviceId = deviceId, Success = success, CallbackServicePresent = os != null,
                    NotificationOrder = notificationOrder == null ? null : Read("notification.order", orderId,
                        () => notificationOrder),
                    CallbackService = Read("callback.os.GetOrderById", orderId, () => os?.GetOrderById(orderId)),
                    GlobalService = Read("PluginContext.Operations.GetOrderById", orderId,
                        () => PluginContext.Operations.GetOrderById(orderId)) };
                PluginContext.Log.Info("wallet-return-bound-service " + Json.Write(trace));
            });
        }

        /// <summary>
        /// Swallows every exception, including ones from serialization or from the log itself.
        /// </summary>
        internal static void IgnoreFailure(Action action) { try { action(); } catch { } }

        /// <summary>
        /// Works in two stages: a failed lookup returns at once with LookupErrorType set, while a
        /// failure during the field copy keeps what was filled before it and sets
        /// SnapshotErrorType.
        /// </summary>
        internal static OrderView Read(string route, Guid requested,
            Func<Resto.Front.Api.Data.Orders.IOrder> lookup) {
            var view = new OrderView { Route = route };
            Resto.Front.Api.Data.Orders.IOrder order;
            try {
                order = lookup();
                view.LookupOutcome = order == null ? "missing" : "resolved";
            } catch (Exception ex) {
                view.LookupOutcome = "error"; view.LookupErrorType = ex.GetType().Name; return view;
            }
            if (order == null) return view;
            try {
                view.Id = order.Id; view.MatchesRequestedId = order.Id == requested; view.Status = order.Status.ToString();
                view.Revision = order.Revision;
                view.StornedOrderId = order.StornedOrderId; view.ParentOrderId = order.ParentOrderId;
                view.GroupOrderId = order.GroupOrderId;
                view.RootItemCount = order.Items.Count; view.RemovedItemCount = order.RemovedItems.Count;
                // Rows is assigned before iteration so Append can count it and rows added so far
                // survive a later exception.
                var rows = new List<Row>(); view.Rows = rows;
                foreach (var unexpanded in order.Items) {
                    // Each root item is appended as unexpanded_root first and then upgraded in
                    // place to product; the object is already in the list, so the upgrade reaches
                    // the log.
                    var envelope = new Row { Id = unexpanded.Id, Kind = "unexpanded_root",
                        Collection = "Items", Deleted = unexpanded.Deleted, Status = unexpanded.Status.ToString() };
                    // Breaking here skips the remaining roots; the removed-items loop still runs,
                    // but its first Append also fails because the limit is already reached.
                    if (!Append(view, envelope)) break;
                    var product = unexpanded as Resto.Front.Api.Data.Orders.IOrderProductItem;
                    if (product == null) { view.UnexpandedRootCount++; continue; }
                    envelope.Kind = "product"; envelope.ProductId = product.Product?.Id;
                    envelope.Amount = product.Amount;
                    envelope.ResultSum = product.ResultSum;
                    envelope.ModifierCount = product.AssignedModifiers.Count;
                    // A break here only leaves the modifier loop; the outer loop's next Append
                    // hits the same limit and stops it too.
                    foreach (var modifier in product.AssignedModifiers) if (!Append(view, new Row {
                        Id = modifier.Id,
                        ParentItemId = unexpanded.Id,
                        Kind = "modifier",
                        Collection = "Items",
                        Deleted = modifier.Deleted,
                        ProductId = modifier.Product?.Id,
                        Amount = modifier.Amount,
                        ResultSum = modifier.ResultSum,
                        AmountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount
                    })) break;
                }
                // Example with RowLimit 100: 60 products with one modifier each fill 100 rows at
                // the 50th product, the 51st root is refused, RowsTruncated is set and no removed
                // items are logged.
                foreach (var removed in order.RemovedItems) if (!Append(view, new Row {
                    Id = removed.Id,
                    ParentItemId = removed.ParentId,
                    Kind = "removed_item",
                    Collection = "RemovedItems",
                    ProductId = removed.Product?.Id,
                    Amount = removed.Amount
                })) break;
            } catch (Exception ex) { view.SnapshotErrorType = ex.GetType().Name; }
            return view;
        }

        internal static bool Append(OrderView view, Row row) {
            // Rows grow only through Append here, so the count stops at exactly RowLimit and
            // equality is enough.
            if (view.Rows.Count == RowLimit) { view.RowsTruncated = true; return false; }
            view.Rows.Add(row); return true;
        }
    }
}
