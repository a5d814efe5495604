/*
 * Logs one JSON line per call describing a return the host reports: the selected rows it passed in
 * and the past order that the order id resolves to. Capture stamps each entry with a per-load run
 * id, a sequence number and a UTC time, then builds the selection and past-order views
 * independently. Each view records its own outcome and the exception type name, so a failure while
 * reading one view leaves the other intact. Both views copy at most Limit rows and flag when more
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace ZenraLor.Loyalty
{
    /// <summary>
    /// Read-only trace that logs the return selection the host passes to the removal callback
    /// and the past order its id resolves to. Lists are bounded; nothing is inferred or
    /// substituted and there is no fallback behavior.
    /// </summary>
    internal static class ReturnSelectionTrace
    {
        /// <summary>
        /// Created once when the class is initialised, so every entry logged during one load of the
        /// class shares this value, and entries from different loads can be told apart.
        /// </summary>
        private static readonly string Run = Guid.NewGuid().ToString("N");
        internal const int Limit = 100;
        /// <summary>
        /// Only changed through Interlocked.Increment, so concurrent captures get distinct numbers;
        /// the first entry logged gets 1.
        /// </summary>
        private static long sequence;

        [DataContract]
        internal sealed class Trace
        {
            [DataMember] public string Run;
            [DataMember] public long Sequence;
            [DataMember] public string Utc;
            [DataMember] public Guid OrderId;
            [DataMember] public Guid RemovalTypeId;
            [DataMember] public SelectionView Selection;
            [DataMember] public PastView PastOrder;
        }

        [DataContract]
        internal sealed class SelectionView
        {
            [DataMember] public string TypeName;
            [DataMember] public string Observation;
            [DataMember] public int? Count;
            [DataMember] public bool Truncated;
            [DataMember] public string ErrorType;
            [DataMember] public List<SelectedRow> Items;
        }

        [DataContract]
        internal sealed class SelectedRow
        {
            [DataMember] public Guid Id;
            [DataMember] public decimal Quantity;
        }

        [DataContract]
        internal sealed class PastView
        {
            [DataMember] public string LookupOutcome;
            [DataMember] public string LookupErrorType;
            [DataMember] public string SnapshotErrorType;
            [DataMember] public Guid? OrderId;
            [DataMember] public bool? MatchesRequestedId;
            [DataMember] public int? Count;
            [DataMember] public bool Truncated;
            [DataMember] public List<PastRow> Items;
        }

        [DataContract]
        internal sealed class PastRow
        {
            [DataMember] public Guid? Id;
            [DataMember] public Guid? SourceEventId;
            [DataMember] public Guid? ProductId;
            [DataMember] public decimal Quantity;
            [DataMember] public decimal SumWithoutDiscounts;
            [DataMember] public decimal SumWithDiscounts;
        }

        internal static void Capture(
            Guid orderId,
            IEnumerable<(Guid id, decimal quantity)> items,
            Guid removalTypeId)
        {
            ReturnBoundServiceTrace.IgnoreFailure(() =>
            {
                Trace trace = new Trace
                {
                    Run = Run,
                    Sequence = System.Threading.Interlocked.Increment(ref sequence),
                    Utc = DateTime.UtcNow.ToString("O"),
                    OrderId = orderId,
                    RemovalTypeId = removalTypeId,
                    Selection = ReadSelection(items),
                    PastOrder = ReadPast(orderId, () => PluginContext.Operations.GetPastOrder(orderId)),
                };
                PluginContext.Log.Info("wallet-return-raw-selection " + Json.Write(trace));
            });
        }

        /// <summary>
        /// Counts without enumerating when a count is known cheaply; only a
        /// bounded prefix of at most <see cref="Limit"/> rows is ever read.
        /// </summary>
        internal static SelectionView ReadSelection(IEnumerable<(Guid id, decimal quantity)> items)
        {
            // Stays "unavailable" both when items is null and when reading throws after the count
            // is taken, so ErrorType tells those two cases apart.
            var view = new SelectionView { Observation = "unavailable" };
            if (items == null)
            {
                return view;
            }
            view.TypeName = items.GetType().FullName;
            try
            {
                // A List satisfies both interfaces; either one gives a count without enumerating.
                if (items is IReadOnlyCollection<(Guid id, decimal quantity)> readonlyCollection)
                {
                    view.Count = readonlyCollection.Count;
                }
                else if (items is ICollection<(Guid id, decimal quantity)> collection)
                {
                    view.Count = collection.Count;
                }
                else
                {
                    // Any other sequence is left unread, because enumerating it could run deferred
                    // work or consume a single-pass source the host still needs.
                    view.Observation = "not_observed";
                    return view;
                }
                view.Items = new List<SelectedRow>();
                // If enumeration throws partway, the rows already copied stay in Items and
                // ErrorType is set.
                foreach (var entry in items.Take(Limit))
                {
                    view.Items.Add(new SelectedRow { Id = entry.id, Quantity = entry.quantity });
                }
                // With a count of 150, only 100 rows are copied and Truncated is true; with
                // exactly 100 it is false.
                view.Truncated = view.Count.GetValueOrDefault() > Limit;
                view.Observation = "observed";
            }
            catch (Exception error)
            {
                view.ErrorType = error.GetType().Name;
            }
            return view;
        }

        internal static PastView ReadPast(Guid requested, Func<PastOrder> lookup)
        {
            var view = new PastView();
            PastOrder past;
            try
            {
                past = lookup();
                // The three outcomes are "resolved", "missing" for a null result, and "error"
                // below.
                view.LookupOutcome = past == null ? "missing" : "resolved";
            }
            catch (Exception error)
            {
                view.LookupOutcome = "error";
                view.LookupErrorType = error.GetType().Name;
                return view;
            }
            if (past == null)
            {
                return view;
            }
            try
            {
                view.OrderId = past.OrderId;
                // Compares the id on the returned order with the one requested.
                view.MatchesRequestedId = past.OrderId == requested;
                // Count stays null when the order has no item list, which is distinct from an
                // empty list with count 0.
                view.Count = past.Items?.Count;
                if (past.Items == null)
                {
                    return view;
                }
                view.Truncated = past.Items.Count > Limit;
                view.Items = new List<PastRow>();
                foreach (PastOrderItem item in past.Items.Take(Limit))
                {
                    view.Items.Add(new PastRow
                    {
                        Id = item.Id,
                        SourceEventId = item.SourceEventId,
                        ProductId = item.Product?.Id,
                        Quantity = item.Amount,
                        SumWithoutDiscounts = item.SumWithoutDiscounts,
                        SumWithDiscounts = item.SumWithDiscounts,
                    });
                }
            }
            catch (Exception error)
            {
                // Fields filled before the exception are kept, so a partial snapshot remains
                // visible next to the error type.
                view.SnapshotErrorType = error.GetType().Name;
            }
            return view;
        }
    }
}
