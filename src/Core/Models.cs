/*
 * Data-contract field bags that give each loyalty message the snake_case member names used on the
 * wire, with no behaviour of their own. Redeem, accrue and refund requests carry a key, and redeem
 * and accrue also carry a card; the other types hold card details, operation totals, order entries
 * and error text. Money amounts and percentages are kept as strings, so no number format or
 * rounding is fixed here.
 */
using System.Runtime.Serialization;

namespace ZenraLor.Loyalty.Core
{
    [DataContract]
    public sealed class RedeemRequest
    {
        [DataMember(Name = "key")]
        public string Key;

        [DataMember(Name = "card")]
        public string Card;

        [DataMember(Name = "amount")]
        public string Amount;

        [DataMember(Name = "order_sum")]
        public string OrderSum;
    }

    [DataContract]
    public sealed class AccrueRequest
    {
        [DataMember(Name = "key")]
        public string Key;

        [DataMember(Name = "card")]
        public string Card;

        [DataMember(Name = "paid_sum")]
        public string PaidSum;

        /// <summary>
        /// With EmitDefaultValue false, a null Items array is left out of the serialized body
        /// instead of being written as null.
        /// </summary>
        [DataMember(Name = "items", EmitDefaultValue = false)]
        public AccrueItem[] Items;
    }

    [DataContract]
    public sealed class AccrueItem
    {
        [DataMember(Name = "product_id")]
        public string ProductId;

        [DataMember(Name = "amount")]
        public string Amount;
    }

    [DataContract]
    public sealed class RefundRequest
    {
        [DataMember(Name = "key")]
        public string Key;

        /// <summary>
        /// Null refund amounts are omitted, so a partial refund sends only the amounts that were
        /// set.
        /// </summary>
        [DataMember(Name = "paid_refund", EmitDefaultValue = false)]
        public string PaidRefund;

        [DataMember(Name = "redeem_return", EmitDefaultValue = false)]
        public string RedeemReturn;

        /// <summary>
        /// Full is omitted while false, so it appears in the body only when set to true.
        /// </summary>
        [DataMember(Name = "full", EmitDefaultValue = false)]
        public bool Full;
    }

    [DataContract]
    public sealed class StatusRequest
    {
        [DataMember(Name = "setup_problem")]
        public string SetupProblem;

        /// <summary>
        /// A null LocalStatus is omitted from the serialized body.
        /// </summary>
        [DataMember(Name = "local_status", EmitDefaultValue = false)]
        public LocalTelemetry LocalStatus;

        [DataMember(Name = "plugin_version")]
        public string PluginVersion;
    }

    [DataContract]
    public sealed class Card
    {
        [DataMember(Name = "rules_engine")]
        public string RulesEngine;

        /// <summary>
        /// Nullable, so an absent or null revision reads as null rather than zero.
        /// </summary>
        [DataMember(Name = "current_revision")]
        public long? CurrentRevision;

        [DataMember(Name = "guest_name")]
        public string GuestName;

        [DataMember(Name = "balance")]
        public string Balance;

        [DataMember(Name = "redeem_available")]
        public string RedeemAvailable;

        [DataMember(Name = "accrual_percent")]
        public string AccrualPercent;

        [DataMember(Name = "level")]
        public string Level;
    }

    [DataContract]
    public sealed class Operation
    {
        [DataMember(Name = "balance")]
        public string Balance;

        [DataMember(Name = "redeemed")]
        public string Redeemed;

        [DataMember(Name = "accrued")]
        public string Accrued;

        [DataMember(Name = "accrual_reversed")]
        public string AccrualReversed;

        [DataMember(Name = "redeem_returned")]
        public string RedeemReturned;
    }

    [DataContract]
    public sealed class OrderEntries
    {
        [DataMember(Name = "entries")]
        public Entry[] Entries;
    }

    [DataContract]
    public sealed class Entry
    {
        [DataMember(Name = "kind")]
        public string Kind;

        [DataMember(Name = "amount")]
        public string Amount;
    }

    [DataContract]
    internal sealed class ErrorBody
    {
        [DataMember(Name = "detail")]
        public string Detail;
    }
}
