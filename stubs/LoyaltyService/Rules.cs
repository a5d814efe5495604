// Stand-in of the loyalty back-end service: online wallet-rules-1 checkout (quote, redeem, cancel,
// settle, refund, order state, execution binding and claim). Quotes come from the plug-in's own
// engine, OfflineRules, run on the card's rule set, the catalogue and the terminal's venue.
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
        private readonly Dictionary<string, RuleOrder> rules = new Dictionary<string, RuleOrder>(StringComparer.Ordinal);

        private RuleOrder Order(string id)
        {
            RuleOrder o; Need(rules.TryGetValue(OrderKey(id), out o), 404, "order_not_found");
            return o;
        }

        private Wallet RulesCard(string text)
        {
            var card = FindCard(text);
            Need(card.Revision != null, 409, "rules_publication_required");
            return card;
        }

        /// <summary>The card's programme as the engine reads it; reserve is what the card may spend.</summary>
        private OfflineLease Programme(Wallet card, Terminal t, decimal reserve)
        {
            return new OfflineLease { Id = NewId(), Scope = NewId(), Pass = NewId(), Terminal = t.Id, Reserve = Money(reserve), Revision = card.Revision.Value,
                Rules = ruleSets[card.Revision.Value], Level = card.Level, Venue = t.Venue, Offset = t.Offset, Products = products };
        }

        /// <summary>
        /// expected_previous_quote_id must name the order's latest quote (null for the first); a
        /// quote still open is superseded, a redeemed or settled one must be cancelled first.
        /// </summary>
        private object MakeQuote(Terminal t, string id, string body)
        {
            var r = Json.Read<RuleQuoteRequest>(body);
            Need(r.Basket != null && r.Basket.OrderId == id && r.Card != null && r.Card.Length <= 100, 422, "invalid_request");
            var card = RulesCard(r.Card);
            RuleOrder o; rules.TryGetValue(id, out o);
            // Another card may take the order over only while none of its quotes holds or spent bonuses.
            Need(o == null || o.Card == card || o.Quotes.All(x => x.Status == "quoted" || x.Status == "cancelled"), 409, "order_card_mismatch");
            var latest = o?.Quotes.LastOrDefault();
            Need(r.PreviousQuoteId == latest?.Id, 409, "quote_previous_mismatch");
            Need(latest == null || latest.Status == "quoted" || latest.Status == "cancelled", 409, "order_state_conflict");
            var bonus = Amount(r.Basket.PlannedBonus);
            Need(bonus <= card.Balance, 409, "insufficient_balance");
            var calculation = OfflineRules.Quote(Programme(card, t, card.Balance), r.Basket, DateTimeOffset.UtcNow, null,
                latest == null ? 1 : latest.Record.Generation + 1, latest?.Id, card.Balance);
            if (o == null) rules[id] = o = new RuleOrder { Id = id };
            o.Card = card;
            if (latest != null && latest.Status == "quoted") latest.Status = "cancelled";
            var quote = new Quote { Id = calculation.Quote.Quote.Id, Record = calculation.Quote.Quote, Calculation = calculation, Bonus = bonus,
                Status = "quoted", Reply = Json.Write(calculation.Quote) };
            o.Quotes.Add(quote);
            return quote.Reply;
        }

        /// <summary>Holds the planned bonus off the card under the order's latest quote.</summary>
        private object Redeem(RuleOrder o, string body)
        {
            var r = Json.Read<RuleRedeemRequest>(body); var q = o.Quotes.Last();
            Need(q.Id == r.QuoteId, 409, "quote_not_current");
            Need(q.Status == "quoted", 409, "quote_not_open");
            Need(FindCard(r.Card) == o.Card, 409, "order_card_mismatch");
            Need(!string.IsNullOrEmpty(r.TransactionId), 422, "invalid_request");
            Need(q.Bonus <= o.Card.Balance, 409, "insufficient_balance");
            o.Card.Balance -= q.Bonus; q.Status = "redeemed";
            q.Redemption = new RuleTransactionRecord { Id = NewId(), OrderId = o.Id, QuoteId = q.Id, TransactionId = r.TransactionId };
            return new RuleMutationReply { State = "redeemed", Balance = Money(o.Card.Balance), Redeemed = Money(q.Bonus), Redemption = q.Redemption };
        }

        /// <summary>Cancels a quoted or redeemed quote; a redeemed one gives its bonus back.</summary>
        private object Cancel(RuleOrder o, string body)
        {
            var r = Json.Read<RuleCancelRequest>(body); var q = QuoteOf(o, r.QuoteId);
            Need(q.Status != "settled", 409, "quote_settled");
            if (q.Status == "redeemed") o.Card.Balance += q.Bonus;
            q.Status = "cancelled";
            if (q.Cancellation == null) q.Cancellation = new RuleTransactionRecord { Id = NewId(), OrderId = o.Id, QuoteId = q.Id };
            return new RuleMutationReply { State = "cancelled", Balance = Money(o.Card.Balance), Cancellation = q.Cancellation };
        }

        /// <summary>The payment must be the one the quote planned; the quote's earning goes onto the card.</summary>
        private object Settle(RuleOrder o, string body)
        {
            var r = Json.Read<RuleSettleRequest>(body); var q = QuoteOf(o, r.QuoteId);
            Need(q.Status == "redeemed", 409, "quote_not_redeemed");
            Need(r.TransactionId == q.Redemption.TransactionId, 409, "payment_transaction_mismatch");
            Need(r.Payment != null && Json.Write(r.Payment) == Json.Write(q.Calculation.Payment), 422, "settlement_payment_mismatch");
            o.Card.Balance += Amount(q.Calculation.Earned); q.Status = "settled";
            o.Settlement = new RuleTransactionRecord { Id = NewId(), OrderId = o.Id, QuoteId = q.Id, TransactionId = r.TransactionId };
            return new RuleMutationReply { State = "settled", Balance = Money(o.Card.Balance), Settlement = o.Settlement };
        }

        /// <summary>
        /// A cumulative refund of the settled sale: the step since the last refund gives its bonus
        /// back and takes back earning by the rule set's refunds mode (OfflineWallet.RefundDelta).
        /// A source_refund_id seen before gives its first reply again.
        /// </summary>
        private object RuleRefund(RuleOrder o, string body)
        {
            var r = Json.Read<RuleRefundRequest>(body);
            Need(o.Settlement != null, 409, "order_not_settled");
            Need(!string.IsNullOrEmpty(r.SourceRefundId) && r.Cumulative != null, 422, "invalid_request");
            var same = o.Refunds.FirstOrDefault(x => x.Source == r.SourceRefundId);
            if (same != null)
            {
                Need(Json.Write(same.Cumulative) == Json.Write(r.Cumulative), 409, "source_refund_conflict");
                return same.Reply;
            }
            Need(!o.Returns.Any(x => !x.Compensated && x.Completion == null), 409, "return_pending");
            var delta = OfflineWallet.RefundDelta(o.Settled.Calculation, r.Cumulative, o.Refunds.LastOrDefault()?.Cumulative);
            Move(o.Card, Amount(delta.Bonus), Amount(delta.Earned));
            var refund = new Refund { Id = NewId(), Source = r.SourceRefundId, Cumulative = r.Cumulative };
            refund.Reply = Json.Write(new RuleMutationReply { State = "refunded", Balance = Money(o.Card.Balance), OrderId = o.Id, SourceRefundId = r.SourceRefundId });
            o.Refunds.Add(refund);
            return refund.Reply;
        }

        private static Quote QuoteOf(RuleOrder o, string id)
        {
            var q = o.Quotes.SingleOrDefault(x => x.Id == id);
            Need(q != null, 404, "quote_not_found");
            return q;
        }

        private object OrderState(RuleOrder o)
        {
            var q = o.Quotes.Last();
            return new RuleOrderState { OrderId = o.Id, State = o.Refunds.Count > 0 ? "refunded" : q.Status, Quote = q.Record, Redemption = q.Redemption,
                Settlement = o.Settlement, Refunds = o.Refunds.Select(x => new RuleRefundRecord { Id = x.Id, Body = new RuleRefundBody { Cumulative = x.Cumulative } }).ToArray() };
        }

        /// <summary>The frozen fingerprint is the SHA-256 of the quote reply as it was sent.</summary>
        private object Binding(Terminal t, RuleOrder o, string quote, string generation)
        {
            Guid id; int n = 0; var q = o.Quotes.Last();
            Need(Guid.TryParse(quote, out id) && int.TryParse(generation, NumberStyles.None, CultureInfo.InvariantCulture, out n), 422, "invalid_request");
            Need(Guid.Parse(q.Id) == id && q.Record.Generation == n, 409, "quote_not_current");
            return new Grant { OrderId = o.Id, TerminalId = t.Id, QuoteId = q.Id, Generation = n, Fingerprint = Sha(q.Reply) };
        }

        /// <summary>
        /// Grants the native payment of a redeemed quote once, to one terminal; the same claim
        /// again gives the same claim id.
        /// </summary>
        private object Claim(Terminal t, RuleOrder o, string body)
        {
            var b = Json.Read<ClaimRequest>(body); var q = o.Quotes.Last(); Guid id;
            Need(Guid.TryParse(b.QuoteId, out id) && Guid.Parse(q.Id) == id && b.Generation == q.Record.Generation && b.Fingerprint == Sha(q.Reply), 409, "execution_binding_mismatch");
            Need(q.Status == "redeemed", 409, "execution_not_payable");
            Need(q.ClaimedBy == null || q.ClaimedBy == t, 409, "execution_claimed");
            if (q.ClaimId == null) { q.ClaimId = NewId(); q.ClaimedBy = t; }
            return new Grant { Authorized = true, ClaimId = q.ClaimId, OrderId = o.Id, TerminalId = t.Id, QuoteId = q.Id, Generation = b.Generation, Fingerprint = b.Fingerprint };
        }
    }

    [DataContract] sealed class ClaimRequest
    {
        [DataMember(Name = "quote_id", IsRequired = true)] public string QuoteId;
        [DataMember(Name = "generation", IsRequired = true)] public int Generation;
        [DataMember(Name = "frozen_fingerprint", IsRequired = true)] public string Fingerprint;
    }

    /// <summary>The execution binding (without dispatch_authorized and claim_id) and the claim grant.</summary>
    [DataContract] sealed class Grant
    {
        [DataMember(Name = "dispatch_authorized", EmitDefaultValue = false)] public bool Authorized;
        [DataMember(Name = "claim_id", EmitDefaultValue = false)] public string ClaimId;
        [DataMember(Name = "order_id")] public string OrderId;
        [DataMember(Name = "terminal_id")] public string TerminalId;
        [DataMember(Name = "quote_id")] public string QuoteId;
        [DataMember(Name = "generation")] public int Generation;
        [DataMember(Name = "frozen_fingerprint")] public string Fingerprint;
    }
}
