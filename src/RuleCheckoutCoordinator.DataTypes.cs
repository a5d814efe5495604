/*
 * Defines the records the checkout coordinator keeps: a diagnostic trace of return handling,
 * persisted runtime checkout state, refund evidence, and a snapshot of a sale for item returns.
 * The classes marked as data contracts round-trip through a data contract serializer, and their
 * nested record types are serialized inside them. SelectedTender and PaymentPreparation are plain
 * in-memory types that hold payment selections for an order and quote.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Orders;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// One flat trace record for a callback and phase. Nullable members let a phase leave a
        /// value unset, which is stored as nil rather than as zero or false. Count fields are
        /// separate from their arrays, so a count is written as given and is not taken from the
        /// array's length.
        /// </summary>
        [DataContract] private sealed class ReturnTrace
        {
            [DataMember] public Nullable<int> SelectedItemCount;
            [DataMember] public ReturnLineTrace[] SelectedItems;
            [DataMember] public Nullable<Guid> ExtensionPastOrderId;
            [DataMember] public bool ExtensionOriginalOwned;
            [DataMember] public Nullable<int> SaleCount;
            [DataMember] public ReturnLineTrace[] Sales;
            [DataMember] public Nullable<Guid> PastOriginal;
            [DataMember] public Nullable<Guid> PastReturn;
            [DataMember] public Nullable<decimal> PastPayment;
            [DataMember] public Nullable<Guid> PastPaymentType;
            [DataMember] public string PastPaymentKind;
            [DataMember] public Nullable<bool> PastIsPrepay;
            [DataMember] public Nullable<bool> PastIsDonation;
            [DataMember] public Nullable<bool> PastIsBonus;
            [DataMember] public Nullable<int> PastItemCount;
            [DataMember] public ReturnLineTrace[] PastItems;
            [DataMember] public string Run;
            [DataMember] public long Sequence;
            /// <summary>
            /// The timestamp is kept as text, so its format is whatever the code that fills it
            /// writes.
            /// </summary>
            [DataMember] public string Utc;
            [DataMember] public string Callback;
            [DataMember] public string Phase;
            [DataMember] public Guid OrderId;
            [DataMember] public string OrderState;
            [DataMember] public bool Owned;
            [DataMember] public Nullable<Guid> RemovalTypeId;
            [DataMember] public string Writeoff;
            [DataMember] public Nullable<Guid> TaskId;
            [DataMember] public Nullable<Guid> DeviceId;
            [DataMember] public Nullable<bool> Success;
            [DataMember] public Nullable<bool> IsRefund;
            [DataMember] public Nullable<bool> IsProductRefund;
            [DataMember] public Nullable<bool> IsBuy;
            [DataMember] public Nullable<bool> IsCancellation;
            [DataMember] public Nullable<bool> IsPaymentTypeFastReplacement;
            [DataMember] public Nullable<decimal> PrepaymentSum;
            [DataMember] public Nullable<decimal> CreditSum;
            [DataMember] public Nullable<decimal> ConsiderationSum;
            [DataMember] public Nullable<decimal> RoundSum;
            [DataMember] public Nullable<int> CardPaymentCount;
            [DataMember] public decimal[] CardPayments;
            [DataMember] public Nullable<decimal> Cash;
            [DataMember] public Nullable<decimal> Total;
            [DataMember] public string[] CashStages;
            [DataMember] public string ManagedStage;
            [DataMember] public bool SelectionPresent;
            [DataMember] public string ErrorType;
        }

        /// <summary>
        /// Copies the id, type id and sum of a payment item when it is built, so later changes to
        /// the item can be detected against this snapshot.
        /// </summary>
        private sealed class SelectedTender
        {
            public readonly Guid Id;
            public readonly Guid Type;
            public readonly decimal Sum;
            /// <summary>
            /// Keeps a reference to the item itself, next to the copied values.
            /// </summary>
            public readonly IPaymentItem Source;
            public SelectedTender(IPaymentItem source)
            {
                Source = source;
                Id = source.Id;
                Type = source.Type.Id;
                Sum = source.Sum;
            }

            /// <summary>
            /// All three values must be equal. A payment whose Type is null gives a null id, which
            /// never equals the stored Guid, so the result is false. A payment with the same id and
            /// type whose sum has changed from 100 to 90 also returns false.
            /// </summary>
            public bool Matches(IPaymentItem payment)
            {
                return payment.Id == Id && payment.Type?.Id == Type && payment.Sum == Sum;
            }
        }

        /// <summary>
        /// Ties a set of tender snapshots to one order and one quote string. The fields are mutable
        /// and not copied, so whoever holds the instance shares the same dictionary.
        /// </summary>
        private sealed class PaymentPreparation
        {
            public Guid Order;
            public string Quote;
            public Dictionary<Guid, SelectedTender> Rows;
        }

        /// <summary>
        /// Checkout state that is kept between steps. Booleans read back as false and references as
        /// null when they were never set.
        /// </summary>
        [DataContract] private sealed class RuntimeState
        {
            [DataMember] public string QuoteId;
            [DataMember] public string CardHash;
            [DataMember] public string TransactionId;
            [DataMember] public Nullable<Guid> PaymentId;
            [DataMember] public bool MoneyReservation;
            [DataMember] public bool PaymentReservation;
            [DataMember] public string FrontTransactionId;
            [DataMember] public bool CancelRequested;
            [DataMember] public bool SettlementQueued;
            /// <summary>
            /// The nested request, baseline and return-source types are serialized as part of this
            /// record, so they must stay serializable for the state to round-trip.
            /// </summary>
            [DataMember] public RuleQuoteRequest Pending;
            [DataMember] public RuleCheckoutAdapter.Baseline Baseline;
            [DataMember] public ItemReturnSource ReturnSource;
        }
        /// <summary>
        /// Evidence captured for a refund. It can carry item lines, a single payment and a storno
        /// snapshot, next to the checkout and front transaction identifiers in effect at that time.
        /// </summary>
        [DataContract] private sealed class RefundEvidence
        {
            [DataMember] public string Kind;
            [DataMember] public Guid Host;
            [DataMember] public Nullable<Guid> OrderId;
            [DataMember] public Nullable<Guid> SourceId;
            [DataMember] public Nullable<decimal> Sum;
            [DataMember] public string ObservedUtc;
            [DataMember] public RefundEvidenceLine[] Lines;
            [DataMember] public RefundPaymentEvidence Payment;
            [DataMember] public StornoEvidence Storno;
            [DataMember] public Nullable<Guid> RemovalTypeId;
            [DataMember] public string QuoteId;
            [DataMember] public string CheckoutTransactionId;
            [DataMember] public string FrontTransactionId;
            [DataMember] public Nullable<Guid> FrontPaymentId;
            [DataMember] public Nullable<Guid> CallbackTransactionId;
            [DataMember] public Nullable<bool> SettlementQueued;
        }
        /// <summary>
        /// Snapshot of a storno, holding a revision number, a status text, the root item ids and
        /// the payments involved.
        /// </summary>
        [DataContract] private sealed class StornoEvidence
        {
            [DataMember] public int Revision;
            [DataMember] public string Status;
            [DataMember] public Guid[] RootItemIds;
            [DataMember] public RefundPaymentEvidence[] Payments;
        }
        [DataContract] private sealed class RefundPaymentEvidence
        {
            [DataMember] public Nullable<Guid> Id;
            [DataMember] public Nullable<Guid> TypeId;
            [DataMember] public decimal Sum;
            [DataMember] public string Status;
            [DataMember] public bool IsBonus;
            [DataMember] public bool IsPrepay;
            [DataMember] public bool IsDonation;
        }
        [DataContract] private sealed class RefundEvidenceLine
        {
            [DataMember] public Guid Id;
            [DataMember] public Nullable<Guid> ProductId;
            [DataMember] public Nullable<Guid> SourceEventId;
            [DataMember] public decimal Quantity;
            [DataMember] public Nullable<decimal> BeforeDiscount;
            [DataMember] public Nullable<decimal> AfterDiscount;
        }

        /// <summary>
        /// Describes a sale as the source for an item return. It holds its payments and item rows,
        /// plus a flag for whether such a return is supported.
        /// </summary>
        [DataContract] private sealed class ItemReturnSource
        {
            [DataMember] public bool Supported;
            [DataMember] public ItemReturnPayment[] Payments;
            [DataMember] public ItemReturnSourceRow[] Rows;
        }

        [DataContract] private sealed class ItemReturnPayment
        {
            [DataMember] public Guid Id;
            [DataMember] public Guid Type;
            [DataMember] public Guid PointOfSale;
            [DataMember] public decimal Amount;
            [DataMember] public string Kind;
            /// <summary>
            /// Because EmitDefaultValue is false, a null value is left out of the output and reads
            /// back as null, so readers can tell an unset flag from an explicit false. The same
            /// holds for the next member.
            /// </summary>
            [DataMember(EmitDefaultValue = false)] public bool? FiscalizeAsDiscount;
            [DataMember(EmitDefaultValue = false)] public bool? ProcessAsDiscount;
        }

        [DataContract] private sealed class ItemReturnSourceRow
        {
            [DataMember] public Guid Id;
            [DataMember] public Guid Product;
            [DataMember] public Nullable<Guid> Size;
            [DataMember] public string Name;
            [DataMember] public string Kind;
            [DataMember] public Guid Root;
            [DataMember] public decimal Quantity;
            /// <summary>
            /// When Price is null, it is omitted on write and stays null on read, which is
            /// different from a price of zero.
            /// </summary>
            [DataMember(EmitDefaultValue = false)] public decimal? Price;
        }
    }
}
