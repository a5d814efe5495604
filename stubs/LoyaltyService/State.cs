// Stand-in of the loyalty back-end service: the seed file's shape and the state kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZenraLor.Loyalty.Core;

namespace LoyaltyService
{
    [DataContract]
    sealed class Seed
    {
        [DataMember(Name = "terminals")] public SeedTerminal[] Terminals;
        [DataMember(Name = "install_codes")] public SeedCode[] InstallCodes;
        [DataMember(Name = "cards")] public SeedCard[] Cards;
        /// <summary>The share of an order's sum that legacy bonuses may pay, in percent; 100 when absent.</summary>
        [DataMember(Name = "redeem_percent")] public string RedeemPercent;
        [DataMember(Name = "products")] public OfflineProduct[] Products;
        /// <summary>Offline leases are granted only when this is present.</summary>
        [DataMember(Name = "offline")] public SeedOffline Offline;
        [DataMember(Name = "self_check")] public SeedCommand[] SelfCheck;
        // "rule_sets": [{"revision": n, "rules": {...}}] is read apart, as raw JSON (Service.RuleSets).
    }

    [DataContract]
    sealed class SeedTerminal
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "token")] public string Token;
        [DataMember(Name = "venue_id")] public string Venue;
        [DataMember(Name = "utc_offset_minutes")] public int Offset;
    }

    [DataContract]
    sealed class SeedCode
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "terminal_id")] public string Terminal;
    }

    [DataContract]
    sealed class SeedCard
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "phone")] public string Phone;
        [DataMember(Name = "guest_name")] public string Name;
        [DataMember(Name = "level")] public string Level;
        [DataMember(Name = "balance")] public string Balance;
        [DataMember(Name = "accrual_percent")] public string AccrualPercent;
        /// <summary>Null for a legacy card; otherwise the wallet-rules-1 rule set revision it runs on.</summary>
        [DataMember(Name = "rules_revision")] public long? Revision;
        /// <summary>False for a card not yet activated; true when absent.</summary>
        [DataMember(Name = "ready")] public bool? Ready;
    }

    [DataContract]
    sealed class SeedOffline
    {
        [DataMember(Name = "reserve")] public string Reserve;
        [DataMember(Name = "minutes")] public int Minutes;
    }

    [DataContract]
    sealed class SeedCommand
    {
        /// <summary>The first terminal when absent.</summary>
        [DataMember(Name = "terminal_id")] public string Terminal;
        [DataMember(Name = "run_id")] public string RunId;
        [DataMember(Name = "mode")] public string Mode;
    }

    sealed class Terminal
    {
        internal string Id, Token, Venue; internal int Offset;
        internal StatusRequest Status; internal RuleStatusRequest RulesStatus;
        internal readonly Queue<CashSelfCheckCommand> Commands = new Queue<CashSelfCheckCommand>();
        /// <summary>Runs handed out by poll, with their report once it came (null before).</summary>
        internal readonly Dictionary<string, CashSelfCheckReport> Reports = new Dictionary<string, CashSelfCheckReport>(StringComparer.Ordinal);
        internal readonly Dictionary<string, RuleSetupObservation> Observations = new Dictionary<string, RuleSetupObservation>(StringComparer.Ordinal);
    }

    sealed class Wallet
    {
        internal string Code, Phone, Name, Level, Percent; internal decimal Balance; internal long? Revision; internal bool Ready;
    }

    /// <summary>A legacy order: what was redeemed, paid and accrued, and what was given back.</summary>
    sealed class LegacyOrder
    {
        internal Wallet Card; internal string AccrueKey;
        internal decimal Redeemed, Paid, Accrued, AccrualReversed, RedeemReturned, PaidRefunded;
    }

    sealed class RuleOrder
    {
        internal string Id; internal Wallet Card; internal RuleTransactionRecord Settlement;
        internal readonly List<Quote> Quotes = new List<Quote>();
        internal readonly List<Refund> Refunds = new List<Refund>();
        internal readonly List<Attempt> Returns = new List<Attempt>();
        internal Quote Settled { get { return Quotes.Single(x => x.Status == "settled"); } }
    }

    /// <summary>Status: quoted, redeemed, cancelled or settled. Reply is the byte-exact quote reply.</summary>
    sealed class Quote
    {
        internal string Id, Reply, Status, ClaimId; internal decimal Bonus; internal Terminal ClaimedBy;
        internal RuleQuoteRecord Record; internal OfflineCalculation Calculation;
        internal RuleTransactionRecord Redemption, Cancellation;
    }

    sealed class Refund { internal string Id, Source, Reply; internal RuleRefundInput Cumulative; }

    /// <summary>A managed return attempt, keyed by attempt id.</summary>
    sealed class Attempt
    {
        internal string Id, Prepare, Credit, Completion, Fingerprint, RefundId, EntryId;
        internal RuleRefundInput Cumulative; internal bool Compensated;
    }

    sealed class Lease
    {
        internal OfflineLease Wire; internal Wallet Card; internal Terminal Terminal;
        internal decimal Reserve, Spent; internal int Sequence; internal bool Closed;
        internal readonly Dictionary<string, OfflineSaleRecord> Sales = new Dictionary<string, OfflineSaleRecord>(StringComparer.Ordinal);
    }

    sealed class OfflineSaleRecord { internal OfflineCalculation Calculation; internal RuleRefundInput Last; }

    /// <summary>A definite refusal: the status and the detail code of the error reply.</summary>
    sealed class Refusal : Exception
    {
        internal int Status { get; }
        internal string Code { get; }
        internal Refusal(int status, string code) : base(code) { Status = status; Code = code; }
    }

    [DataContract] sealed class ErrorReply { [DataMember(Name = "detail")] public string Detail; }
    [DataContract] sealed class Keyed { [DataMember(Name = "key")] public string Key; }

    static class Wire
    {
        internal static string Money(decimal value) { return PosApi.Money(value); }
        internal static decimal Amount(string value) { return RuleDecimal.Read(value, 2); }
        internal static string NewId() { return Guid.NewGuid().ToString(); }
        /// <summary>SHA-256 hex of the text, the plug-in's own fingerprint of a quote reply or a prepare body.</summary>
        internal static string Sha(string text) { return OfflineWallet.CardKey(text); }
        internal static bool Id(string value) { Guid g; return Guid.TryParse(value, out g) && g != Guid.Empty; }
        internal static decimal Floor(decimal value) { return Math.Floor(value * 100) / 100; }
        internal static void Need(bool ok, int status, string code) { if (!ok) throw new Refusal(status, code); }
        /// <summary>A balance never goes below zero: a take-back larger than what is left takes what is left.</summary>
        internal static void Move(Wallet card, decimal credit, decimal debit) { card.Balance = Math.Max(0, card.Balance + credit - debit); }
    }
}
