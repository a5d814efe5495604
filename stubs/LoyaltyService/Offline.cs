// Stand-in of the loyalty back-end service: offline leases (prepare, events, close). A lease
// escrows part of a rules card's balance for one terminal; the sales and refunds made under it
// come back as events and are checked with the plug-in's own engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using ZenraLor.Loyalty.Core;
using static LoyaltyService.Wire;

namespace LoyaltyService
{
    sealed partial class Service
    {
        private readonly Dictionary<string, Lease> leases = new Dictionary<string, Lease>(StringComparer.Ordinal);

        /// <summary>
        /// A legacy card gets none (offline_disabled, 404); one open lease a card and terminal.
        /// The reserve is the seed's offline reserve, or the balance when that is less.
        /// </summary>
        private object PrepareLease(Terminal t, string body)
        {
            var r = Json.Read<LeaseRequest>(body);
            var card = FindCard(r.Card);
            Need(card.Revision != null, 404, "offline_disabled");
            Need(!leases.Values.Any(x => x.Card == card && x.Terminal == t && !x.Closed), 409, "offline_lease_open");
            var reserve = Math.Min(card.Balance, Amount(offline.Reserve));
            var now = DateTimeOffset.UtcNow;
            var wire = Programme(card, t, reserve);
            wire.PreparationKey = r.Key;
            wire.IssuedAt = now.ToString("O", CultureInfo.InvariantCulture);
            wire.ExpiresAt = now.AddMinutes(offline.Minutes > 0 ? offline.Minutes : 1440).ToString("O", CultureInfo.InvariantCulture);
            card.Balance -= reserve;
            leases[wire.Id] = new Lease { Wire = wire, Card = card, Terminal = t, Reserve = reserve };
            return wire;
        }

        /// <summary>
        /// A sale must be what the engine gives for its basket at its time under the lease; its
        /// bonus is spent from the reserve and its earning goes onto the card. A refund is a
        /// cumulative step, as online.
        /// </summary>
        private object LeaseEvent(Terminal t, string body)
        {
            var e = Json.Read<OfflineEvent>(body); var l = LeaseOf(t, e.Lease);
            Need(e.Sequence > l.Sequence, 409, "offline_sequence_invalid");
            if (e.Kind == "sale")
            {
                Need(e.Basket != null && e.Payment != null && e.Basket.OrderId == e.Order, 422, "offline_event_invalid");
                Need(!l.Sales.ContainsKey(e.Order), 409, "offline_sale_duplicate");
                var calculation = OfflineRules.Quote(l.Wire, e.Basket, DateTimeOffset.Parse(e.OccurredAt, CultureInfo.InvariantCulture));
                Need(Json.Write(calculation.Payment) == Json.Write(e.Payment), 422, "offline_event_mismatch");
                var bonus = Amount(calculation.Payment.BonusPaid);
                Need(l.Spent + bonus <= l.Reserve, 409, "offline_reserve_exhausted");
                l.Spent += bonus; l.Card.Balance += Amount(calculation.Earned);
                l.Sales[e.Order] = new OfflineSaleRecord { Calculation = calculation };
            }
            else
            {
                OfflineSaleRecord sale;
                Need(e.Kind == "refund" && e.Cumulative != null, 422, "offline_event_invalid");
                Need(l.Sales.TryGetValue(e.Order, out sale), 409, "offline_sale_unknown");
                var delta = OfflineWallet.RefundDelta(sale.Calculation, e.Cumulative, sale.Last);
                Move(l.Card, Amount(delta.Bonus), Amount(delta.Earned));
                sale.Last = e.Cumulative;
            }
            l.Sequence = e.Sequence;
            return new EventAck { State = e.Kind == "sale" ? "settled" : "refunded", Event = e.Id };
        }

        /// <summary>The close must agree with the events seen; what the reserve did not spend goes back to the card.</summary>
        private object CloseLease(Terminal t, string body)
        {
            var r = Json.Read<CloseRequest>(body); var l = LeaseOf(t, r.Lease);
            Need(r.Sequence == l.Sequence && Amount(r.Spent) == l.Spent, 409, "offline_close_mismatch");
            l.Card.Balance += l.Reserve - l.Spent; l.Closed = true;
            return new CloseAck { State = "closed", Lease = l.Wire.Id };
        }

        private Lease LeaseOf(Terminal t, string id)
        {
            Lease l = null; Need(id != null && leases.TryGetValue(id, out l) && l.Terminal == t, 404, "offline_lease_unknown");
            Need(!l.Closed, 409, "offline_lease_closed");
            return l;
        }
    }

    [DataContract] sealed class LeaseRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "card")] public string Card;
    }
    [DataContract] sealed class CloseRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "lease_id")] public string Lease;
        [DataMember(Name = "last_sequence")] public int Sequence;
        [DataMember(Name = "spent")] public string Spent;
    }
    [DataContract] sealed class EventAck
    {
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "event_id")] public string Event;
    }
    [DataContract] sealed class CloseAck
    {
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "lease_id")] public string Lease;
    }
}
