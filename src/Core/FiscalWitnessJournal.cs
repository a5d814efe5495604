/*
 * Keeps one JSON record per device and task pair that tallies before-phase and after-phase fiscal
 * evidence. Observe validates the evidence, then takes an in-process monitor and an exclusive lock
 * file. It reads or creates the record, deduplicates by serialized form, updates counters and the
 * success, unknown and conflict flags, and writes the record back atomically. Read and ReadAll
 * apply the same size, schema and variant limits that writing enforces, and reaching MaxRecords
 * leaves a capacity.reached marker that makes ReadAll fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Threading;
namespace ZenraLor.Loyalty.Core {
    public sealed class FiscalWitnessJournal {
        /// <summary>
        /// These limits cap the number of record files, the distinct entries kept in each phase
        /// list, and the UTF-8 size of a record file on both write and read.
        /// </summary>
        public const int MaxRecords = 10000;
        public const int MaxVariants = 16;
        public const int MaxRecordBytes = 32768;
        /// <summary>
        /// Static, so it serializes Observe across every journal instance in the process;
        /// journal.lock covers other processes.
        /// </summary>
        private static readonly object WriteGate = new object();
        private readonly string directory;
        [DataContract] public sealed class Evidence {
            [DataMember] public string Phase; [DataMember] public string Fingerprint; [DataMember] public string ResultKind;
            [DataMember] public System.Guid TaskOrderId; [DataMember] public System.Guid? OriginalOrderId; [DataMember] public System.Guid? ReturnOrderId;
            [DataMember] public bool IsRefund; [DataMember] public bool CaptureIncomplete; [DataMember] public bool MetadataRejected;
            [DataMember] public bool? Success; [DataMember] public decimal? CashPayment; [DataMember] public decimal? BankPayment; [DataMember] public decimal? ResultSum;
            [DataMember] public bool? CashRefundShape; [DataMember] public bool? BankRefundShape;
            [DataMember] public string DocumentNumber; [DataMember] public string DocumentSign; [DataMember] public string FnSerialNumber;
            [DataMember] public int? Session; [DataMember] public int? SaleNumber;
        }
        [DataContract] public sealed class Seen { [DataMember] public Evidence Value; [DataMember] public long Count; [DataMember] public System.DateTime FirstUtc; }
        [DataContract] public sealed class Record {
            [DataMember] public int Schema; [DataMember] public System.Guid Device; [DataMember] public System.Guid Task;
            [DataMember] public List<Seen> Bindings; [DataMember] public List<Seen> Results;
            [DataMember] public long BeforeCount; [DataMember] public long AfterCount; [DataMember] public long OverflowCount;
            [DataMember] public bool HasReportedSuccess; [DataMember] public bool HasReportedFailure; [DataMember] public bool HasUnknown; [DataMember] public bool Conflict;
            [DataMember] public bool HistoryTruncated; [DataMember] public bool CountsSaturated;
            [DataMember] public Evidence FirstReportedSuccess; [DataMember] public Evidence FirstFiscalSuccess; [DataMember] public System.DateTime LastUtc;
        }
        public FiscalWitnessJournal(string directory) { this.directory = directory; }
        public Record[] ReadAll() {
            // The marker is checked first, so once capacity was reached, listing keeps failing
            // even after files are removed.
            if (File.Exists(Path.Combine(directory, "capacity.reached"))) throw new IOException("fiscal_witness_capacity");
            if (!Directory.Exists(directory)) return new Record[0];
            var files = Directory.GetFiles(directory, "*.fiscal-witness");
            if (files.Length >= MaxRecords) throw new IOException("fiscal_witness_capacity");
            // Names are the device and task GUIDs joined by dots, as PathFor builds them. A file
            // that vanishes between listing and reading makes Read return null, and the listing
            // then throws.
            return files.Select(p => { var parts = Path.GetFileName(p).Split('.');
                return Read(System.Guid.ParseExact(parts[0], "N"), System.Guid.ParseExact(parts[1], "N")) ?? throw new InvalidDataException("fiscal_witness_missing"); }).ToArray();
        }
        public Record Read(System.Guid device, System.Guid task) {
            string path = PathFor(device, task);
            if (!File.Exists(path)) return null;
            Record record;
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (var r = new StreamReader(s, Encoding.UTF8)) {
                if (s.Length > MaxRecordBytes) throw new InvalidDataException("fiscal_witness_size");
                record = Json.Read<Record>(r.ReadToEnd());
            }
            // The identity stored inside must match the one encoded in the file name, so a record
            // copied under another name is rejected.
            if (record.Schema != 1 || record.Device != device || record.Task != task || record.Bindings == null || record.Results == null
                || record.Bindings.Count > MaxVariants || record.Results.Count > MaxVariants) throw new InvalidDataException("fiscal_witness_invalid");
            return record;
        }
        public Record Observe(System.Guid device, System.Guid task, Evidence evidence) {
            // Every field is validated before any lock or write. Document fields must be 1 to 32
            // ASCII digits or null, and Session and SaleNumber must be null or non-negative.
            if (evidence == null || (evidence.Phase != "before" && evidence.Phase != "after") || evidence.Fingerprint != null
                && (evidence.Fingerprint.Length != 64 || evidence.Fingerprint.Any(c => !System.Uri.IsHexDigit(c))) || !Safe(evidence.DocumentNumber) || !Safe(evidence.DocumentSign) || !Safe(evidence.FnSerialNumber)
                || evidence.Session < 0 || evidence.SaleNumber < 0 || evidence.ResultKind != null && evidence.ResultKind != "cash_register" && evidence.ResultKind != "ok_result"
                && evidence.ResultKind != "post_result" && evidence.ResultKind != "missing" && evidence.ResultKind != "other_post_result") throw new InvalidDataException("fiscal_witness_invalid");
            var path = PathFor(device, task);
            Directory.CreateDirectory(directory);
            // Waits at most one second for other threads, then throws rather than blocking.
            if (!Monitor.TryEnter(WriteGate, 1000)) throw new IOException("fiscal_witness_busy");
            try {
                // Held with FileShare.None across the read, update and write, so another process
                // using the same directory cannot interleave.
                using (new FileStream(Path.Combine(directory, "journal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    var r = Read(device, task);
                    if (r == null) {
                        // Only new records count against the cap, and enumeration stops at
                        // MaxRecords names. With 10000 files present, the marker is written and
                        // the call throws, while existing records can still be updated.
                        if (Directory.EnumerateFiles(directory, "*.fiscal-witness").Take(MaxRecords).Count() >= MaxRecords) {
                            Atomic(Path.Combine(directory, "capacity.reached"), "capacity_exceeded");
                            throw new IOException("fiscal_witness_capacity");
                        }
                        r = new Record { Schema = 1, Device = device, Task = task, Bindings = new List<Seen>(), Results = new List<Seen>() };
                    }
                    // The JSON round trip detaches stored evidence from the caller's object. Wire
                    // is the canonical form used for both deduplication and the conflict checks.
                    var copy = Json.Read<Evidence>(Json.Write(evidence));
                    var items = copy.Phase == "before" ? r.Bindings : r.Results;
                    var wire = Json.Write(copy);
                    var existing = items.SingleOrDefault(x => Json.Write(x.Value) == wire);
                    // Identical evidence only bumps its count. A seventeenth distinct variant is
                    // not stored; it sets HistoryTruncated and adds to OverflowCount, yet the flag
                    // updates below still apply to it.
                    if (existing != null) existing.Count = Increment(existing.Count, r);
                    else if (items.Count < MaxVariants) items.Add(new Seen { Value = copy, Count = 1, FirstUtc = System.DateTime.UtcNow });
                    else { r.HistoryTruncated = true; r.OverflowCount = Increment(r.OverflowCount, r); }
                    if (copy.Phase == "after") {
                        // True and false set the reported flags. A null result, a kind other than
                        // cash_register, or incomplete document data marks the record unknown.
                        r.AfterCount = Increment(r.AfterCount, r); r.HasReportedSuccess |= copy.Success == true; r.HasReportedFailure |= copy.Success == false;
                        r.HasUnknown |= copy.Success == null || copy.ResultKind != "cash_register" || !Complete(copy);
                        if (copy.Success == true && r.FirstReportedSuccess == null) r.FirstReportedSuccess = copy;
                        if (copy.Success == true && Complete(copy) && r.FirstFiscalSuccess == null) r.FirstFiscalSuccess = copy;
                        // Any stored result whose serialized form differs from this one flags a
                        // conflict, so two different after-phase reports for one task always
                        // conflict.
                        r.Conflict |= r.Results.Any(x => Json.Write(x.Value) != wire);
                    } else r.BeforeCount = Increment(r.BeforeCount, r);
                    var all = r.Bindings.Concat(r.Results).Select(x => x.Value).ToArray();
                    // All stored variants in both phases must agree on task order, refund flag and
                    // fingerprint. Original order ids are compared only when both sides have one.
                    r.Conflict |= all.Any(x => x.TaskOrderId != copy.TaskOrderId || x.IsRefund != copy.IsRefund || x.Fingerprint != copy.Fingerprint
                        || x.OriginalOrderId.HasValue && copy.OriginalOrderId.HasValue && x.OriginalOrderId != copy.OriginalOrderId);
                    r.HasUnknown |= copy.Fingerprint == null || copy.CaptureIncomplete;
                    r.LastUtc = System.DateTime.UtcNow;
                    // Written after all updates. If the serialized record exceeds MaxRecordBytes,
                    // Atomic throws before creating a temp file, so the previous file stays
                    // untouched.
                    Atomic(path, Json.Write(r));
                    return r;
                }
            } finally { Monitor.Exit(WriteGate); }
        }
        /// <summary>
        /// Fiscal success needs a cash_register result with metadata not rejected and
        /// DocumentNumber, DocumentSign, FnSerialNumber, Session and SaleNumber all present.
        /// </summary>
        public static bool Complete(Evidence e) => e.ResultKind == "cash_register" && !e.MetadataRejected && e.DocumentNumber != null && e.DocumentSign != null
            && e.FnSerialNumber != null && e.Session.HasValue && e.SaleNumber.HasValue;
        private static bool Safe(string s) => s == null || (s.Length > 0 && s.Length <= 32 && s.All(c => c >= '0' && c <= '9'));
        /// <summary>
        /// Saturates at long.MaxValue instead of overflowing and records this in CountsSaturated on
        /// the record passed in.
        /// </summary>
        private static long Increment(long value, Record record) { if (value == long.MaxValue) { record.CountsSaturated = true; return value; } return value + 1; }
        private string PathFor(System.Guid device, System.Guid task) {
            if (device == System.Guid.Empty || task == System.Guid.Empty) throw new InvalidDataException("fiscal_witness_identity_missing");
            return Path.Combine(directory, device.ToString("N") + "." + task.ToString("N") + ".fiscal-witness");
        }
        private static void Atomic(string path, string value) {
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > MaxRecordBytes) throw new InvalidDataException("fiscal_witness_size");
            // The random temp name opened with CreateNew never reuses a leftover file, and its
            // .tmp suffix keeps it out of the record listing.
            var tmp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            // The finally step removes the temp file when the write or the swap fails; after a
            // successful swap the temp file no longer exists.
            try {
                // Flush(true) pushes the bytes to disk before the temp file replaces the record or
                // is moved into its place.
                using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(bytes, 0, bytes.Length); s.Flush(true); }
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Returns lowercase hex of SHA-256, 64 characters long, which is the fingerprint format
        /// Observe accepts.
        /// </summary>
        public static string Digest(string text) { using (var h = SHA256.Create()) return System.BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
    }
}
