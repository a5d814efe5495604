/*
 * Defines the JSON contracts and checks used for bank-paid returns, plus a snapshot of local
 * pending work. LocalTelemetry.Capture reads the local journals and reduces them to counts of
 * pending work and of operations with an unknown outcome. BankChequeBinding follows cheque
 * observations for one original order and device. ManagedBankReturn validates a bank return intent
 * before the return and the native bank result after it, throwing a coded
 * InvalidOperationException on any mismatch.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ZenraLor.Loyalty.Core
{
    [DataContract]
    public sealed class LocalTelemetry
    {
        [DataMember(Name = "available")] public bool Available;
        [DataMember(Name = "legacy_pending")] public int? LegacyPending;
        [DataMember(Name = "rules_pending")] public int? RulesPending;
        [DataMember(Name = "owned_unknown")] public int? OwnedUnknown;
        /// <summary>
        /// Every source except legacy is optional and counts as empty when absent. Any exception,
        /// including a corrupt subset journal or a null legacy, yields Available false with all
        /// counts left null.
        /// </summary>
        public static LocalTelemetry Capture(Outbox legacy, RuleCheckoutOutbox rules = null, ManagedReturnStore returns = null, CashPartialJournal cash = null, int interrupted = 0, int pendingQuotes = 0, Func<OwnedSubsetIntent.Record[]> readSubsets = null, Func<OwnedItemReturn.Record[]> readItems = null)
        {
            try
            {
                var returnRows = returns?.Recover() ?? new ManagedReturnRecord[0];
                var cashRows = cash?.ReadAll() ?? new CashPartialJournal.Record[0];
                var subsetRows = readSubsets == null ? new OwnedSubsetIntent.Record[0] : readSubsets();
                var itemRows = readItems == null ? new OwnedItemReturn.Record[0] : readItems();
                // An "invoking" subset must not yet have a task or native order. A "bound" subset
                // needs a non-empty task and a non-empty native order that differs from its
                // original order. Any other shape aborts the capture.
                if (subsetRows.Any(r => r == null || r.Id == Guid.Empty || r.Order == Guid.Empty || (r.Stage != "invoking" && r.Stage != "bound") || (r.Stage == "invoking" && (r.Task.HasValue || r.NativeOrder.HasValue)) || (r.Stage == "bound" && (!r.Task.HasValue || r.Task.Value == Guid.Empty || !r.NativeOrder.HasValue || r.NativeOrder.Value == Guid.Empty || r.NativeOrder.Value == r.Order))))
                    throw new SerializationException("subset_telemetry_corrupt");
                // Groups the cash rows that are still active by task, so that each subset can look
                // for its matching cash record.
                var cashTasks = cashRows.Where(r => r.Stage == "invoking" || r.Stage == "confirmed" || r.Stage == "queued").ToLookup(r => r.Task);
                // Unfinished rule steps, quotes, returns, confirmed cash and items are all added
                // into RulesPending. A subset counts as unknown unless a cash row with the same
                // task, order and native order exists. For example, a bound subset on task T with
                // a queued cash row on task T for the same orders adds nothing.
                return new LocalTelemetry { Available = true, LegacyPending = legacy.Pending, RulesPending = (rules == null ? 0 : rules.Inspect().Sum(r => r.Steps.Count(s => s.Reply == null && !s.Rejected))) + pendingQuotes + returnRows.Count(r => r.Stage != "completed" && r.Stage != "compensated") + cashRows.Count(r => r.Stage == "confirmed") + itemRows.Count(r => r.Stage != "completed" && r.Stage != "rejected"), OwnedUnknown = interrupted + returnRows.Count(r => r.Stage == "invoking") + cashRows.Count(r => r.Stage == "invoking") + subsetRows.Count(r => r.Task == null || !cashTasks[r.Task.Value].Any(c => c.Order == r.Order && c.NativeOrder == r.NativeOrder)) + itemRows.Count(r => r.Stage == "invoking") };
            }
            catch (Exception) { return new LocalTelemetry { Available = false }; }
        }
    }

    [DataContract]
    public sealed class FrozenReturnPayment
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "type_id")] public string TypeId;
        [DataMember(Name = "kind")] public string Kind;
        [DataMember(Name = "amount")] public string Amount;
        [DataMember(Name = "point_of_sale")] public string PointOfSale;
    }

    [DataContract]
    public sealed class BankReturnIdentity
    {
        [DataMember(Name = "original_order_id")] public string OrderId;
        [DataMember(Name = "terminal_id")] public string TerminalId;
        [DataMember(Name = "device_id")] public string DeviceId;
        [DataMember(Name = "session_id")] public string SessionId;
        [DataMember(Name = "payments")] public FrozenReturnPayment[] Payments;
    }

    [DataContract]
    public sealed class BankReturnResult
    {
        [DataMember(Name = "normal_return")] public bool NormalReturn;
        [DataMember(Name = "task_id")] public string TaskId;
        [DataMember(Name = "task_order_id")] public string TaskOrderId;
        [DataMember(Name = "device_id")] public string DeviceId;
        [DataMember(Name = "bank_amount")] public string BankAmount;
        [DataMember(Name = "cash_amount")] public string CashAmount;
        [DataMember(Name = "fiscal_success")] public bool FiscalSuccess;
    }

    public sealed class BankChequeBinding
    {
        /// <summary>
        /// The task and taskOrder fields are fixed by the first Before call that is accepted.
        /// </summary>
        private readonly Guid original, device; private Guid task; private Guid taskOrder;

        public int BeforeCount { get; private set; }
        public int AfterCount { get; private set; }

        public BankChequeBinding(Guid original, Guid device) { this.original = original; this.device = device; }

        /// Accept only a cheque chain that began at the exact original. The bank unique
        /// order may be either the original itself or its native return-task descendant.
        public bool Before(Guid order, Guid? past, Guid observedDevice, Guid? observedTask)
        {
            if (observedDevice != device || (order != original && past != original)) return false;
            // A later accepted Before call still increments BeforeCount, which makes Exact false.
            if (++BeforeCount == 1) { task = observedTask ?? Guid.Empty; taskOrder = order; }
            return true;
        }

        public bool After(Guid order, Guid observedDevice, Guid? observedTask)
        {
            // A matching device is still rejected unless the order is the original, the order is
            // the bound task order, or the observed task is the bound task.
            if (observedDevice != device || (order != original && order != taskOrder && observedTask != task)) return false;
            AfterCount++; return true;
        }

        /// <summary>
        /// Holds only for exactly one Before, exactly one After and a non-empty bound task.
        /// </summary>
        public bool Exact { get { return BeforeCount == 1 && AfterCount == 1 && task != Guid.Empty; } }
    }

    public static class ManagedBankReturn
    {
        public static void ValidateIntent(Guid order, ReturnPrepare spec)
        {
            // Only bank and bank_bonus tenders carry bank identity, and the presence of spec.Bank
            // must agree with that.
            bool required = spec.Tender == "bank" || spec.Tender == "bank_bonus";
            if (required != (spec.Bank != null)) throw new InvalidOperationException("return_bank_identity_required");
            if (!required) return;
            var b = spec.Bank; var payments = b.Payments;
            // OrderId is compared with Guid.ToString, so it must use the lowercase hyphenated
            // form. A bank tender needs one payment and bank_bonus needs two. Exactly one payment
            // must be of kind bank, and ids and type ids must be distinct. All payments must share
            // one point of sale. The payment matching the tender, bank or bonus, must carry
            // spec.PaymentTypeId.
            if (b.OrderId != order.ToString() || !Valid(b.TerminalId) || !Valid(b.DeviceId) || !Valid(b.SessionId) || spec.CashPaymentTypeId != null || payments == null || payments.Length != (spec.Tender == "bank" ? 1 : 2) || payments.Any(p => p == null) || payments.Count(p => p.Kind == "bank") != 1 || payments.Any(p => !Valid(p.Id) || !Valid(p.TypeId) || !Valid(p.PointOfSale) || (p.Kind != "bank" && p.Kind != "bonus") || RuleDecimal.Read(p.Amount, 2) <= 0) || payments.Select(p => p.Id).Distinct().Count() != payments.Length || payments.Select(p => p.TypeId).Distinct().Count() != payments.Length || payments.Select(p => p.PointOfSale).Distinct().Count() != 1 || payments.Single(p => p.Kind == (spec.Tender == "bank" ? "bank" : "bonus")).TypeId != spec.PaymentTypeId) throw new InvalidOperationException("return_bank_identity_mismatch");
        }

        public static void ValidateCompletion(ReturnPrepare spec, ReturnComplete result, decimal? subsetAmount = null)
        {
            var b = spec.Bank; var native = result.BankResult;
            // Amounts are compared as text, so the cash amount must be exactly "0.00". With no
            // subset, the bank amount must equal the frozen bank payment amount string. A subset
            // amount must be above zero and no more than the bank payment, and its evidence must
            // match the native task, order and device.
            if (b == null || native == null || !native.NormalReturn || !native.FiscalSuccess || !Valid(native.TaskId) || native.DeviceId != b.DeviceId || native.CashAmount != "0.00" || (native.TaskOrderId != b.OrderId && native.TaskOrderId != result.FrontOrderId) || native.BankAmount != (subsetAmount == null ? b.Payments.Single(p => p.Kind == "bank").Amount : PosApi.Money(subsetAmount.Value)) || (subsetAmount != null && (spec.OwnedSubset == null || subsetAmount <= 0 || subsetAmount > RuleDecimal.Read(b.Payments.Single(p => p.Kind == "bank").Amount, 2) || result.SubsetEvidence == null || native.TaskId != result.SubsetEvidence.TaskId || native.TaskOrderId != result.SubsetEvidence.FrontOrderId || native.DeviceId != result.SubsetEvidence.DeviceId))) throw new InvalidOperationException("return_bank_completion_required");
        }

        /// <summary>
        /// Accepts only a string that parses as a Guid and is not the all-zero Guid.
        /// </summary>
        private static bool Valid(string id) { Guid parsed; return Guid.TryParse(id, out parsed) && parsed != Guid.Empty; }
    }

    /// <summary>
    /// Carries a return payment with parsed Guid ids and a decimal amount, where
    /// FrozenReturnPayment keeps these values as strings.
    /// </summary>
    public sealed class ReturnPayment { public Guid Id, TypeId, PointOfSale; public string Kind; public decimal Amount; }
}
