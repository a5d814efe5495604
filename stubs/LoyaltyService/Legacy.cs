// Stand-in of the loyalty back-end service: install, card identify, status, legacy bonus orders,
// self-check and setup observations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using ZenraLor.Loyalty.Core;
using static LoyaltyService.Wire;

namespace LoyaltyService
{
    sealed partial class Service
    {
        private readonly Dictionary<string, LegacyOrder> legacy = new Dictionary<string, LegacyOrder>(StringComparer.Ordinal);

        /// <summary>
        /// An install code names a seeded terminal; its first device nonce keeps it, so a repeated
        /// claim gets the same terminal and another device is refused. The config names the
        /// production origin, as the plug-in requires.
        /// </summary>
        private object Install(string body)
        {
            var claim = Json.Read<InstallClaim>(body);
            Need(claim != null && !string.IsNullOrWhiteSpace(claim.Code) && Regex.IsMatch(claim.Nonce ?? "", "^[0-9a-f]{64}$"), 422, "install_claim_invalid");
            string terminal, nonce;
            Need(codes.TryGetValue(claim.Code, out terminal), 404, "install_code_invalid");
            Need(!claimedBy.TryGetValue(claim.Code, out nonce) || nonce == claim.Nonce, 409, "install_code_used");
            claimedBy[claim.Code] = claim.Nonce;
            var t = Terminal(terminal);
            return new InstallReply { TerminalId = t.Id, Config = new InstallConfig { ApiUrl = "https://app.loyalty-service.example", Token = t.Token } };
        }

        /// <summary>
        /// Both rules_engine and current_revision are always written, null for a legacy card.
        /// With an order, redeem_available is what legacy bonuses may still pay on it.
        /// </summary>
        private object Identify(string text, string orderId, string orderSum)
        {
            var card = FindCard(text); string available = null;
            if (orderId != null)
            {
                var id = OrderKey(orderId); LegacyOrder o; RuleOrder r;
                legacy.TryGetValue(id, out o); rules.TryGetValue(id, out r);
                Need((o == null || o.Card == card) && (r == null || r.Card == card), 409, "order_card_mismatch");
                available = Money(Math.Max(0, Math.Min(card.Balance, Limit(o, Amount(orderSum)))));
            }
            return new Card { RulesEngine = card.Revision == null ? null : "wallet-rules-1", CurrentRevision = card.Revision, GuestName = card.Name,
                Balance = Money(card.Balance), RedeemAvailable = available, AccrualPercent = card.Percent, Level = card.Level };
        }

        /// <summary>What bonuses may still pay on an order of this sum: redeem_percent of it, less what they already pay.</summary>
        private decimal Limit(LegacyOrder o, decimal sum) { return Floor(sum * redeemPercent / 100) - (o == null ? 0 : o.Redeemed - o.RedeemReturned); }

        /// <summary>
        /// redeem takes bonuses off the card; accrue adds accrual_percent of the paid sum, once an
        /// order; refund gives back redeemed bonuses (redeem_return, capped by what is outstanding)
        /// and takes back accrual in proportion to paid_refund; full reverses all that is left.
        /// </summary>
        private object LegacyOperation(string id, string action, string body)
        {
            LegacyOrder o; legacy.TryGetValue(id, out o);
            if (action == "redeem")
            {
                var r = Json.Read<RedeemRequest>(body); var card = FindCard(r.Card); var amount = Amount(r.Amount);
                Need(o == null || o.Card == card, 409, "order_card_mismatch");
                Need(amount > 0, 422, "invalid_amount");
                Need(amount <= card.Balance, 409, "insufficient_balance");
                Need(amount <= Limit(o, Amount(r.OrderSum)), 409, "redeem_limit_exceeded");
                o = Bind(id, o, card); o.Redeemed += amount; card.Balance -= amount;
            }
            else if (action == "accrue")
            {
                var r = Json.Read<AccrueRequest>(body); var card = FindCard(r.Card); var paid = Amount(r.PaidSum);
                Need(o == null || o.Card == card, 409, "order_card_mismatch");
                Need(o == null || o.AccrueKey == null, 409, "order_already_accrued");
                o = Bind(id, o, card); o.AccrueKey = r.Key; o.Paid = paid;
                o.Accrued = Floor(paid * decimal.Parse(card.Percent, System.Globalization.CultureInfo.InvariantCulture) / 100); card.Balance += o.Accrued;
            }
            else if (action == "refund")
            {
                var r = Json.Read<RefundRequest>(body);
                Need(o != null, 404, "order_not_found");
                var back = Math.Min(r.Full ? decimal.MaxValue : r.RedeemReturn == null ? 0 : Amount(r.RedeemReturn), o.Redeemed - o.RedeemReturned);
                var paid = Math.Min(r.Full ? decimal.MaxValue : r.PaidRefund == null ? 0 : Amount(r.PaidRefund), o.Paid - o.PaidRefunded);
                var reversed = r.Full ? o.Accrued : o.Paid == 0 ? 0 : Floor(o.Accrued * (o.PaidRefunded + paid) / o.Paid);
                Move(o.Card, back, reversed - o.AccrualReversed);
                o.RedeemReturned += back; o.PaidRefunded += paid; o.AccrualReversed = reversed;
            }
            else throw new Refusal(404, "not_found");
            return new Operation { Balance = Money(o.Card.Balance), Redeemed = Money(o.Redeemed), Accrued = Money(o.Accrued),
                AccrualReversed = Money(o.AccrualReversed), RedeemReturned = Money(o.RedeemReturned) };
        }

