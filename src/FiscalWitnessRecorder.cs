/*
 * Records before and after evidence about a cheque task into a FiscalWitnessJournal keyed by
 * device id and task id. Before builds a "before" snapshot, binds it to the given past order and
 * stores it. After reads the stored record and builds an "after" snapshot, which for some refunds
 * it may replace with a re-rendered one. It binds an original order only when exactly one distinct
 * earlier binding matches, then adds result metadata and stores the snapshot. Both run inside
 * Capture, so any failure, including a missing device or task id, becomes a logged warning instead
 * of an exception.
 */
using System;
using System.Linq;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;

namespace ZenraLor.Loyalty {
    internal sealed class FiscalWitnessRecorder {
        /// <summary>
        /// Above these sizes, or with null entries, EvidenceOf marks the capture incomplete and
        /// computes no fingerprint.
        /// </summary>
        private const int MaxRows = 1000;
        private const int MaxIds = 100;
        private const int MaxPayments = 100;
        private readonly FiscalWitnessJournal journal;
        private readonly Action<string> warn;
        /// <summary>
        /// Optional; when null, both phases pass a null operation to the shape and fingerprint
        /// checks.
        /// </summary>
        private readonly Func<ChequeTask, Guid?, CorrectionDocumentType?> operationProof;

        public FiscalWitnessRecorder(string directory, Action<string> warn,
            Func<ChequeTask, Guid?, CorrectionDocumentType?> operationProof = null) {
            journal = new FiscalWitnessJournal(directory);
            this.warn = warn;
            this.operationProof = operationProof;
        }
        /// <summary>
        /// pastOrder becomes the original order through Bind, so a null or empty value leaves a
        /// sale bound to its own order and a refund marked incomplete.
        /// </summary>
        public void Before(ChequeTask task, Guid? device, Guid? pastOrder) {
            Capture(device, task?.Id, () => {
                var evidence = EvidenceOf(task, "before",
                    operationProof?.Invoke(task, device));
                Bind(evidence, pastOrder);
                journal.Observe(Device(device), TaskId(task), evidence);
            });
        }
        public void After(ChequeTask task, PostResult result, Guid? device) {
            Capture(device, task?.Id, () => {
                var deviceId = Device(device); var taskId = TaskId(task);
                // Null when nothing was observed earlier for this device and task;
                // corroboratingOriginals is then null and no original order is bound.
                var before = journal.Read(deviceId, taskId);
                var operation = operationProof?.Invoke(task, device);
                var evidence = EvidenceOf(task, "after", operation);
                // Without operation proof, this branch can swap in evidence rendered as a Sell
                // operation. That applies only to refunds whose every sale has a product id, and
                // only when the earlier record is clean and has exactly one binding.
                if (operation == null && task.IsRefund && task.Sales != null) {
                    var salesHaveProducts = task.Sales.All(
                        x => x != null && x.ProductId != Guid.Empty);
                    if (salesHaveProducts && before != null && before.BeforeCount > 0 &&
                        before.Bindings.Count == 1 && !before.Conflict &&
                        !before.HasUnknown && !before.HistoryTruncated &&
                        !before.CountsSaturated) {
                        var binding = before.Bindings[0].Value;
                        // The same task rendered with Sell forced as the operation; the checks
                        // below compare it against the stored binding.
                        var rendered = EvidenceOf(task, "after",
                            CorrectionDocumentType.Sell);
                        // Require one unchanged nonzero-count binding for the
                        // complete capture, then correlate its self-contained
                        // refund evidence with the task being printed.
                        if (binding.IsRefund &&
                            binding.OriginalOrderId.HasValue &&
                            binding.OriginalOrderId != Guid.Empty &&
                            (binding.ReturnOrderId ?? binding.OriginalOrderId) == task.OrderId &&
                            !binding.CaptureIncomplete &&
                            (binding.CashRefundShape == true ||
                                binding.BankRefundShape == true) &&
                            rendered.TaskOrderId == binding.TaskOrderId &&
                            rendered.IsRefund == binding.IsRefund &&
                            binding.Fingerprint != null &&
                            rendered.Fingerprint == binding.Fingerprint) {
                            evidence = rendered;
                        }
                    }
                }
                // Keeps earlier bindings whose order, fingerprint and refund flag all match this
                // evidence. Their original ids are deduplicated, so repeated observations of one
                // original count once.
                var corroboratingOriginals = before?.Bindings
                    .Where(x => x.Value.TaskOrderId == evidence.TaskOrderId &&
                        x.Value.Fingerprint != null &&
                        x.Value.Fingerprint == evidence.Fingerprint &&
                        x.Value.IsRefund == evidence.IsRefund)
                    .Select(x => x.Value.OriginalOrderId).Distinct().ToArray();
                // Exactly one distinct candidate is bound. None, or several such as originals A
                // and B both matching, pass null, so a refund then has no original and Bind marks
                // it incomplete.
                Bind(evidence, corroboratingOriginals != null &&
                    corroboratingOriginals.Length == 1
                        ? corroboratingOriginals[0] : null);
                // CashRegisterResult is tested with is, so its subclasses count as cash_register.
                // The other kinds need the exact type, so a subclass of OkResult falls to
                // other_post_result.
                evidence.ResultKind = result == null ? "missing" :
                    result is CashRegisterResult ? "cash_register" :
                    result.GetType() == typeof(OkResult) ? "ok_result" :
                    result.GetType() == typeof(PostResult) ? "post_result" : "other_post_result";
                evidence.Success = result?.Success;
                var cash = result as CashRegisterResult;
                if (cash != null) {
                    // Register metadata is kept only if it passes Digits or Number; rejected
                    // values become null and set MetadataRejected on the evidence.
                    evidence.DocumentNumber = Digits(cash.DocumentNumber?.ToString(
                        System.Globalization.CultureInfo.InvariantCulture), evidence);
                    evidence.DocumentSign = Digits(cash.DocumentSign, evidence);
                    evidence.FnSerialNumber = Digits(cash.FnSerialNumber, evidence);
                    evidence.Session = Number(cash.Session, evidence);
                    evidence.SaleNumber = Number(cash.SaleNumber, evidence);
                }
                // Observe returns the updated record; only anomalies are logged, and the log
                // carries flags, not document values.
                var observed = journal.Observe(deviceId, taskId, evidence);
                if (observed.Conflict || observed.HasUnknown || observed.HistoryTruncated) {
                    Log("fiscal-witness recorded; conflict=" + observed.Conflict +
                        "; unknown=" + observed.HasUnknown + "; truncated=" +
                        observed.HistoryTruncated);
                }
            });
        }
        /// <summary>
        /// Derives the order links. A sale for order X with no original gets Original X and no
        /// return id. A refund for order R with original A gets Original A and Return R. A refund
        /// with no usable original gets neither and is marked incomplete, as is any evidence with
        /// an empty task order id.
        /// </summary>
        private static void Bind(FiscalWitnessJournal.Evidence e, Guid? original) {
            e.OriginalOrderId = original.HasValue && original != Guid.Empty ? original :
                !e.IsRefund && e.TaskOrderId != Guid.Empty ? e.TaskOrderId : (Guid?)null;
            e.ReturnOrderId = e.IsRefund && e.OriginalOrderId.HasValue && e.TaskOrderId != Guid.Empty &&
                e.OriginalOrderId != e.TaskOrderId ? e.TaskOrderId : (Guid?)null;
            // The |= keeps an incomplete mark set earlier by EvidenceOf.
            e.CaptureIncomplete |= e.TaskOrderId == Guid.Empty ||
                (e.IsRefund && !e.OriginalOrderId.HasValue);
        }
        /// <summary>
        /// Throws when the task is null; callers run inside Capture, which turns that into a
        /// warning.
        /// </summary>
        private FiscalWitnessJournal.Evidence EvidenceOf(ChequeTask task, string phase, CorrectionDocumentType? operation) {
            if (task == null) throw new InvalidOperationException("fiscal_witness_task_missing");
            var e = new FiscalWitnessJournal.Evidence {
                Phase = phase,
                TaskOrderId = task.OrderId,
                IsRefund = task.IsRefund,
                CashPayment = task.CashPayment,
                ResultSum = task.ResultSum
            };
            // A failed shape check only clears its flag; it never throws out of the recorder.
            try { NativeCashReturn.RequireCashTask(task, operation); e.CashRefundShape = true; }
            catch (Exception) { e.CashRefundShape = false; }
            // BankRefundShape is set true before the single card payment is read, so if that read
            // throws, the catch resets it to false and BankPayment stays unset.
            try {
                NativeCashReturn.RequireBankTask(task, operation);
                e.BankRefundShape = true;
                e.BankPayment = task.CardPayments.Single().Sum;
            } catch (Exception) { e.BankRefundShape = false; }
            // Any oversized or null collection skips the fingerprint, so such evidence can never
            // match a stored binding by fingerprint.
            if (task.Sales == null || task.Sales.Count > MaxRows ||
                task.CardPayments == null || task.CardPayments.Count > MaxPayments ||
                task.CardPayments.Any(x => x == null) || task.PrepaymentIds == null ||
                task.PrepaymentIds.Count > MaxIds || task.Sales.Any(x => x == null ||
                    (x.OrderItemIds != null && x.OrderItemIds.Count > MaxIds)))
                e.CaptureIncomplete = true;
            else {
                // A refund uses the return fingerprint unless ChequeOperationKind.Buy returns
                // true; a null answer counts as false.
                var useReturnFingerprint = task.IsRefund &&
                    !ChequeOperationKind.Buy(task, operation).GetValueOrDefault();
                // Card sums are formatted invariantly and sorted before joining, so the same
                // payments in another order give the same digest; the prefix is part of the hashed
                // text.
                e.Fingerprint = FiscalWitnessJournal.Digest(
                    "fiscal-witness-v1|" + (useReturnFingerprint
                        ? NativeCashReturn.ReturnFingerprint(task, operation)
                        : NativeCashReturn.Fingerprint(task, operation)) + "|" +
                    string.Join(";", task.CardPayments.Select(
                        x => Convert.ToString(x.Sum,
                            System.Globalization.CultureInfo.InvariantCulture))
                        .OrderBy(x => x)));
            }
            return e;
        }
        /// <summary>
        /// Rejects null and empty ids so journal keys are always real device ids; the exception is
        /// caught by Capture.
        /// </summary>
        private static Guid Device(Guid? device) {
            if (!device.HasValue || device == Guid.Empty)
                throw new InvalidOperationException("fiscal_witness_device_missing");
            return device.Value;
        }
        /// <summary>
        /// The same rule for the task id; a null task also fails here.
        /// </summary>
        private static Guid TaskId(ChequeTask task) {
            if (task == null || !task.Id.HasValue || task.Id == Guid.Empty)
                throw new InvalidOperationException("fiscal_witness_task_id_missing");
            return task.Id.Value;
        }
        /// <summary>
        /// Accepts 1 to 32 ASCII digits, so "00123" is kept unchanged. "", "12a" or a 33-digit
        /// value returns null and sets MetadataRejected, while null returns null without the flag.
        /// </summary>
        private static string Digits(string value, FiscalWitnessJournal.Evidence evidence) {
            if (value == null) return null;
            if (value.Length > 0 && value.Length <= 32 && value.All(c => c >= '0' && c <= '9'))
                return value;
            evidence.MetadataRejected = true;
            return null;
        }
        /// <summary>
        /// Negative values become null and set MetadataRejected; null and zero pass through.
        /// </summary>
        private static int? Number(int? value, FiscalWitnessJournal.Evidence evidence) {
            if (value.HasValue && value.Value < 0) { evidence.MetadataRejected = true; return null; }
            return value;
        }
        /// <summary>
        /// The warning carries only the device, the task id and the exception type name, never the
        /// message.
        /// </summary>
        private void Capture(Guid? device, Guid? task, Action action) {
            try { action(); }
            catch (Exception ex) {
                Log("fiscal-witness unavailable; device=" + device + "; task=" + task +
                    "; error_type=" + ex.GetType().Name);
            }
        }
        /// <summary>
        /// Exceptions from the warn callback are swallowed so logging can never break the caller.
        /// </summary>
        private void Log(string message) { try { warn?.Invoke(message); } catch (Exception) { } }
    }
}
