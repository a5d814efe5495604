/*
 * Defines the records exchanged with a rule engine to quote, settle and refund an order, and a
 * strict parser for the decimal text they carry. Every data member is marked IsRequired, so a
 * data-contract deserializer rejects a payload that omits any of them. Amounts and quantities
 * travel as strings, and RuleDecimal.Read turns one into a decimal only when it is plain,
 * non-negative, within range and has no more places than allowed.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ZenraLor.Loyalty.Core
{
    /// <summary>
    /// Basket sent for a quote: order id, lines with their pre-discount sums, the order total, the
    /// planned bonus and a payment mode, all as text.
    /// </summary>
    [DataContract]
    public sealed class RuleBasket
    {
        [DataMember(Name = "order_id", IsRequired = true)]
        public string OrderId;
        [DataMember(Name = "lines", IsRequired = true)]
        public RuleBasketLine[] Lines;
        [DataMember(Name = "order_total", IsRequired = true)]
        public string OrderTotal;
        [DataMember(Name = "planned_bonus", IsRequired = true)]
        public string PlannedBonus;
        [DataMember(Name = "payment_mode", IsRequired = true)]
        public string PaymentMode;
    }

    [DataContract]
    public sealed class RuleBasketLine
    {
        [DataMember(Name = "line_id", IsRequired = true)] public string LineId;
        [DataMember(Name = "product_id", IsRequired = true)] public string ProductId;
        [DataMember(Name = "quantity", IsRequired = true)] public string Quantity;
        [DataMember(Name = "pre_discount_sum", IsRequired = true)] public string PreDiscountSum;
    }

    /// <summary>
    /// Quote reply: a state string, the quote record and a balance string.
    /// </summary>
    [DataContract]
    public sealed class RuleQuoteResponse
    {
        [DataMember(Name = "state", IsRequired = true)] public string State;
        [DataMember(Name = "quote", IsRequired = true)] public RuleQuoteRecord Quote;
        [DataMember(Name = "balance", IsRequired = true)] public string Balance;
    }

    [DataContract]
    public sealed class RuleQuoteRecord
    {
        [DataMember(Name = "id", IsRequired = true)] public string Id;
        [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
        [DataMember(Name = "generation", IsRequired = true)] public int Generation;
        [DataMember(Name = "previous_quote_id", IsRequired = true)] public string PreviousQuoteId;
        [DataMember(Name = "body", IsRequired = true)] public RuleQuoteBody Body;
    }

    [DataContract]
    public sealed class RuleQuoteBody
    {
        /// <summary>
        /// Context carries the basket the quote was computed for. RuleRevision is nullable, so a
        /// null value is accepted for it, while the member itself must still be present.
        /// </summary>
        [DataMember(Name = "snapshot_version", IsRequired = true)] public int SnapshotVersion;
        [DataMember(Name = "engine_version", IsRequired = true)] public string EngineVersion;
        [DataMember(Name = "rule_revision", IsRequired = true)] public long? RuleRevision;
        [DataMember(Name = "context", IsRequired = true)] public RuleBasket Context;
        [DataMember(Name = "lines", IsRequired = true)] public RuleQuotedLine[] Lines;
        [DataMember(Name = "discount", IsRequired = true)] public string Discount;
        [DataMember(Name = "net_total", IsRequired = true)] public string NetTotal;
        [DataMember(Name = "money_planned", IsRequired = true)] public string MoneyPlanned;
        [DataMember(Name = "bonus_planned", IsRequired = true)] public string BonusPlanned;
    }

    [DataContract]
    public sealed class RuleQuotedLine
    {
        [DataMember(Name = "line_id", IsRequired = true)] public string LineId;
        [DataMember(Name = "pre_discount_sum", IsRequired = true)] public string PreDiscountSum;
        [DataMember(Name = "discount", IsRequired = true)] public string Discount;
        [DataMember(Name = "net_sum", IsRequired = true)] public string NetSum;
        [DataMember(Name = "money_planned", IsRequired = true)] public string MoneyPlanned;
        [DataMember(Name = "bonus_planned", IsRequired = true)] public string BonusPlanned;
        [DataMember(Name = "redeem_limit", IsRequired = true)] public string RedeemLimit;
    }

    /// <summary>
    /// Settlement input reports, per line and in total, the discount, net sum and the money and
    /// bonus actually paid.
    /// </summary>
    [DataContract]
    public sealed class RuleSettlementInput
    {
        [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
        [DataMember(Name = "lines", IsRequired = true)] public RulePaymentLine[] Lines;
        [DataMember(Name = "order_total", IsRequired = true)] public string OrderTotal;
        [DataMember(Name = "money_paid", IsRequired = true)] public string MoneyPaid;
        [DataMember(Name = "bonus_paid", IsRequired = true)] public string BonusPaid;
    }

    [DataContract]
    public sealed class RulePaymentLine
    {
        [DataMember(Name = "line_id", IsRequired = true)] public string LineId;
        [DataMember(Name = "product_id", IsRequired = true)] public string ProductId;
        [DataMember(Name = "quantity", IsRequired = true)] public string Quantity;
        [DataMember(Name = "pre_discount_sum", IsRequired = true)] public string PreDiscountSum;
        [DataMember(Name = "discount", IsRequired = true)] public string Discount;
        [DataMember(Name = "net_sum", IsRequired = true)] public string NetSum;
        [DataMember(Name = "money_paid", IsRequired = true)] public string MoneyPaid;
        [DataMember(Name = "bonus_paid", IsRequired = true)] public string BonusPaid;
    }

    /// <summary>
    /// Refund input names the order and, per line, the returned quantity and the money and bonus
    /// returned.
    /// </summary>
    [DataContract]
    public sealed class RuleRefundInput
    {
        [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
        [DataMember(Name = "lines", IsRequired = true)] public RuleReturnedLine[] Lines;
    }

    [DataContract]
    public sealed class RuleReturnedLine
    {
        [DataMember(Name = "line_id", IsRequired = true)] public string LineId;
        [DataMember(Name = "returned_quantity", IsRequired = true)] public string ReturnedQuantity;
        [DataMember(Name = "money_returned", IsRequired = true)] public string MoneyReturned;
        [DataMember(Name = "bonus_returned", IsRequired = true)] public string BonusReturned;
    }

    public static class RuleDecimal
    {
        /// <summary>
        /// Accepts only digits with an optional decimal point: no sign, exponent, group separator
        /// or surrounding whitespace, at most 32 characters and at most 999999999999.99. Places
        /// limits significant decimals: with 2, "12.340" passes because rounding gives 12.34, which
        /// equals it, but "12.345" fails because rounding gives 12.34; with 0, "5.0" passes and
        /// "5.5" fails.
        /// </summary>
        public static decimal Read(string value, int places = 2)
        {
            decimal parsed;
            // The tests short-circuit in order, so TryParse never sees empty or overlong text, and
            // every rejection raises the same FormatException.
            if (string.IsNullOrEmpty(value) || value.Length > 32 || value != value.Trim() || !decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsed) || parsed < 0 || parsed > 999999999999.99m || decimal.Round(parsed, places) != parsed)
                throw new FormatException("invalid_rule_decimal");
            return parsed;
        }
    }
}
