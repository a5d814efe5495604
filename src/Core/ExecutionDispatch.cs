/*
 * Gates a dispatch action behind a server-side execution claim. Run posts a Binding of order,
 * terminal, quote, generation and frozen fingerprint to the order's claim endpoint and reads back
 * a grant. It calls the action only when the grant is authorized and echoes every bound value; any
 * mismatch throws before the action runs.
 */
using System.Linq;
using System.Runtime.Serialization;
namespace ZenraLor.Loyalty.Core {
    public static class ExecutionDispatch {
        [DataContract] public sealed class Binding {
            public System.Guid OrderId { get; private set; }
            public System.Guid TerminalId { get; private set; }
            [DataMember(Name = "quote_id", IsRequired = true)] public string QuoteId { get; private set; }
            [DataMember(Name = "generation", IsRequired = true)] public int Generation { get; private set; }
            [DataMember(Name = "frozen_fingerprint", IsRequired = true)] public string Fingerprint { get; private set; }
            public Binding(System.Guid order, System.Guid terminal, System.Guid quote, int generation, string fingerprint) {
                // Empty GUIDs, non-positive generations and any fingerprint that is not exactly 64
                // lowercase hex characters are rejected, so uppercase hex fails here while Digest
                // output passes.
                if (order == System.Guid.Empty || terminal == System.Guid.Empty || quote == System.Guid.Empty || generation <= 0
                    || fingerprint == null || fingerprint.Length != 64 || fingerprint.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))) {
                    throw new System.ArgumentException("execution_binding_invalid");
                }
                // QuoteId keeps the GUID's default hyphenated string, the same form Run produces
                // when it reformats the grant's quote for comparison.
                OrderId = order; TerminalId = terminal; QuoteId = quote.ToString(); Generation = generation; Fingerprint = fingerprint;
            }
        }
        public static void Run(PosApi api, Binding binding, System.Action dispatch) {
            if (api == null || binding == null || dispatch == null) throw new System.ArgumentNullException();
            var result = Json.Read<Grant>(api.PostRaw("rules/orders/" + PosApi.OrderId(binding.OrderId) + "/execution/claim", Json.Write(binding)));
            System.Guid claim; System.Guid terminal; System.Guid quote;
            // The grant's quote and terminal are parsed before comparing, so the same GUID written
            // in another case still matches. The order id must equal PosApi.OrderId's string
            // exactly, and an empty claim id counts as no claim.
            if (!result.Authorized || !System.Guid.TryParse(result.ClaimId, out claim) || claim == System.Guid.Empty
                || result.OrderId != PosApi.OrderId(binding.OrderId) || !System.Guid.TryParse(result.TerminalId, out terminal) || terminal != binding.TerminalId
                || !System.Guid.TryParse(result.QuoteId, out quote) || quote.ToString() != binding.QuoteId || result.Generation != binding.Generation
                || result.Fingerprint != binding.Fingerprint) throw new System.InvalidOperationException("execution_grant_binding_invalid");
            // Reached only after every check above passes; exceptions thrown by dispatch propagate
            // to the caller.
            dispatch();
        }
        [DataContract] private sealed class Grant {
            [DataMember(Name = "dispatch_authorized", IsRequired = true)] public bool Authorized;
            [DataMember(Name = "claim_id", IsRequired = true)] public string ClaimId;
            [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
            [DataMember(Name = "terminal_id", IsRequired = true)] public string TerminalId;
            [DataMember(Name = "quote_id", IsRequired = true)] public string QuoteId;
            [DataMember(Name = "generation", IsRequired = true)] public int Generation;
            [DataMember(Name = "frozen_fingerprint", IsRequired = true)] public string Fingerprint;
        }
    }
}
