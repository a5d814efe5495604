/*
 * Declares the data contracts that map offline lease and calculation payloads to JSON keys. The
 * namespaces imported here include the JSON data contract serializer. An OfflineLease carries an
 * OfflineProduct array, and an OfflineCalculation carries an OfflineEarning array. Members marked
 * IsRequired must be present when deserializing, or data contract deserialization fails.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace ZenraLor.Loyalty.Core
{
    [DataContract]
    public sealed class OfflineLease
    {
        [DataMember(Name = "lease_id", IsRequired = true)] public string Id;
        /// <summary>
        /// The only OfflineLease member without IsRequired, so a payload without "preparation_key"
        /// still deserializes and leaves this null.
        /// </summary>
        [DataMember(Name = "preparation_key")] public string PreparationKey;
        [DataMember(Name = "scope_id", IsRequired = true)] public string Scope;
        [DataMember(Name = "pass_id", IsRequired = true)] public string Pass;
        [DataMember(Name = "terminal_id", IsRequired = true)] public string Terminal;
        /// <summary>
        /// Reserve is a string here, like Earned and Amount further down.
        /// </summary>
        [DataMember(Name = "reserve", IsRequired = true)] public string Reserve;
        [DataMember(Name = "issued_at", IsRequired = true)] public string IssuedAt;
        [DataMember(Name = "expires_at", IsRequired = true)] public string ExpiresAt;
        [DataMember(Name = "revision", IsRequired = true)] public long Revision;
        [DataMember(Name = "rules_json", IsRequired = true)] public string Rules;
        [DataMember(Name = "guest_level", IsRequired = true)]
        public string Level;
        [DataMember(Name = "venue_id", IsRequired = true)]
        public string Venue;
        [DataMember(Name = "utc_offset_minutes", IsRequired = true)]
        public int Offset;
        [DataMember(Name = "products", IsRequired = true)]
        public OfflineProduct[] Products;
    }

    [DataContract]
    public sealed class OfflineProduct
    {
        [DataMember(Name = "id", IsRequired = true)] public string Id;
        [DataMember(Name = "categories", IsRequired = true)]
        public string[] Categories;
    }

    [DataContract]
    public sealed class OfflineCalculation
    {
        /// <summary>
        /// These members set no Name, so they use their C# member names as JSON keys, unlike
        /// OfflineLease's snake_case keys.
        /// </summary>
        [DataMember(IsRequired = true)] public RuleQuoteResponse Quote;
        [DataMember(IsRequired = true)] public RuleSettlementInput Payment;
        [DataMember(IsRequired = true)] public string OccurredAt;
        [DataMember(IsRequired = true)] public string Earned;
        [DataMember(IsRequired = true)] public OfflineEarning[] Earnings;
        [DataMember(IsRequired = true)] public string RefundMode;
    }

    [DataContract]
    public sealed class OfflineEarning
    {
        [DataMember(IsRequired = true)] public string Line;
        [DataMember(IsRequired = true)] public string Amount;
    }
}
