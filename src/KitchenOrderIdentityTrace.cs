/*
 * Reads one kitchen order through a caller-supplied lookup and copies its identity fields into a
 * serializable View without changing the order. Lookup failures and snapshot failures are recorded
 * as exception type names in separate fields. The caller always gets a View back, with the item
 * list capped at RowLimit rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api.Data.Kitchen;

namespace ZenraLor.Loyalty {
    // Non-mutating kitchen order identity diagnostic.
    internal static class KitchenOrderIdentityTrace {
        internal const int RowLimit = 100;

        internal static View Read(Guid requested,
            Func<IKitchenOrder> lookup) {
            var view = new View { RequestedOrderId = requested,
                Utc = DateTime.UtcNow.ToString("O") };
            IKitchenOrder order;
            try {
                // The lookup is called once; if it throws, the read ends with only the request
                // fields, the outcome and the error type set.
                order = lookup(); view.LookupOutcome = order == null ? "missing" : "resolved";
            } catch (Exception ex) { view.LookupOutcome = "error";
                view.LookupErrorType = ex.GetType().Name; return view; }
            if (order == null) return view;
            // A failure while copying keeps the fields filled so far and records only the
            // exception type.
            try {
                view.Id = order.Id; view.BaseOrderId = order.BaseOrderId;
                // True only when the order's base id equals the requested id.
                view.MatchesRequestedId = order.BaseOrderId == requested;
                view.IsExternal = order.IsExternal; view.Count = order.Items?.Count;
                // When Items is null, Count and Items stay null and Truncated stays false.
                if (order.Items == null) return view;
                // For example, 150 items give Count 150, Truncated true and 100 rows.
                view.Truncated = order.Items.Count > RowLimit;
                view.Items = new List<Row>();
                foreach (var item in order.Items.Take(RowLimit))
                    view.Items.Add(new Row { Id = item.Id, BaseOrderItemId = item.BaseOrderItemId });
            } catch (Exception ex) { view.SnapshotErrorType = ex.GetType().Name; }
            return view;
        }

        [DataContract]
        internal sealed class View {
            [DataMember] public Guid RequestedOrderId;
            [DataMember] public string Utc;
            [DataMember] public string LookupOutcome;
            [DataMember] public string LookupErrorType;
            [DataMember] public string SnapshotErrorType;
            [DataMember] public Guid? Id;
            [DataMember] public Guid? BaseOrderId;
            [DataMember] public bool? MatchesRequestedId;
            [DataMember] public bool? IsExternal;
            [DataMember] public int? Count;
            [DataMember] public bool Truncated;
            [DataMember] public List<Row> Items;
        }

        [DataContract]
        internal sealed class Row {
            [DataMember] public Guid Id;
            [DataMember] public Guid BaseOrderItemId;
        }
    }
}
