/*
 * Decides whether a cheque task is a purchase operation: true for Outgo or OutgoReturn, false for
 * other known operations, and null when the operation cannot be told. Fiscal tag 1054 on the task
 * takes part when present and must agree with any operation passed in. The chosen operation must
 * also match the task's refund flag. Each inconsistency throws InvalidOperationException with a
 * reason code.
 */
using System;
using System.Globalization;
using System.Linq;
using Resto.Front.Api.Data.Device.Tasks;

namespace ZenraLor.Loyalty
{
    /// <summary>Определяет вид операции кассовой задачи по фискальному тегу 1054
    /// или по заранее известной операции; признак возврата должен с ним совпадать.</summary>
    internal static class ChequeOperationKind
    {
        private const int OperationTag = 1054;

        public static bool? Buy(ChequeTask task,
                                CorrectionDocumentType? provenOperation = default)
        {
            // Null FiscalTags and null entries count as having no tag.
            var tags = task.FiscalTags?
                .Where(x => x != null && x.Code == OperationTag).ToArray();
            if (tags != null && tags.Length != 0)
            {
                // Exactly one tag is allowed, its value must be digits only, because
                // NumberStyles.None rejects signs and spaces, and the number must be a defined
                // enum value.
                Need(tags.Length == 1 &&
                     int.TryParse(tags[0].Value, NumberStyles.None,
                         CultureInfo.InvariantCulture, out var declared) &&
                     Enum.IsDefined(typeof(CorrectionDocumentType), declared),
                     "preview_cheque_operation_invalid");
                var declaredOperation = (CorrectionDocumentType)int.Parse(
                    tags[0].Value, CultureInfo.InvariantCulture);
                // A passed-in operation that differs from the tag is a conflict.
                Need(!provenOperation.HasValue ||
                     provenOperation == declaredOperation,
                    "preview_cheque_operation_conflict");
                provenOperation = declaredOperation;
            }
            if (!provenOperation.HasValue) return null;

            // Return operations must come with IsRefund true, and all other operations with
            // IsRefund false.
            Need((provenOperation ==
                    CorrectionDocumentType.IncomeReturn ||
                 provenOperation ==
                    CorrectionDocumentType.OutgoReturn) == task.IsRefund,
                 "preview_cheque_operation_conflict");
            // Example: OutgoReturn on a refund task gives true, and IncomeReturn gives false.
            return provenOperation ==
                    CorrectionDocumentType.Outgo ||
                   provenOperation ==
                    CorrectionDocumentType.OutgoReturn;
        }

        /// <summary>
        /// Gives "True", "False" or "unknown-operation"; inconsistencies still throw from Buy.
        /// </summary>
        public static string Fingerprint(ChequeTask task,
                                         CorrectionDocumentType? provenOperation = default) =>
            Buy(task, provenOperation)?.ToString() ?? "unknown-operation";

        private static void Need(bool value, string reason)
        {
            if (!value) throw new InvalidOperationException(reason);
        }
    }
}
