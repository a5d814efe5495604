// Stand-in of the host SDK Resto.Front.Api (payments), for building and running the plug-in
// here. Only the members src/ reads.
using System;
using System.IO;
using System.Runtime.Serialization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.Data.Payments
{
    // Callers use several names for one payment row state: an open row is Added
    // (RuleTenderProof.Verify), NotProcessed (RuleCheckoutCoordinator.MaterializePayments) and Init
    // (BeforePaymentAdded); a paid row is Closed (RuleTenderProof, SdkCompatibility) and Processed
    // (Bonuses.PaidMoney, recovery). The owned checkout checks the same rows under both open names,
    // so the names of one state share one value.
    public enum PaymentStatus
    {
        NotProcessed = 0,
        Added = NotProcessed,
        Init = NotProcessed,
        Processed = 1,
        Closed = Processed,
    }

    // Callers use two names for the bank card tender: Card (RuleCheckoutCoordinator.IsBankTender,
    // OriginalPastOrderSelection) and CreditCard (RuleCheckoutCoordinator.ReturnPayments, "card");
    // the item return and the managed full return of one card payment must agree, so they share a value.
    public enum PaymentTypeKind { Cash, Card, CreditCard = Card, Acquiring, Sbp, Loyalty, LoyaltyCard, CreditAccount, External }

    public enum FiscalPaymentTypeGroup { Cash }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool IsEnabled { get; }
        bool ProcessAsDiscount { get; }
        bool FiscalizeAsDiscount { get; }
        /// <summary>The discount type this payment type makes, or null.</summary>
        IDiscountType DiscountType { get; }
    }

    public interface IDonationType { }

    public interface ICurrencyInfo { }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        IPaymentType Type { get; }
        bool IsPrepay { get; }
        /// <summary>Null unless the row is a donation.</summary>
        IDonationType DonationType { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedExternally { get; }
        bool IsFiscalizedLocally { get; }
        bool IsProcessedAsDiscount { get; }
        object AdditionalData { get; }
        Guid? GuestId { get; }
        /// <summary>Null for the base currency.</summary>
        ICurrencyInfo CurrencyInfo { get; }
        IPointOfSale PointOfSale { get; }
    }

    /// <summary>State the front keeps for one payment between the processor's calls.</summary>
    public interface IPaymentDataContext
    {
        /// <summary>Serialized rollback data; see Extensions.PaymentDataContextExtensions.</summary>
        byte[] RollbackData { get; set; }
        string GetCustomData();
        void SetInfoForReports(string info, string title);
    }
}

namespace Resto.Front.Api.Extensions
{
    using Resto.Front.Api.Data.Payments;

    public static class PaymentDataContextExtensions
    {
        /// <summary>Stores a serializable object (DataContract or [Serializable]) as the rollback data.</summary>
        public static void SetRollbackData<T>(this IPaymentDataContext context, T data) where T : class
        {
            if (data == null) { context.RollbackData = null; return; }
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, data);
                context.RollbackData = stream.ToArray();
            }
        }

        /// <summary>The rollback data read back as T, or null when none was stored.</summary>
        public static T GetRollbackData<T>(this IPaymentDataContext context) where T : class
        {
            var data = context.RollbackData;
            if (data == null) return null;
            using (var stream = new MemoryStream(data)) return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
