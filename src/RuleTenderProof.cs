/*
 * Checks an order's payment rows against a quoted bonus and money split, throwing
 * InvalidOperationException with a reason code at the first failed check. VerifySdk reads each SDK
 * item once into a Row, runs Verify on those rows, and returns the items marked as bonus in their
 * original order. SdkCompatibility wraps single SDK members that checkout checks read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace ZenraLor.Loyalty {
/// <summary>
/// Fail-closed projection of SDK tender rows into loyalty-only input. A second
/// local guard, not the authority: the server owns every amount decision.
/// </summary>
internal static class RuleTenderProof {
    private const decimal MaxMoney = 999999999999.99m;
    private const int MaxPayments = 100;

    public sealed class Row {
        public Guid Id { get; }
        public decimal Sum { get; }
        public PaymentStatus Status { get; }
        public bool HasType { get; }
        public bool IsBonus { get; }
        public bool IsPrepay { get; }
        public bool IsDonation { get; }
        public Row(Guid id, decimal sum, PaymentStatus status, bool hasType,
            bool isBonus, bool isPrepay, bool isDonation) {
            Id = id; Sum = sum; Status = status; HasType = hasType;
            IsBonus = isBonus; IsPrepay = isPrepay; IsDonation = isDonation;
        }
    }

    /// <summary>
    /// Reads SDK rows once and returns only configured bonus tenders that will
    /// be reported. Any unsupported row aborts the proof before projection.
    /// </summary>
    public static IReadOnlyList<IPaymentItem> VerifySdk(
        IReadOnlyList<IPaymentItem> payments, bool closed, decimal bonus, decimal money,
        Func<IPaymentType, bool> isBonus) {
        // Checked before projection because Select would throw on a null item. Verify repeats the
        // count and null checks on the rows.
        Need(payments != null && payments.Count <= MaxPayments &&
            payments.All(p => p != null), "invalid_payment_items");
        // isBonus is called once per item, and only for items that have a type.
        var rows = payments.Select(p => new Row(
            p.Id, p.Sum, p.Status, p.Type != null,
            p.Type != null && isBonus(p.Type), p.IsPrepay,
            p.DonationType != null)).ToArray();
        Verify(rows, closed, bonus, money);
        // rows was built from payments in the same order, so index i pairs each item with its Row.
        return payments.Where((_, i) => rows[i].IsBonus).ToArray();
    }

    public static void Verify(IReadOnlyList<Row> rows, bool closed,
        decimal bonus, decimal money) {
        Need(rows != null && rows.Count <= MaxPayments && rows.All(
            p => p != null && p.Id != Guid.Empty), "invalid_payment_items");
        Need(rows.Select(p => p.Id).Distinct().Count() == rows.Count,
            "invalid_payment_items");
        // closed picks the one status every row must have: Closed when true, Added when false.
        Need(rows.All(p => p.HasType && !p.IsDonation && !p.IsPrepay && IsMoney(p.Sum) &&
            p.Status == (closed ? PaymentStatus.Closed : PaymentStatus.Added)),
            "unsupported_payment_state");
        Need(rows.Count(p => p.IsBonus) <= 1, "multiple_bonus_payments_not_supported");
        // Sums must equal the quote exactly. For example, bonus 150.00 and money 350.50 pass with
        // a 150.00 bonus row and cash rows of 200.00 and 150.50, but fail if the cash totals
        // 350.00.
        Need(IsMoney(bonus) && IsMoney(money) &&
            rows.Where(p => p.IsBonus).Sum(p => p.Sum) == bonus &&
            rows.Where(p => !p.IsBonus).Sum(p => p.Sum) == money,
            "actual_tenders_differ_from_quote");
    }

    /// <summary>
    /// Accepts values that are non-negative, at most MaxMoney and have no more than two decimal
    /// places. 10.5 passes; 10.555 fails because rounding to two places changes it.
    /// </summary>
    private static bool IsMoney(decimal value)
    { return value >= 0m && value <= MaxMoney && decimal.Round(value, 2) == value; }

    private static void Need(bool condition, string reason)
    { if (!condition) throw new InvalidOperationException(reason); }
}

/// <summary>
/// Wrappers over the SDK members that the checkout checks read.
/// </summary>
internal static class SdkCompatibility {
    public static Guid HostIdentity(IOperationService operations) {
        var id = operations.GetHostDatabaseId();
        if (id == Guid.Empty) throw new InvalidOperationException(
            "host_identity_missing");
        return id;
    }

    public static bool FiscalizationStarted(IOrder order) {
        return order.IsFiscalizedBeforePayment;
    }

    public static bool ProcessedOrFiscalized(IPaymentItem payment) {
        // True if the row is closed, processed externally, or fiscalized externally or locally.
        return payment.Status == PaymentStatus.Closed || payment.IsProcessedExternally ||
            payment.IsFiscalizedExternally || payment.IsFiscalizedLocally;
    }

    public static bool CardDiscount(IDiscountType type) { return type.IsCardLoyalty; }
}
}
