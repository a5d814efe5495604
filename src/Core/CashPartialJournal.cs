/*
 * Keeps one JSON record per cheque task in a directory, following a cash return through the stages
 * "invoking", "confirmed" and "queued". Begin checks the refund request against the task and order
 * and writes an "invoking" record. Confirm moves it to "confirmed" once the device and fingerprint
 * match, and Queued moves it on to "queued". RequireFreshCheque, BlocksRemoval and PastEvidence
 * read the records back to decide whether a cheque may start, an order may be removed, or
 * past-order refund evidence can be reused. Every read rescans all files, and every write replaces
 * the file for its task.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    public sealed class CashPartialJournal
    {
        /// <summary>
        /// Each record lives in this directory as "&lt;task in N format&gt;.cash-return"; the
        /// constructor creates the directory if it is absent.
        /// </summary>
        readonly string directory;
        public CashPartialJournal(string directory)
        {
            this.directory = directory;
            Directory.CreateDirectory(directory);
        }
        /// <summary>
        /// Parses every file ending in ".cash-return". Save's temporary files end in ".tmp", so
        /// this pattern does not match them.
        /// </summary>
        public Record[] ReadAll() => Directory.GetFiles(directory, "*.cash-return")
            .Select(p => Json.Read<Record>(File.ReadAllText(p))).ToArray();
        /// <summary>
        /// Files are named by task, so normally at most one matches; SingleOrDefault throws if two
        /// records carry the same Task value.
        /// </summary>
        public Record Read(Guid task) => ReadAll().SingleOrDefault(x => x.Task == task);
        /// <summary>
        /// Any existing record means this cheque was already started. A confirmed or queued record
        /// is reported as already confirmed, and any other stage (such as "invoking") requires
        /// reconciliation.
        /// </summary>
        public void RequireFreshCheque(Guid task)
        {
            var previous = Read(task);
            if (previous == null) return;
            throw new InvalidOperationException(previous.Stage == "confirmed" || previous.Stage == "queued"
                ? "cash_return_cheque_already_confirmed" : "cash_return_requires_reconciliation");
        }
        /// <summary>
        /// With no attempts for the order, nothing blocks. With attempts, an order not known to be
        /// non-closed is always blocked, while a known non-closed order is blocked only by an
        /// attempt that is neither confirmed nor queued. For example, a single "queued" attempt
        /// blocks only when knownNonClosedOrder is false.
        /// </summary>
        public bool BlocksRemoval(Guid order, bool knownNonClosedOrder)
        {
            var attempts = ReadAll().Where(x => x.Order == order).ToArray();
            if (attempts.Length == 0) return false;
            return knownNonClosedOrder
                ? attempts.Any(x => x.Stage != "confirmed" && x.Stage != "queued")
                : true;
        }
        public void Begin(Guid order, Guid task, Guid device, string fingerprint, RuleRefundRequest request, Guid? nativeOrder = null)
        {
            // The request must carry source id "cheque:" plus the task, key "rf:" plus the task,
            // and a cumulative order id equal to this order, all with GUIDs in N format.
            if (request == null || request.SourceRefundId != "cheque:" + task.ToString("N") ||
                request.Key != "rf:" + task.ToString("N") || request.Cumulative?.OrderId != order.ToString("N"))
                throw new InvalidOperationException("cash_return_request_mismatch");
            RequireFreshCheque(task);
            // Because && binds tighter than ||, a prior record for the order blocks in two cases:
            // when it is not queued, or when it is queued, a nativeOrder differing from order was
            // passed, and the prior record has that same NativeOrder.
            if (task == Guid.Empty || device == Guid.Empty || ReadAll().Any(x => x.Order == order &&
                    (x.Stage != "queued" || nativeOrder.HasValue && nativeOrder != order &&
                        x.NativeOrder == nativeOrder)))
                throw new InvalidOperationException("cash_return_requires_reconciliation");
            // The request is stored as serialized JSON text so PastEvidence can compare a rebuilt
            // request against it string for string.
            Save(new Record { Order = order, Task = task, Device = device, NativeOrder = nativeOrder,
                Fingerprint = fingerprint, Request = Json.Write(request), Stage = "invoking" });
        }
        /// <summary>
        /// Accepts only a settled or refunded server state whose order, quote and settlement ids
        /// all match, and whose settlement id parses as a non-empty GUID.
        /// </summary>
        public static void RequireSettlement(RuleOrderState server, string order, string quote)
        {
            if (server == null || (server.State != "settled" && server.State != "refunded") ||
                server.OrderId != order || server.Quote?.Id != quote ||
                server.Settlement == null || server.Settlement.OrderId != order ||
                server.Settlement.QuoteId != quote || !Guid.TryParse(server.Settlement.Id, out Guid settlement) ||
                settlement == Guid.Empty)
                throw new InvalidOperationException("return_settlement_not_acknowledged");
        }
        /// <summary>
        /// Records are matched to the sale by order id in N format. SingleOrDefault throws if more
        /// than one record for the order points at this source as a distinct native order.
        /// </summary>
        public RuleRefundRequest PastEvidence(RuleSettlementInput sale, Guid source,
            PastCashRefund.Line[] items, decimal payment, RuleRefundRequest[] history)
        {
            var orderRecords = ReadAll().Where(x => x.Order.ToString("N") == sale.OrderId).ToArray();
            var native = orderRecords.SingleOrDefault(x => x.NativeOrder == source && x.NativeOrder != x.Order);
            if (native != null)
            {
                if (native.Stage != "confirmed" && native.Stage != "queued")
                    throw new InvalidOperationException("cash_return_requires_reconciliation");
                var saved = Json.Read<RuleRefundRequest>(native.Request);
                // The replay uses the stored task as its source and adds the saved request to
                // history only when history lacks its SourceRefundId, so it is never counted
                // twice.
                var replayed = PastCashRefund.Build(sale, native.Task, items, payment,
                    history.Any(x => x.SourceRefundId == saved.SourceRefundId) ? history : history.Concat(new[] { saved }), "cheque");
                // The saved request is returned only if rebuilding from current inputs gives
                // identical JSON; any difference in items, payment or history is a conflict.
                if (Json.Write(replayed) != native.Request) throw new InvalidOperationException("cash_return_evidence_conflict");
                return saved;
            }
            // Without a native match, every earlier record for the order must be queued before
            // fresh "past" evidence is built from the source.
            if (orderRecords.Any(x => x.Stage != "queued")) throw new InvalidOperationException("cash_return_requires_reconciliation");
            return PastCashRefund.Build(sale, source, items, payment, history, "past");
        }
        /// <summary>
        /// Fails if the intent is missing or the device or fingerprint differs. A failed result
        /// returns the record unchanged. Success advances only "invoking", so repeating it on a
        /// confirmed or queued record changes nothing.
        /// </summary>
        public Record Confirm(Guid task, Guid device, string fingerprint, bool success)
        {
            var existing = Read(task) ?? throw new InvalidOperationException("cash_return_intent_missing");
            if (existing.Device != device || existing.Fingerprint != fingerprint)
                throw new InvalidOperationException("cash_return_result_mismatch");
            if (!success) return existing;
            if (existing.Stage == "invoking") { existing.Stage = "confirmed"; Save(existing); }
            return existing;
        }
        /// <summary>
        /// Accepts a record that is already queued, so repeating this call is harmless; an invoking
        /// or missing record is rejected.
        /// </summary>
        public void Queued(Guid task)
        {
            var existing = Read(task);
            if (existing == null || (existing.Stage != "confirmed" && existing.Stage != "queued"))
                throw new InvalidOperationException("cash_return_not_confirmed");
            existing.Stage = "queued";
            Save(existing);
        }
        /// <summary>
        /// Writes the full record to a ".tmp" sibling and flushes it to disk first. It then
        /// replaces the existing file, or moves the temporary file into place, so the
        /// ".cash-return" file is swapped in only after the complete record is written.
        /// </summary>
        void Save(Record record)
        {
            var final = Path.Combine(directory, record.Task.ToString("N") + ".cash-return");
            var tmp = final + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(Json.Write(record));
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(final)) File.Replace(tmp, final, null); else File.Move(tmp, final);
        }
        /// <summary>
        /// Serialized record. Stage holds one of the strings "invoking", "confirmed" or "queued",
        /// and Request holds the JSON text of the refund request.
        /// </summary>
        [DataContract]
        public sealed class Record
        {
            [DataMember] public Guid Order;
            [DataMember] public Guid? NativeOrder;
            [DataMember] public Guid Task;
            [DataMember] public Guid Device;
            [DataMember] public string Fingerprint;
            [DataMember] public string Request;
            [DataMember] public string Stage;
        }
    }
}
