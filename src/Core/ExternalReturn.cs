/*
 * Declares the serialisable shapes for returns processed outside this checkout. A binding ties a
 * return to the original order, payment, payment type, point of sale and bonus. An evidence record
 * describes the owned subset left after such a return. Two requests derived from ReturnRequest
 * carry either a credit or a completion, and both can embed that evidence. Money and bonus values
 * travel as strings, so parsing and rounding belong to whoever reads them.
 */
using System.Runtime.Serialization;

namespace ZenraLor.Loyalty.Core
{
    [DataContract]
    public sealed class ExternalReturnBinding
    {
        [DataMember(Name = "original_order_id")]
        public string OriginalOrderId;

        [DataMember(Name = "payment_id")]
        public string PaymentId;

        [DataMember(Name = "payment_type_id")]
        public string PaymentTypeId;

        [DataMember(Name = "point_of_sale_id")]
        public string PointOfSaleId;

        [DataMember(Name = "original_bonus_amount")]
        public string OriginalBonusAmount;
    }

    [DataContract]
    public sealed class OwnedExternalReturnEvidence
    {
        [DataMember(Name = "native_return_event_id")]
        public string NativeReturnEventId;

        [DataMember(Name = "front_order_id")]
        public string FrontOrderId;

        [DataMember(Name = "original_order_id")]
        public string OriginalOrderId;

        [DataMember(Name = "reservation_fingerprint")]
        public string ReservationFingerprint;

        [DataMember(Name = "payment_type_id")]
        public string PaymentTypeId;

        [DataMember(Name = "point_of_sale_id")]
        public string PointOfSaleId;

        [DataMember(Name = "bonus_amount")]
        public string BonusAmount;

        [DataMember(Name = "normal_return")]
        public bool NormalReturn;

        /// <summary>
        /// Kind is set to this fixed tag when the object is built in code. The serializer runs no
        /// initialisers, so a deserialised object without the field reads back null.
        /// </summary>
        [DataMember(Name = "kind")]
        public string Kind = "owned_subset_after_external_return";
    }

    /// <summary>
    /// Serialised with the members inherited from ReturnRequest plus the transaction, payment type,
    /// amount and nested subset evidence below.
    /// </summary>
    [DataContract]
    public sealed class ExternalReturnCredit : ReturnRequest
    {
        [DataMember(Name = "front_transaction_id")]
        public string FrontTransactionId;

        [DataMember(Name = "payment_type_id")]
        public string PaymentTypeId;

        [DataMember(Name = "amount")]
        public string Amount;

        [DataMember(Name = "subset_evidence")]
        public OwnedExternalReturnEvidence SubsetEvidence;
    }

    [DataContract]
    public sealed class ExternalReturnComplete : ReturnRequest
    {
        [DataMember(Name = "front_order_id")]
        public string FrontOrderId;

        /// <summary>
        /// Evidence is a free-form string, kept apart from the structured SubsetEvidence, so a
        /// completion can carry either, both or neither.
        /// </summary>
        [DataMember(Name = "evidence")]
        public string Evidence;

        [DataMember(Name = "subset_evidence")]
        public OwnedExternalReturnEvidence SubsetEvidence;
    }

}
