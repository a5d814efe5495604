using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    /// <summary>
    /// Journal of owned subset returns, one file per intent. An intent is invoking until its cash
    /// refund cheque binds it to a task and the native return order.
    /// </summary>
    public sealed class OwnedSubsetIntent
    {
        static readonly object Gate = new object();
        readonly string directory;
        [DataContract] public sealed class Record
        {
            [DataMember] public Guid Id, Order, RemovalType, PaymentType;
            [DataMember] public Guid? Task, NativeOrder;
            [DataMember] public string Stage, Quote, Settlement;
            [DataMember] public long? Revision;
            [DataMember] public Row[] Rows;
        }
        [DataContract] public sealed class Row
        {
            [DataMember] public Guid Id;
            [DataMember] public decimal Quantity, Money;
        }
        public OwnedSubsetIntent(string directory)
        { this.directory = directory; Directory.CreateDirectory(directory); }
        public Record[] All()
        {
            // Reading is bounded like the item-return journal: fewer than 10000 files of at most
            // 1 MiB, each named by its record Id in "N" form.
            lock (Gate) { var paths = Directory.GetFiles(directory, "*.owned-subset");
                Need(paths.Length < 10000, "owned_subset_capacity");
                return paths.Select(p => { Need(new FileInfo(p).Length <= 1048576,
                    "owned_subset_size"); using (var stream = new FileStream(p, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Delete)) using (var reader = new StreamReader(stream)) {
                    var item = Json.Read<Record>(reader.ReadToEnd()); Validate(item);
                    Need(Path.GetFileNameWithoutExtension(p) == item.Id.ToString("N"), "owned_subset_identity");
                    return item; } }).ToArray(); }
        }
        /// <summary>
        /// Single throws when the Id is absent.
        /// </summary>
        public Record Read(Guid id) { return All().Single(x => x.Id == id); }
        /// <summary>
        /// Moves an invoking intent of this order to bound, with its cheque task and the native
        /// order the cheque belongs to.
        /// </summary>
        public Record Bind(Guid id, Guid order, Guid task, Guid nativeOrder)
        {
            return Locked(() => { var r = Read(id); Need(r.Stage == "invoking", "owned_subset_stage");
                Need(r.Order == order, "owned_subset_binding");
                r.Task = task; r.NativeOrder = nativeOrder; r.Stage = "bound";
                Validate(r); Write(r); return Read(id); });
        }
        T Locked<T>(Func<T> action) { lock (Gate) using (new FileStream(Path.Combine(directory,
            "journal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) return action(); }
        void Write(Record record)
        {
            var p=Path.Combine(directory,record.Id.ToString("N")+".owned-subset");
            var t=p+"."+Guid.NewGuid().ToString("N")+".tmp";
            try { var b=Encoding.UTF8.GetBytes(Json.Write(record));
                Need(b.Length<=1048576,"owned_subset_size");
                using(var s=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(b,0,b.Length);s.Flush(true);}
                if(File.Exists(p)) File.Replace(t,p,null); else File.Move(t,p); }
            finally { if(File.Exists(t))File.Delete(t); }
        }
        /// <summary>
        /// The shape LocalTelemetry requires: an invoking intent has no task or native order yet;
        /// a bound one has both, with a native order other than the original.
        /// </summary>
        static void Validate(Record r)
        {
            Need(r != null && r.Id != Guid.Empty && r.Order != Guid.Empty && r.Rows != null
                && (r.Stage == "invoking" ? !r.Task.HasValue && !r.NativeOrder.HasValue
                    : r.Stage == "bound" && r.Task.HasValue && r.Task.Value != Guid.Empty
                        && r.NativeOrder.HasValue && r.NativeOrder.Value != Guid.Empty
                        && r.NativeOrder.Value != r.Order), "owned_subset_corrupt");
        }
        static void Need(bool condition, string code) { if (!condition) throw new InvalidDataException(code); }
    }
}
