/*
 * Guards owned-item preview returns with a directory of claim files, one per return attempt.
 * Authorize checks that an invoking attempt's rows match the cheque task's sales one to one and
 * that the cash payment equals their sum. Then, holding an in-process lock and an exclusive lock
 * file, it refuses a duplicate attempt or task and writes a claim holding the task's return
 * fingerprint. ProvenOperation later reads the claims back and reports Return only when exactly
 * one claim matches the task and device and its fingerprint equals the task's current one. Every
 * failed check throws OperationCanceledException carrying a reason code.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api.Data.Device.Tasks;

namespace ZenraLor.Loyalty {
    /// <summary>Records one claim per owned-item return attempt that its cheque is a return, and
    /// later confirms that cheque's operation from the claim.</summary>
    internal sealed class PreviewReturnPolicy {
        /// <summary>
        /// Static, so every instance in the process shares one lock; the claims.lock file in
        /// Authorize covers other processes.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Caps both the rows in one attempt and the number of claim files in the directory.
        /// </summary>
        private const int MaxClaims = 1000;
        /// <summary>
        /// Upper bound on one serialized claim, checked on write and again before a file is read
        /// back.
        /// </summary>
        private const int MaxClaimBytes = 64 * 1024;
        private readonly string directory;
        public PreviewReturnPolicy(string directory) {
            this.directory = directory;
            // Created up front so ReadAll and the lock file can rely on the directory; an existing
            // directory is not an error.
            Directory.CreateDirectory(directory);
        }
        public void Authorize(OwnedItemReturn.Record attempt, ChequeTask task, Guid device) {
            // Only an attempt in the "invoking" stage with a non-empty attempt id, original order
            // id and device id may be claimed.
            Need(attempt != null && attempt.Stage == "invoking" && attempt.Id != Guid.Empty &&
                attempt.Order != Guid.Empty && device != Guid.Empty, "preview_owned_invocation_missing");
            var rows = attempt.Rows;
            // Rows need positive quantity and cash and distinct markers, so each row pairs with
            // exactly one sale below; two rows sharing a marker give Distinct().Count() of 1
            // against Length 2 and fail.
            Need(rows != null && rows.Length > 0 && rows.Length <= MaxClaims && rows.All(r =>
                r != null && r.Marker != Guid.Empty && r.Quantity > 0m && r.Cash > 0m) &&
                rows.Select(r => r.Marker).Distinct().Count() == rows.Length, "preview_owned_rows_invalid");
            // The task must belong to a different order than the original and have one sale per
            // row, each bound to a single order item, and every row must match exactly one sale on
            // marker, amount and sum.
            Need(task != null && task.OrderId != attempt.Order && task.Sales != null && task.Sales.Count == rows.Length &&
                task.Sales.All(s => s != null && s.OrderItemIds != null && s.OrderItemIds.Count == 1) && rows.All(r =>
                task.Sales.Count(s => s.OrderItemIds.Single() == r.Marker && s.Amount == r.Quantity && s.Sum == r.Cash) == 1),
                "preview_owned_exact_markers_required");
            NativeCashReturn.RequireCashTask(task, null);
            // Example: rows with cash 3.50 and 6.50 require a task cash payment of exactly 10.00.
            Need(task.CashPayment == rows.Sum(r => r.Cash), "preview_owned_cash_mismatch");
            // This fingerprint is the one ProvenOperation compares against, so it later reports
            // Return only while the fingerprint computed for the task still equals it.
            var claim = new Claim { Attempt = attempt.Id, Original = attempt.Order, Task = task.Id.Value, Device = device,
                Fingerprint = NativeCashReturn.ReturnFingerprint(task, CorrectionDocumentType.Return) };
            // FileShare.None makes the lock file exclusive, so another process opening it at the
            // same time gets an IOException; the read, checks and write all happen while both
            // locks are held.
            lock (Gate) using (new FileStream(Path.Combine(directory, "claims.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                var claims = ReadAll();
                Need(claims.Length < MaxClaims, "preview_return_claim_capacity");
                // One claim per attempt and one per task, so a second dispatch of either is
                // refused.
                Need(!claims.Any(c => c.Attempt == claim.Attempt || c.Task == claim.Task), "preview_return_already_dispatched");
                var bytes = Encoding.UTF8.GetBytes(Json.Write(claim));
                Need(bytes.Length <= MaxClaimBytes, "preview_return_claim_size");
                // The claim is written beside its name and moved into place whole, so a reader in
                // another process never sees a partial claim. The move fails if the file already
                // exists, which backs up the duplicate check. Flush(true) pushes the bytes to disk
                // before the move.
                var path = Path.Combine(directory, claim.Attempt.ToString("N") + ".preview-return");
                using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                File.Move(path + ".tmp", path);
            }
        }
        /// <summary>
        /// Returns null when the task has no id, the device is missing or empty, no claim matches,
        /// or the fingerprint differs; only more than one matching claim throws.
        /// </summary>
        public CorrectionDocumentType? ProvenOperation(ChequeTask task, Guid? device) {
            if (task?.Id == null || device == null || device.Value == Guid.Empty) return null;
            lock (Gate) {
                // Claims are matched on both task and device, so the same task on another device
                // proves nothing.
                var claims = ReadAll().Where(c => c.Task == task.Id.Value && c.Device == device.Value).ToArray();
                Need(claims.Length <= 1, "preview_return_claim_ambiguous");
                if (claims.Length == 0) return null;
                return claims[0].Fingerprint == NativeCashReturn.ReturnFingerprint(task, CorrectionDocumentType.Return) ? (CorrectionDocumentType?)CorrectionDocumentType.Return : null;
            }
        }
        /// <summary>
        /// The original order must be identified, and an owned original passes only when
        /// invokingManagedFull is true; otherwise the reason code points to the owned command.
        /// </summary>
        public static void RequireTracked(bool knownOriginal, bool ownedOriginal, bool invokingManagedFull) {
            Need(knownOriginal, "preview_return_original_identity_missing");
            Need(!ownedOriginal || invokingManagedFull, "preview_return_use_owned_command");
        }
        private Claim[] ReadAll() {
            // Only finished claim files match this pattern; leftover .tmp files are ignored.
            var files = Directory.GetFiles(directory, "*.preview-return");
            Need(files.Length <= MaxClaims, "preview_return_claim_capacity");
            return files.Select(path => {
                // The size is checked before reading, so an oversized file is never loaded.
                Need(new FileInfo(path).Length <= MaxClaimBytes, "preview_return_claim_size");
                var claim = Json.Read<Claim>(File.ReadAllText(path));
                // The file name must equal the attempt id in N format, the name Authorize writes,
                // so a renamed or copied claim counts as corrupt.
                Need(claim != null && claim.Attempt != Guid.Empty && claim.Original != Guid.Empty && claim.Task != Guid.Empty &&
                    claim.Device != Guid.Empty && !string.IsNullOrEmpty(claim.Fingerprint) &&
                    Path.GetFileNameWithoutExtension(path) == claim.Attempt.ToString("N"), "preview_return_claim_corrupt");
                return claim;
            }).ToArray();
        }
        /// <summary>
        /// Every failure surfaces as OperationCanceledException whose message is the reason code.
        /// </summary>
        private static void Need(bool valid, string reason) { if (!valid) throw new OperationCanceledException(reason); }
        /// <summary>
        /// Serialized through Json into each claim file; Original records the order the return is
        /// for.
        /// </summary>
        [DataContract] private sealed class Claim {
            [DataMember] public Guid Attempt;
            [DataMember] public Guid Original;
            [DataMember] public Guid Task;
            [DataMember] public Guid Device;
            [DataMember] public string Fingerprint;
        }
    }
}
