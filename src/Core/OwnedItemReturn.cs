/*
 * Keeps a directory-backed journal of item return attempts, one JSON file per record, and moves
 * each record through the stages preparing, prepared, invoking, proven and completed, or to
 * rejected. Every mutating method goes through Change or Locked, which hold the in-process Gate
 * and an exclusive journal.lock file, reread the record from disk, apply the edit, run Validate
 * and write the file atomically. Two proof paths leave the invoking stage. Cash or bank returns
 * are proven by Match against a fiscal witness and an order snapshot. Bonus-only external returns
 * first store a callback and an event snapshot, and ProveExternal then checks a readback. Proven
 * records wait for the credit and completion acknowledgements before they are completed.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    public sealed class OwnedItemReturn
    {
        /// <summary>
        /// Shared by every instance, so all journals in one process serialize on one lock whatever
        /// their directory. Monitor locks are re-entrant, which lets Locked call Read and All while
        /// already holding it.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Holds the record files and journal.lock; the constructor creates it.
        /// </summary>
        readonly string directory;
        /// <summary>
        /// Values reported by the external payment callback. They are stored once, and any later
        /// callback is compared with them by serialized form.
        /// </summary>
        [DataContract] public sealed class ExternalCallback
        {
            [DataMember] public Guid? Original; [DataMember] public Guid Type;
            [DataMember] public Guid PointOfSale; [DataMember] public decimal Amount;
        }
        /// <summary>
        /// One persisted return attempt. Prepare, PrepareAck, Credit, CreditAck, Complete and
        /// CompleteAck hold serialized payloads or replies as strings and are parsed when needed.
        /// Stage must be one of the six names Validate accepts.
        /// </summary>
        [DataContract] public sealed class Record
        {
            [DataMember] public int Schema = 1; [DataMember] public Guid Id, Order, Section;
            [DataMember] public Guid PaymentType, RemovalType; [DataMember] public Guid? OrderType;
            [DataMember] public DateTime CreatedUtc; [DataMember] public string Stage;
            [DataMember] public string Prepare, PrepareAck, Credit, CreditAck, Complete, CompleteAck;
            [DataMember] public Row[] Rows; [DataMember] public OwnedReturnEvidence Proof;
            [DataMember] public bool OriginalBound; [DataMember] public bool NativeReturnConfirmed;
            [DataMember] public Snapshot Observed;
            [DataMember(EmitDefaultValue=false)] public ExternalCallback Callback;
            [DataMember(EmitDefaultValue=false)] public bool ExternalConflict;
            [DataMember(EmitDefaultValue=false)] public OwnedExternalReturnEvidence ExternalProof;
        }
        /// <summary>
        /// A returned line. Cash and Bonus are the amounts given back for Quantity units. When
        /// SourceQuantity is nonzero, the Source fields describe the original line, and Validate
        /// bounds the row against them.
        /// </summary>
        [DataContract] public sealed class Row
        {
            [DataMember] public Guid Marker, Product; [DataMember] public Guid? Size;
            [DataMember] public string Line; [DataMember] public string Kind;
            [DataMember] public decimal Quantity, Cash, Bonus;
            [DataMember(EmitDefaultValue=false)] public decimal SourceQuantity;
            [DataMember(EmitDefaultValue=false)] public decimal SourceGross;
            [DataMember(EmitDefaultValue=false)] public decimal SourceNet;
            [DataMember(EmitDefaultValue=false)] public decimal? SourcePrice;
        }
        /// <summary>
        /// An order as seen on the native side, either from an event (FromEvent) or from a later
        /// readback. OtherRows must be zero for any match to succeed.
        /// </summary>
        [DataContract] public sealed class Snapshot
        {
            [DataMember] public Guid Order, Section, OriginalOrder, Device;
            [DataMember] public Guid? OrderType;
            [DataMember] public bool Storned, Deleted, FromEvent;
            [DataMember(EmitDefaultValue=false)] public bool RowsUnavailable, ValueProjected;
            [DataMember] public int OtherRows; [DataMember] public NativeRow[] Rows;
        }
        /// <summary>
        /// A row of that order. The match checks expect IsMain to be false exactly for record rows
        /// whose Kind is modifier.
        /// </summary>
        [DataContract] public sealed class NativeRow
        {
            [DataMember] public Guid Marker, Product; [DataMember] public Guid? Size;
            [DataMember] public bool IsMain; [DataMember] public decimal Quantity, Cash;
        }
        /// <summary>
        /// An attempt is external when its prepare payload carries an External binding. Prepare is
        /// parsed again on every call.
        /// </summary>
        public static bool IsExternal(Record record)
        { return Json.Read<ReturnPrepare>(record.Prepare).External != null; }
        /// <summary>
        /// External returns give back only bonus, so their native amount is Bonus; other returns
        /// use Cash.
        /// </summary>
        public static decimal NativeAmount(Record record, Row row)
        { return IsExternal(record) ? row.Bonus : row.Cash; }
        /// <summary>
        /// Records the callback only while the record is invoking. A mismatch does not throw: it
        /// sets ExternalConflict and returns, so Change still validates and writes the flagged
        /// record, and MatchExternal later refuses it. An identical repeat callback leaves the
        /// record as it was. Example: rows with Bonus 100.00 and 50.00 need Amount 150.00.
        /// </summary>
        public Record ObserveExternalCallback(Guid id, Guid? original, Guid type,
            Guid pointOfSale, decimal amount)
        {
            return Change(id, "invoking", inner =>
            {
                var binding = Json.Read<ReturnPrepare>(inner.Prepare).External;
                // Throwing here aborts Change before Write, so a non-external record is left
                // untouched.
                Need(binding != null, "item_return_external_required");
                var next = new ExternalCallback { Original = original, Type = type,
                    PointOfSale = pointOfSale, Amount = amount };
                if (original != inner.Order || type.ToString() != binding.PaymentTypeId
                    || pointOfSale.ToString() != binding.PointOfSaleId
                    || amount != inner.Rows.Sum(x => x.Bonus)
                    || (inner.Callback != null && Json.Write(inner.Callback) != Json.Write(next))) {
                    inner.ExternalConflict = true; return;
                } inner.Callback = next;
            });
        }
        /// <summary>
        /// Stores the event snapshot of the native return. A snapshot that fails ExternalRows as an
        /// event, or that differs from an earlier one, flags the conflict instead of throwing.
        /// </summary>
        public Record ObserveExternalNative(Guid id, Snapshot snapshot)
        {
            return Change(id, "invoking", inner =>
            {
                Need(IsExternal(inner), "item_return_external_required");
                if (!ExternalRows(inner, snapshot, true) || (inner.Observed != null
                    && Json.Write(inner.Observed) != Json.Write(snapshot))) {
                    inner.ExternalConflict = true; return;
                } inner.Observed = snapshot;
            });
        }
        /// <summary>
        /// Flags the conflict without going through Change, so it works in both the invoking and
        /// proven stages; Validate still runs before the write.
        /// </summary>
        public Record RejectExternalObservation(Guid id)
        {
            return Locked(() => { var inner = Read(id);
                Need(IsExternal(inner) && (inner.Stage == "invoking"
                    || inner.Stage == "proven"), "item_return_external_required");
                inner.ExternalConflict = true; Validate(inner); Write(inner);
                return Read(id); });
        }
        /// <summary>
        /// Throws item_return_external_unproven unless MatchExternal succeeds. On success it stores
        /// the evidence, builds the credit and completion payloads keyed by the record id, and
        /// moves the record to proven.
        /// </summary>
        public Record ProveExternal(Guid id, Snapshot readback)
        {
            return Change(id, "invoking", inner => { var match = MatchExternal(inner, readback)
                ?? throw new InvalidOperationException("item_return_external_unproven");
                var prepare = Json.Read<ReturnPrepare>(inner.Prepare);
                inner.ExternalProof = match;
                // The credit amount is the evidence's BonusAmount, the formatted sum of the row
                // bonuses.
                inner.Credit = Json.Write(new ExternalReturnCredit { Key="mrc:" + inner.Id.ToString("N"),
                    AttemptId=inner.Id.ToString(), FrontTransactionId=prepare.FrontTransactionId,
                    PaymentTypeId=prepare.PaymentTypeId, Amount=match.BonusAmount, SubsetEvidence=match });
                inner.Complete = Json.Write(new ExternalReturnComplete { Key="mrf:" + inner.Id.ToString("N"),
                    AttemptId=inner.Id.ToString(), FrontOrderId=match.FrontOrderId,
                    Evidence=match.Kind, SubsetEvidence=match });
                inner.Stage="proven"; });
        }
        /// <summary>
        /// Returns null instead of throwing whenever a piece is missing or disagrees. It needs the
        /// invoking stage, a confirmed native return, no conflict, and a stored callback and event
        /// snapshot. The stored snapshot must pass ExternalRows as an event and the readback must
        /// pass it as a readback, and both must name the same return order.
        /// </summary>
        public static OwnedExternalReturnEvidence MatchExternal(Record r, Snapshot readback)
        {
            Validate(r);
            if (!IsExternal(r) || r.Stage != "invoking" || !r.NativeReturnConfirmed
                || r.ExternalConflict || r.Callback == null || r.Observed == null
                || !ExternalRows(r, r.Observed, true) || !ExternalRows(r, readback, false)
                || readback.Order != r.Observed.Order) return null;
            var binding = Json.Read<ReturnPrepare>(r.Prepare).External;
            // Rechecks the stored callback with the same rules ObserveExternalCallback applied.
            if (r.Callback.Original != r.Order || r.Callback.Type.ToString() != binding.PaymentTypeId
                || r.Callback.PointOfSale.ToString() != binding.PointOfSaleId
                || r.Callback.Amount != r.Rows.Sum(x => x.Bonus)) return null;
            // The readback order id fills both NativeReturnEventId and FrontOrderId.
            return new OwnedExternalReturnEvidence { NativeReturnEventId = readback.Order.ToString(),
                FrontOrderId = readback.Order.ToString(), OriginalOrderId = r.Order.ToString(),
                ReservationFingerprint = Json.Read<ReturnAck>(r.PrepareAck).ReservationFingerprint,
                PaymentTypeId = binding.PaymentTypeId, PointOfSaleId = binding.PointOfSaleId,
                BonusAmount = PosApi.Money(r.Rows.Sum(x => x.Bonus)), NormalReturn = true };
        }
        /// <summary>
        /// Checks that a snapshot describes a storned, undeleted return order that is distinct from
        /// the original, in the same section and order type, with no other rows. Event rows carry
        /// positive values and readback rows negated ones, and each record row must match exactly
        /// one snapshot row. Example: a row with Quantity 2 and Bonus 150.00 needs an event row of
        /// 2 and 150.00, or a readback row of -2 and -150.00.
        /// </summary>
        static bool ExternalRows(Record r, Snapshot s, bool fromEvent)
        {
            if (s == null || s.FromEvent != fromEvent || s.Order == Guid.Empty || s.Order == r.Order
                || s.OriginalOrder != r.Order || !s.Storned || s.Deleted || s.Section != r.Section
                || s.OrderType != r.OrderType || s.OtherRows != 0 || s.Rows == null) return false;
            // A readback that reports its rows as unavailable passes only with an empty row array
            // and skips the per-row comparison.
            if (!fromEvent && s.RowsUnavailable) return s.Rows.Length == 0;
            // Snapshot rows must equal the record rows in number and have distinct, non-empty
            // markers, so together with the exactly-one match below the rows pair one to one.
            if (s.RowsUnavailable || s.Rows.Length != r.Rows.Length || s.Rows.Any(x => x == null
                || x.Marker == Guid.Empty) || s.Rows.Select(x => x.Marker).Distinct().Count() != s.Rows.Length) return false;
            return r.Rows.All(row => s.Rows.Count(x => x.Marker == row.Marker && x.Product == row.Product
                && x.Size == row.Size && x.IsMain == (row.Kind != "modifier")
                && x.Quantity == (fromEvent ? row.Quantity : -row.Quantity)
                && x.Cash == (fromEvent ? row.Bonus : -row.Bonus)) == 1);
        }
        /// <summary>
        /// Checks the external binding against the record. It requires an original-bound bonus
        /// tender with no bank and no cash payment type, and an original order equal to Order. The
        /// payment type must equal both PaymentType and the prepare's PaymentTypeId string, the
        /// transaction, payment and point-of-sale ids must be non-empty, and the rows must be
        /// bonus-only. Example: OriginalBonusAmount 300.00 allows rows summing to 250.00 but not
        /// 300.01.
        /// </summary>
        static void ValidateExternal(Record r, ReturnPrepare prepare)
        {
            var p = prepare.External; var order = Guid.Empty; var payment = Guid.Empty;
            var paymentType = Guid.Empty; var pos = Guid.Empty; var transaction = Guid.Empty;
            Need(p != null && r.OriginalBound && prepare.Tender == "bonus" && prepare.Bank == null
                && prepare.CashPaymentTypeId == null && Guid.TryParse(prepare.FrontTransactionId, out
                transaction) && transaction != Guid.Empty && Guid.TryParse(p.OriginalOrderId, out order) && order == r.Order
                && Guid.TryParse(p.PaymentId, out payment) && payment != Guid.Empty
                && Guid.TryParse(p.PaymentTypeId, out paymentType) && paymentType == r.PaymentType
                && p.PaymentTypeId == prepare.PaymentTypeId && Guid.TryParse(p.PointOfSaleId,
                out pos) && pos != Guid.Empty && r.Rows.All(x => x.Cash == 0 && x.Bonus > 0)
                && PosApi.ParseMoney(p.OriginalBonusAmount) >= r.Rows.Sum(x => x.Bonus), "item_return_external_binding");
        }
        /// <summary>
        /// Creates the directory if needed. Records are later found by listing the *.item-return
        /// files in it.
        /// </summary>
        public OwnedItemReturn(string directory)
        { this.directory = directory; Directory.CreateDirectory(directory); }
        /// <summary>
        /// Loads and validates every record while holding only Gate, not journal.lock. It fails if
        /// the directory holds 10000 or more records, if a file exceeds 1048576 bytes, or if a file
        /// name differs from its record's Id in N format. One bad file makes every read fail.
        /// </summary>
        public Record[] All()
        {
            lock (Gate) { var paths = Directory.GetFiles(directory, "*.item-return");
                Need(paths.Length < 10000, "item_return_capacity");
                return paths.Select(p => { Need(new FileInfo(p).Length <= 1048576,
                    "item_return_size"); using (var stream = new FileStream(p, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Delete)) using (var reader = new StreamReader(stream)) {
                    var item = Json.Read<Record>(reader.ReadToEnd()); Validate(item);
                    Need(Path.GetFileNameWithoutExtension(p) == item.Id.ToString("N"), "item_return_identity");
                    return item; } }).ToArray(); }
        }
        /// <summary>
        /// Reads every file to find one record; Single throws if the id is absent.
        /// </summary>
        public Record Read(Guid id) { return All().Single(x => x.Id == id); }
        /// <summary>
        /// Accepts only a fresh preparing record with no acknowledgement, proof or payload. It also
        /// needs no record with the same id and no unfinished record for the same order, so each
        /// order has at most one pending return. Example: a record for the order in invoking blocks
        /// creation, while one in completed or rejected does not.
        /// </summary>
        public Record Create(Record record)
        {
            return Locked(() => { Validate(record); Need(record.Stage == "preparing"
                && record.PrepareAck == null && record.Proof == null
                && record.ExternalProof == null && record.Credit == null && record.Complete == null, "item_return_new_state");
                    if (IsExternal(record)) Need(record.Callback == null && record.Observed == null
                        && !record.NativeReturnConfirmed && !record.ExternalConflict, "item_return_external_new_state");
                    Need(!All().Any(x => x.Id == record.Id || (x.Order == record.Order
                        && x.Stage != "completed" && x.Stage != "rejected")), "item_return_pending");
                Write(record); return Read(record.Id); });
        }
        /// <summary>
        /// Moves preparing to prepared after checking the reply. The reply must confirm an owned
        /// subset, carry a 64-character lowercase hex reservation fingerprint, and reserve exactly
        /// the rows' cash and bonus sums. The raw reply is kept as PrepareAck, which the evidence
        /// builders read later.
        /// </summary>
        public Record Prepared(Guid id, string reply) { return Change(id, "preparing", r => {
            var ack = ManagedReturnStore.Acknowledge(reply, r.Order, r.Id.ToString(), "prepare", "prepared",
                Json.Read<ReturnPrepare>(r.Prepare).OfflineEscrow);
            Need(ack.OwnedSubset && ack.ReservationFingerprint?.Length == 64
                && ack.ReservationFingerprint.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                && PosApi.ParseMoney(ack.Money) == r.Rows.Sum(x => x.Cash)
                && PosApi.ParseMoney(ack.Bonus) == r.Rows.Sum(x => x.Bonus), "item_return_reservation_mismatch");
            r.PrepareAck = reply; r.Stage = "prepared"; }); }
        /// <summary>
        /// Rejection is only possible before the preparation is acknowledged.
        /// </summary>
        public Record Reject(Guid id) { return Change(id, "preparing", r => r.Stage = "rejected"); }
        /// <summary>
        /// Every observation and proof method requires the invoking stage set here.
        /// </summary>
        public Record Invoking(Guid id) { return Change(id, "prepared", r => r.Stage = "invoking"); }
        /// <summary>
        /// Only sets the flag. Match for bank returns and MatchExternal both require it.
        /// </summary>
        public Record NativeReturned(Guid id) { return Change(id, "invoking", r => r.NativeReturnConfirmed = true); }
        /// <summary>
        /// Records the event snapshot for a non-external return. Unlike ObserveExternalNative, a
        /// bad or conflicting snapshot throws and nothing is written. An identical repeat is
        /// accepted.
        /// </summary>
        public Record ObserveNative(Guid id, Snapshot snapshot) { return Change(id, "invoking", r => {
            Need(r.OriginalBound && snapshot != null && snapshot.FromEvent && snapshot.OriginalOrder == r.Order
                && snapshot.Order != Guid.Empty && snapshot.Order != r.Order
                && snapshot.Section == r.Section && snapshot.OrderType == r.OrderType
                && snapshot.Rows != null && snapshot.Rows.Length == r.Rows.Length, "item_return_event_binding");
            Need(r.Observed == null || Json.Write(r.Observed) == Json.Write(snapshot), "item_return_event_conflict");
            r.Observed = snapshot; }); }
        /// <summary>
        /// Proves a cash or bank return from the fiscal witness and snapshot, then builds the
        /// payloads and moves the record to proven.
        /// </summary>
        public Record Prove(Guid id, FiscalWitnessJournal.Record witness, Snapshot snapshot)
        {
            return Change(id, "invoking", r => { var match = Match(r, witness, snapshot)
                ?? throw new InvalidOperationException("item_return_unproven"); r.Proof = match;
                var prepare = Json.Read<ReturnPrepare>(r.Prepare);
                // A credit payload is built only when some bonus is returned. Completed requires
                // its acknowledgement only if it exists.
                if (r.Rows.Sum(x => x.Bonus) > 0) r.Credit = Json.Write(new ReturnCredit {
                    Key = "mrc:" + r.Id.ToString("N"), AttemptId = r.Id.ToString(),
                    FrontTransactionId = prepare.FrontTransactionId, PaymentTypeId = prepare.PaymentTypeId,
                    Amount = PosApi.Money(r.Rows.Sum(x => x.Bonus)), SubsetEvidence = match });
                // For bank returns the completion carries a bank result with the rows' cash sum as
                // bank amount and 0.00 cash.
                r.Complete = Json.Write(new ReturnComplete { Key = "mrf:" + r.Id.ToString("N"),
                    AttemptId = r.Id.ToString(), FrontOrderId = match.FrontOrderId,
                    Evidence = match.Kind, SubsetEvidence = match,
                    BankResult = prepare.Bank == null ? null : new BankReturnResult {
                        NormalReturn = true, TaskId = match.TaskId,
                        TaskOrderId = match.FrontOrderId, DeviceId = match.DeviceId,
                        BankAmount = PosApi.Money(r.Rows.Sum(x => x.Cash)),
                        CashAmount = "0.00", FiscalSuccess = true } });
                // Validation runs on the built completion before the stage changes; an exception
                // aborts Change before Write.
                if (prepare.Bank != null) ManagedBankReturn.ValidateCompletion(prepare,
                    Json.Read<ReturnComplete>(r.Complete), r.Rows.Sum(x => x.Cash));
                r.Stage = "proven"; });
        }
        /// <summary>
        /// Requires a credit payload and stores the acknowledged reply without changing the stage.
        /// </summary>
        public Record CreditAcknowledged(Guid id, string reply) { return Change(id, "proven", r => {
            Need(r.Credit != null, "item_return_credit_missing");
            ManagedReturnStore.Acknowledge(reply, r.Order, r.Id.ToString(), "credit", "credited",
                Json.Read<ReturnPrepare>(r.Prepare).OfflineEscrow); r.CreditAck = reply; }); }
        /// <summary>
        /// Completes only after any credit has been acknowledged and the reply carries a non-empty
        /// refund id.
        /// </summary>
        public Record Completed(Guid id, string reply) { return Change(id, "proven", r => {
            Need(r.Credit == null || r.CreditAck != null, "item_return_credit_unconfirmed");
            Guid refund; Need(Guid.TryParse(ManagedReturnStore.Acknowledge(reply, r.Order, r.Id.ToString(),
                "complete", "refunded", Json.Read<ReturnPrepare>(r.Prepare).OfflineEscrow).RefundId,
                out refund) && refund != Guid.Empty, "item_return_refund_missing");
            r.CompleteAck = reply; r.Stage = "completed"; }); }
        /// <summary>
        /// Read-modify-write under the lock. It rereads from disk so the stage check sees the
        /// latest state, validates before writing, and returns the stored form. Any exception from
        /// the edit or from Validate leaves the file unchanged.
        /// </summary>
        Record Change(Guid id, string expected, Action<Record> change)
        {
            return Locked(() => { var current = Read(id); Need(current.Stage == expected, "item_return_stage");
                change(current); Validate(current); Write(current); return Read(id); });
        }
        /// <summary>
        /// Holds Gate and an exclusive handle on journal.lock for the whole action. Another process
        /// that opens the same journal then fails to open the file instead of interleaving its
        /// writes.
        /// </summary>
        T Locked<T>(Func<T> action) { lock (Gate) using (new FileStream(Path.Combine(directory,
            "journal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) return action(); }
        /// <summary>
        /// Writes to a uniquely named temp file, flushes it to disk, then swaps it in with
        /// File.Replace or File.Move, so the record file is swapped whole rather than rewritten in
        /// place. The finally block removes the temp file if the swap failed.
        /// </summary>
        void Write(Record record)
        {
            var p=Path.Combine(directory,record.Id.ToString("N")+".item-return");
            var t=p+"."+Guid.NewGuid().ToString("N")+".tmp";
            try { var b=Encoding.UTF8.GetBytes(Json.Write(record));
                // Matches the size limit All enforces on read, so a record too large to reload is
                // never written.
                Need(b.Length<=1048576,"item_return_size");
                using(var s=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(b,0,b.Length);s.Flush(true);}
                if(File.Exists(p)) File.Replace(t,p,null); else File.Move(t,p); }
            finally { if(File.Exists(t))File.Delete(t); }
        }
        /// <summary>
        /// Invariants checked on every load, create and change. The Source fields are either all
        /// zero or bound the row: SourceQuantity must be at least Quantity, and SourceGross ≥
        /// SourceNet ≥ Cash + Bonus. For example, Cash 80.00 and Bonus 20.00 need a SourceNet of at
        /// least 100.00.
        /// </summary>
        static void Validate(Record r)
        {
            Need(r != null && !string.IsNullOrEmpty(r.Prepare), "item_return_corrupt");
            var prep = Json.Read<ReturnPrepare>(r.Prepare); Need(prep != null, "item_return_corrupt");
            bool external = prep.External != null;
            // A record needs 1 to 1000 rows, each with a distinct marker and line. Quantity must
            // be above zero with at most three decimals, and amounts may have at most two.
            // External rows carry only bonus, while others need positive cash. Example: Quantity
            // 1.2345 fails because rounding to three places changes it.
            Need(r != null && r.Schema == 1 && r.Id != Guid.Empty && r.Order != Guid.Empty
                && r.Section != Guid.Empty && new[] { "preparing", "prepared", "invoking", "proven",
                    "completed", "rejected" }.Contains(r.Stage) && r.Rows != null && r.Rows.Length != 0
                && r.Rows.Length <= 1000 && r.Rows.All(x => x != null && x.Marker != Guid.Empty
                    && x.Product != Guid.Empty && x.Size?.Equals(Guid.Empty) != true
                    && (x.Kind == null || x.Kind == "product" || (x.Kind == "modifier" && !x.Size.HasValue))
                    && x.Quantity > 0 && decimal.Round(x.Quantity, 3) == x.Quantity
                    && (external
                        ? x.Cash == 0 && x.Bonus > 0
                        : x.Cash > 0 && x.Bonus >= 0)
                    && decimal.Round(x.Cash, 2) == x.Cash && decimal.Round(x.Bonus, 2) == x.Bonus
                    && (!x.SourcePrice.HasValue || x.SourcePrice.Value >= 0)
                    && (x.SourceQuantity == 0
                        ? x.SourceGross == 0 && x.SourceNet == 0
                        : x.SourceQuantity >= x.Quantity && decimal.Round(x.SourceQuantity, 3) == x.SourceQuantity
                            && x.SourceGross >= x.SourceNet && x.SourceNet >= x.Cash + x.Bonus
                            && decimal.Round(x.SourceGross, 2) == x.SourceGross
                            && decimal.Round(x.SourceNet, 2) == x.SourceNet)
                    && !string.IsNullOrEmpty(x.Line))
                && r.Rows.Select(x => x.Marker).Distinct().Count() == r.Rows.Length
                && r.Rows.Select(x => x.Line).Distinct().Count() == r.Rows.Length, "item_return_corrupt");
            // Ties the prepare payload to this record. Its AttemptId must equal Id in default
            // format, and its cumulative subset must target Order.
            Need(prep.AttemptId == r.Id.ToString()
                && prep.OwnedSubset?.Cumulative?.OrderId == PosApi.OrderId(r.Order),
                "item_return_source_mismatch");
            // Non-external records may not carry a callback, a conflict flag or external proof.
            if (external) ValidateExternal(r, prep);
            else Need(r.ExternalProof == null && r.Callback == null && !r.ExternalConflict,
                "item_return_external_unexpected");
            // Every stage after preparing, except rejected, must keep the reservation reply.
            if (r.Stage != "preparing" && r.Stage != "rejected") Need(r.PrepareAck != null, "item_return_reservation_missing");
            // Proven and completed records need the proof kind for their path and a completion
            // payload.
            if (r.Stage == "proven" || r.Stage == "completed") Need((external
                ? r.ExternalProof != null && r.Proof == null : r.Proof != null)
                && r.Complete != null, "item_return_proof_missing");
        }
        /// <summary>
        /// Accepts a fiscal witness only when it is conflict-free and untruncated and reported
        /// success with no failure. It must have exactly one before binding and one after result,
        /// both refunds for the same task order and fingerprint. Both must be cash-refund shaped,
        /// with cash payment and result sum equal to cash.
        /// </summary>
        public static bool SuccessfulCash(FiscalWitnessJournal.Record w, decimal cash)
        {
            if (w == null || w.Device == Guid.Empty || w.Task == Guid.Empty || w.BeforeCount < 1
                || w.AfterCount < 1 || w.Conflict || w.HistoryTruncated || w.CountsSaturated
                || w.HasReportedFailure || !w.HasReportedSuccess || w.Bindings?.Count != 1
                || w.Results?.Count != 1) return false;
            // The count checks above make index 0 valid here.
            var b = w.Bindings[0].Value; var r = w.Results[0].Value;
            return b != null && r != null && b.Phase == "before"
                && r.Phase == "after" && b.IsRefund == true && r.IsRefund == true
                && r.Success == true && !r.MetadataRejected && (r.ResultKind == "cash_register"
                || r.ResultKind == "ok_result") && b.TaskOrderId != Guid.Empty
                && b.TaskOrderId == r.TaskOrderId && b.Fingerprint?.Length == 64
                && b.Fingerprint == r.Fingerprint && b.CashRefundShape == true
                && r.CashRefundShape == true && b.CashPayment == cash && r.CashPayment == cash
                && b.ResultSum == cash && r.ResultSum == cash;
        }
        /// <summary>
        /// Same checks as SuccessfulCash, but for bank refunds. Only the cash_register result kind
        /// is accepted, cash payment must be zero, and both bank payment and result sum must equal
        /// amount.
        /// </summary>
        public static bool SuccessfulBank(FiscalWitnessJournal.Record w, decimal amount)
        {
            if (w == null || w.Device == Guid.Empty || w.Task == Guid.Empty || w.BeforeCount < 1
                || w.AfterCount < 1 || w.Conflict || w.HistoryTruncated || w.CountsSaturated
                || w.HasReportedFailure || !w.HasReportedSuccess || w.Bindings?.Count != 1
                || w.Results?.Count != 1) return false;
            var b = w.Bindings[0].Value; var r = w.Results[0].Value;
            return b != null && r != null && b.Phase == "before"
                && r.Phase == "after" && b.IsRefund == true && r.IsRefund == true
                && r.Success == true && !r.MetadataRejected
                && r.ResultKind == "cash_register" && b.TaskOrderId != Guid.Empty
                && b.TaskOrderId == r.TaskOrderId && b.Fingerprint?.Length == 64
                && b.Fingerprint == r.Fingerprint && b.BankRefundShape == true
                && r.BankRefundShape == true && b.CashPayment == 0 && r.CashPayment == 0
                && b.BankPayment == amount && r.BankPayment == amount
                && b.ResultSum == amount && r.ResultSum == amount;
        }
        /// <summary>
        /// External returns never pass. Other returns pick the bank or cash check from the prepare
        /// payload, both with the rows' cash sum.
        /// </summary>
        public static bool SuccessfulTender(Record r, FiscalWitnessJournal.Record w)
        {
            return !IsExternal(r) && (Json.Read<ReturnPrepare>(r.Prepare).Bank == null
                ? SuccessfulCash(w, r.Rows.Sum(x => x.Cash))
                : SuccessfulBank(w, r.Rows.Sum(x => x.Cash)));
        }
        /// <summary>
        /// Builds evidence for a cash or bank return, or returns null. SuccessfulTender is checked
        /// before w.Results[0] is read, because it has confirmed there is exactly one result. The
        /// snapshot order must be the witness's task order, and each row must appear with signs set
        /// by FromEvent.
        /// </summary>
        public static OwnedReturnEvidence Match(Record r, FiscalWitnessJournal.Record w, Snapshot s)
        {
            Validate(r);
            if (IsExternal(r) || r.Stage != "invoking" || !SuccessfulTender(r, w)
                || s == null || s.Order != w.Results[0].Value.TaskOrderId
                || s.Order == r.Order || !s.Storned || s.Deleted || s.Section != r.Section
                || s.OrderType != r.OrderType || s.OtherRows != 0 || s.Rows == null || s.Rows.Length != r.Rows.Length
                || s.Rows.Any(x => x == null || x.Marker == Guid.Empty)
                || s.Rows.Select(x => x.Marker).Distinct().Count() != s.Rows.Length
                || r.Rows.Any(row =>
                    !s.Rows.Any(x => x.Marker == row.Marker && x.Product == row.Product
                        && x.Size == row.Size && x.IsMain == (row.Kind != "modifier")
                        && x.Quantity == (s.FromEvent ? row.Quantity : -row.Quantity)
                        && x.Cash == (s.FromEvent ? row.Cash : -row.Cash)))) return null;
            // An original-bound return also needs the snapshot and both witness entries to name
            // the original order.
            if (r.OriginalBound && !(s.OriginalOrder == r.Order
                && w.Bindings[0].Value.OriginalOrderId == r.Order
                && w.Results[0].Value.OriginalOrderId == r.Order)) return null;
            // An event snapshot is accepted only from an original-bound return, when it equals the
            // stored observation and came from the witness device.
            if (s.FromEvent && (!r.OriginalBound || r.Observed == null
                || Json.Write(s) != Json.Write(r.Observed) || s.Device != w.Device)) return null;
            var bank = Json.Read<ReturnPrepare>(r.Prepare).Bank;
            // Bank returns also need a confirmed native return and a bank device id equal to the
            // witness device.
            if (bank != null && (!r.NativeReturnConfirmed || bank.DeviceId != w.Device.ToString())) return null;
            var ack = Json.Read<ReturnAck>(r.PrepareAck);
            // Bank returns report 0.00 cash because their amount goes through the bank.
            return new OwnedReturnEvidence { TaskId = w.Task.ToString(), FrontOrderId = s.Order.ToString(),
                DeviceId = w.Device.ToString(), ReservationFingerprint = ack.ReservationFingerprint,
                CashAmount = bank == null ? PosApi.Money(r.Rows.Sum(x => x.Cash)) : "0.00" };
        }
        /// <summary>
        /// Failures surface as InvalidDataException with the code as the message.
        /// </summary>
        static void Need(bool condition, string code) { if (!condition) throw new InvalidDataException(code); }
    }
}
