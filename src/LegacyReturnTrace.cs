/*
 * Writes one JSON log line per payment callback step through the plugin log, tagged with a per-run
 * id and a sequence number. Only ids, the sum and an exception type name are written, and any
 * failure while logging is swallowed.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using Resto.Front.Api;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty {
    // Logs payment callback lifecycles; no driver, barcode or document
    // values are written.
    internal static class LegacyReturnTrace {
        /// <summary>
        /// A random 32-hex-digit id fixed for the life of the loaded type, so lines from one run
        /// can be grouped.
        /// </summary>
        private static readonly string Run = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Incremented with Interlocked, so concurrent callbacks get distinct numbers; the first
        /// line gets 1.
        /// </summary>
        private static long sequence;

        [DataContract]
        private sealed class Evidence {
            [DataMember] public string Run;
            [DataMember] public long Sequence;
            [DataMember] public string Utc;
            [DataMember] public string Callback;
            [DataMember] public string Phase;
            [DataMember] public Guid? OrderId;
            [DataMember] public Guid PaymentTypeId;
            [DataMember] public Guid TransactionId;
            [DataMember] public decimal Sum;
            [DataMember] public string ErrorType;
        }

        public static void Payment(string callback, string phase, Guid? order,
            Guid paymentType, Guid transaction, decimal sum,
            Exception error = null) {
            // The empty catch keeps trace failures from reaching the caller.
            try {
                PluginContext.Log.Info("wallet-payment-return-trace " +
                    Json.Write(new Evidence {
                        Run = Run,
                        Sequence = Interlocked.Increment(ref sequence),
                        Utc = DateTime.UtcNow.ToString("O"),
                        Callback = callback,
                        Phase = phase,
                        OrderId = order,
                        PaymentTypeId = paymentType,
                        TransactionId = transaction,
                        Sum = sum,
                        ErrorType = error?.GetType().Name
                    }));
            } catch { }
        }
    }
}