        private LegacyOrder Bind(string id, LegacyOrder o, Wallet card)
        {
            if (o == null) legacy[id] = o = new LegacyOrder { Card = card };
            return o;
        }

        private object Status(Terminal t, string body) { t.Status = Json.Read<StatusRequest>(body); return Published(); }

        private object RulesStatus(Terminal t, string body) { t.RulesStatus = Json.Read<RuleStatusRequest>(body); return Published(); }

        /// <summary>The published engine and its latest rule set revision; both null with no rule set.</summary>
        private PosProtocol Published()
        {
            return ruleSets.Count == 0 ? new PosProtocol() : new PosProtocol { RulesEngine = "wallet-rules-1", CurrentRevision = ruleSets.Keys.Max() };
        }

        /// <summary>Hands out the terminal's next queued command, or {"command":null}.</summary>
        private object Poll(Terminal t)
        {
            var command = t.Commands.Count == 0 ? null : t.Commands.Dequeue();
            // A run handed out again keeps the report it already has.
            if (command != null && !t.Reports.ContainsKey(command.RunId)) t.Reports[command.RunId] = null;
            return new CashSelfCheckPoll { Command = command };
        }

        /// <summary>A run that was never handed to this terminal is unknown (404); a reported run is closed (409).</summary>
        private object Report(Terminal t, string run, string body)
        {
            Guid id; CashSelfCheckReport report = null;
            Need(Guid.TryParse(run, out id) && t.Reports.TryGetValue(id.ToString(), out report), 404, "self_check_run_unknown");
            Need(report == null, 409, "self_check_run_closed");
            t.Reports[id.ToString()] = Json.Read<CashSelfCheckReport>(body);
            return new Receipt { Id = id.ToString(), State = "received" };
        }

        internal string Received()
        {
            lock (sync)
                return Json.Write(terminals.Select(t => new Received { Status = t.Status, RulesStatus = t.RulesStatus,
                    Reports = new Dictionary<string, CashSelfCheckReport>(t.Reports), Observations = t.Observations.Values.ToArray(),
                    Requests = replies.Keys.Where(k => k.StartsWith(t.Id + " ", StringComparison.Ordinal)).Select(k => k.Substring(t.Id.Length + 1)).ToArray() }).ToArray());
        }

        private object Observation(Terminal t, string id, string body)
        {
            Guid g; Need(Guid.TryParse(id, out g), 404, "not_found");
            t.Observations[g.ToString()] = Json.Read<RuleSetupObservation>(body);
            return new Receipt { Id = g.ToString(), State = "recorded" };
        }
    }

    [DataContract] sealed class InstallClaim
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "device_nonce")] public string Nonce;
    }
    [DataContract] sealed class InstallReply
    {
        [DataMember(Name = "terminal_id")] public string TerminalId;
        [DataMember(Name = "config")] public InstallConfig Config;
    }
    [DataContract] sealed class InstallConfig
    {
        [DataMember(Name = "api_url")] public string ApiUrl;
        [DataMember(Name = "token")] public string Token;
        [DataMember(Name = "rules_checkout_enabled")] public bool RulesCheckoutEnabled;
    }
    [DataContract] sealed class Received
    {
        [DataMember(Name = "status")] public StatusRequest Status;
        [DataMember(Name = "rules_status")] public RuleStatusRequest RulesStatus;
        [DataMember(Name = "self_check_reports")] public Dictionary<string, CashSelfCheckReport> Reports;
        [DataMember(Name = "setup_observations")] public RuleSetupObservation[] Observations;
        /// <summary>The keyed requests taken ("path key"), in the order they came.</summary>
        [DataMember(Name = "requests")] public string[] Requests;
    }
    [DataContract] sealed class Receipt
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "state")] public string State;
    }
}
