/*
 * Handles loyalty-managed returns by checking the shape of the returned payments, classifying them
 * into a tender and saving each order's return attempt as a JSON file that moves through a fixed
 * sequence of stages. ManagedReturnPayments turns raw payments into a tender and checks it against
 * a prepared request. ManagedReturnStore records that request, freezes the first credit callback
 * and moves a record only along allowed stage edges. Acknowledge checks a server reply against the
 * order, attempt, action and state it was sent for. The store methods share one lock and one
 * directory, and a new attempt for an order is accepted only after the previous one reached
 * "compensated".
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace ZenraLor.Loyalty.Core {
/// <summary>
/// Holds at most one payment of each kind (bonus, cash, bank) picked from a return, and derives the
/// tender name and the primary payment from which slots are filled.
/// </summary>
public sealed class ManagedReturnPayments {
    public ReturnPayment Bonus {get;private set;}
    public ReturnPayment Cash {get;private set;}
    public ReturnPayment Bank {get;private set;}
    public bool IsBank { get { return Bank!=null; } }
    public string Tender { get {
        // Tender follows from the filled slots: bonus alone gives "bonus", bonus with cash gives
        // "mixed", no bonus and no bank gives "cash", and a bank payment gives "bank" or
        // "bank_bonus". Select never lets cash sit alongside bank.
        if(!IsBank) { if(Bonus==null)return "cash"; return Cash==null?"bonus":"mixed"; }
        return Bonus==null?"bank":"bank_bonus"; } }
    /// <summary>
    /// Bonus wins over bank and bank wins over cash, so for a bank_bonus return the primary type id
    /// is the bonus one.
    /// </summary>
    public ReturnPayment Primary { get { return Bonus??Bank??Cash; } }
    public string MixedCashType { get { return Tender=="mixed"?Cash.TypeId.ToString():null; } }
    /// <summary>
    /// Accepts one or two payments, each with non-empty ids, a positive amount and kind cash or
    /// bonus, or bank when allowBank is set. Ids, kinds and type ids must all be distinct, so two
    /// cash payments are rejected.
    /// </summary>
    public static ManagedReturnPayments Select(ReturnPayment[] payments,bool allowBank=false) {
        if(payments==null || payments.Length<1 || payments.Length>2 || payments.Any(p=>p==null || p.Id==Guid.Empty ||
            p.TypeId==Guid.Empty || p.Amount<=0 || (p.Kind!="cash" && p.Kind!="bonus" && !(allowBank && p.Kind=="bank"))) ||
           payments.Select(p=>p.Id).Distinct().Count()!=payments.Length || payments.Select(p=>p.Kind).Distinct().Count()!=payments.Length ||
           payments.Select(p=>p.TypeId).Distinct().Count()!=payments.Length)
            throw new InvalidOperationException("managed_return_cash_bonus_shape_required");
        // A bank payment may pair only with bonus, and in that case every payment in the set needs
        // a point of sale, not just the bank one.
        if(payments.Any(p=>p.Kind=="bank") && (payments.Any(p=>p.Kind=="cash")||payments.Any(p=>p.PointOfSale==Guid.Empty)))
            throw new InvalidOperationException("managed_return_bank_shape_required");
        return new ManagedReturnPayments { Bank=payments.SingleOrDefault(p=>p.Kind=="bank"), Bonus=payments.SingleOrDefault(p=>p.Kind=="bonus"),
            Cash=payments.SingleOrDefault(p=>p.Kind=="cash") };
    }
    /// <summary>
    /// Accepts exactly one positive bonus payment plus, optionally, a cash payment whose amount is
    /// exactly zero. For example, bonus 150 with cash 0 passes, while bonus 150 with cash 10
    /// throws.
    /// </summary>
    public static ManagedReturnPayments SelectBonusOnly(ReturnPayment[] payments) {
        if(payments==null || payments.Length<1 || payments.Length>2 || payments.Any(p=>p==null || p.Id==Guid.Empty ||
            p.TypeId==Guid.Empty || (p.Kind!="bonus"||p.Amount<=0) && (p.Kind!="cash"||p.Amount!=0)) ||
           payments.Count(p=>p.Kind=="bonus")!=1 || payments.Select(p=>p.Id).Distinct().Count()!=payments.Length ||
           payments.Select(p=>p.TypeId).Distinct().Count()!=payments.Length)
            throw new InvalidOperationException("managed_return_bonus_only_shape_required");
        // The zero cash entry is dropped before Select, which would reject it for its zero amount,
        // so the result always has tender "bonus".
        return Select(payments.Where(p=>p.Kind=="bonus").ToArray(),false);
    }
    /// <summary>
    /// Cash is left out, and bank and bonus are sorted by Id so that the JSON is stable and Verify
    /// can compare it as text.
    /// </summary>
    public FrozenReturnPayment[] Frozen() { return new[]{Bank,Bonus}.Where(p=>p!=null).OrderBy(p=>p.Id)
        .Select(p=>new FrozenReturnPayment { Id=p.Id.ToString(), TypeId=p.TypeId.ToString(), Kind=p.Kind,
            Amount=PosApi.Money(p.Amount), PointOfSale=p.PointOfSale.ToString() }).ToArray(); }
    /// <summary>
    /// Throws unless the tender, the primary type id, the mixed cash type and the bonus payment id
    /// all match the prepared request. A null originalBonusPayment fails whenever a bonus payment
    /// exists. For bank tenders the frozen payments must also serialize to the same JSON as
    /// request.Bank.Payments.
    /// </summary>
    public void Verify(ReturnPrepare request,Guid?originalBonusPayment) {
        if(Tender!=request.Tender || Primary.TypeId.ToString()!=request.PaymentTypeId ||
            MixedCashType!=request.CashPaymentTypeId || (Bonus!=null && Bonus.Id!=originalBonusPayment) ||
            (IsBank && Json.Write(Frozen())!=Json.Write(request.Bank==null?null:request.Bank.Payments)))
            throw new InvalidOperationException("return_tender_changed");
    }
}

public static class ManagedReturnSnapshot {
    /// <summary>
    /// Passes only when the rules were applied, nothing is pending or cancelled, settlement is
    /// queued, and the runtime quote equals a non-empty snapshot quote.
    /// </summary>
    public static void RequireClosed(bool applied,bool pending,bool cancelled,bool settlementQueued,
        string runtimeQuote,string snapshotQuote) {
        if(!applied || pending || cancelled || !settlementQueued || string.IsNullOrEmpty(snapshotQuote) ||
            runtimeQuote!=snapshotQuote) throw new InvalidOperationException("closed_rules_snapshot_required");
    }
}

/// <summary>Cross-restart returns keyed by Front order; distinct retried attempts are honored.</summary>
public sealed class ManagedReturnStore {
    /// <summary>
    /// sync guards every read-modify-write of the record files. Public methods call Read while
    /// already holding it, which works because a C# lock can be re-entered on the same thread.
    /// </summary>
    readonly string directory; readonly object sync=new object();
    public ManagedReturnStore(string directory){this.directory=directory;Directory.CreateDirectory(directory);}
    /// <summary>
    /// Returns null when no file exists for the order.
    /// </summary>
    public ManagedReturnRecord Read(Guid order) { lock(sync)return File.Exists(PathFor(order))
        ?Json.Read<ManagedReturnRecord>(File.ReadAllText(PathFor(order))):null; }
    /// <summary>
    /// Loads every record file in the directory, whatever its stage.
    /// </summary>
    public ManagedReturnRecord[] Recover(){lock(sync)return Directory.GetFiles(directory,"*.return")
        .Select(p=>Json.Read<ManagedReturnRecord>(File.ReadAllText(p))).ToArray();}
    public ManagedReturnRecord Create(Guid order,ReturnPrepare request) { lock(sync) {
        // Runs before any read or write of the order's file.
        ManagedBankReturn.ValidateIntent(order,request);
        // Only a compensated attempt can be replaced. Its file is first copied to a history file
        // named after the old attempt id, overwriting any earlier copy for that id.
        var existing=Read(order); if(existing!=null) {
            if(existing.Stage!="compensated") throw new InvalidOperationException("return_attempt_exists");
            File.Copy(PathFor(order),PathFor(order)+"."+existing.AttemptId+".history",true);}
        // The Bonus flag is set for the tenders that include a bonus part: bonus, mixed and
        // bank_bonus.
        var record=new ManagedReturnRecord{OrderId=order,AttemptId=request.AttemptId,Stage="new",
            Prepare=Json.Write(request),Bonus=request.Tender=="bonus"||request.Tender=="mixed"||request.Tender=="bank_bonus"};
        Write(record);return record;} }
    /// <summary>
    /// Moves the record along one edge of new → prepared → invoking → front_completed → completed,
    /// or invoking → compensation_pending → compensated. The caller must name the current stage, so
    /// of two racing callers with the same expectation only the first succeeds.
    /// </summary>
    public ManagedReturnRecord Transition(Guid order,string expected,string next,string completion=null) { lock(sync) {
        var record=Read(order)??throw new InvalidOperationException("return_attempt_missing");
        if(record.Stage!=expected) throw new InvalidOperationException("return_stage_changed");
        bool allowed=(expected=="new" && next=="prepared")||(expected=="prepared"&&next=="invoking")
            ||(expected=="invoking"&&(next=="front_completed"||next=="compensation_pending"))||
            (expected=="front_completed"&&next=="completed")||(expected=="compensation_pending"&&next=="compensated");
        if(!allowed) throw new InvalidOperationException("return_transition_not_supported");
        // A front completion must carry this attempt's id, the expected evidence tag and a
        // parseable, non-empty front order id that differs from the original order. Bank returns
        // are also checked against the prepared request.
        if(next=="front_completed"){
            var front=Json.Read<ReturnComplete>(completion??throw new InvalidOperationException("return_completion_missing"));
            Guid frontOrder;
            if(front.AttemptId!=record.AttemptId || front.Evidence!="storno_order_returned_clone" ||
                !Guid.TryParse(front.FrontOrderId,out frontOrder) || frontOrder==Guid.Empty || frontOrder==order)
                throw new InvalidOperationException("return_completion_mismatch");
            var preparedReturn=Json.Read<ReturnPrepare>(record.Prepare);
            if(preparedReturn.Bank!=null) ManagedBankReturn.ValidateCompletion(
                preparedReturn,front,null);}
        // Compensation is allowed only for pure bonus tenders, and its evidence must state that
        // the callback aborted before the cheque.
        if(next=="compensation_pending"){var comp=Json.Read<ReturnCompensate>(completion??
            throw new InvalidOperationException("return_compensation_missing"));if(Json.Read<ReturnPrepare>(record.Prepare).Tender!="bonus"||
                comp.AttemptId!=record.AttemptId||comp.Evidence!="sole_callback_aborted_before_cheque")
                throw new InvalidOperationException("return_compensation_mismatch");}
        // Completion is stored whenever one is supplied, on any transition, and it replaces any
        // earlier value.
        record.Stage=next; if(completion!=null)record.Completion=completion; Write(record);return record; } }
    /// <summary>
    /// The first credit request seen while invoking is frozen. A retry with identical JSON gets the
    /// same text back, and a different request throws.
    /// </summary>
    public string CreditRequest(Guid order,ReturnCredit request) { lock(sync) {
        var record=Read(order); if(record==null||record.Stage!="invoking"||record.AttemptId!=request.AttemptId)throw new InvalidOperationException("return_not_invoking");
        var frozen=Json.Write(request); if(record.Credit!=null&&record.Credit!=frozen)throw new InvalidOperationException("return_callback_changed");
        record.Credit=frozen; Write(record); return frozen; } }
    string PathFor(Guid order){return Path.Combine(directory,order.ToString("N")+".return");}
    /// <summary>
    /// The record is written to a .tmp file flushed to disk and then swapped in with File.Replace,
    /// or File.Move when new, so a crash leaves either the old or the new record rather than a
    /// partial one. Callers already hold sync.
    /// </summary>
    void Write(ManagedReturnRecord record){var path=PathFor(record.OrderId);var tmp=path+".tmp";var bytes=Encoding.UTF8.GetBytes(Json.Write(record));
        using(var stream=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){
            stream.Write(bytes,0,bytes.Length);
            stream.Flush(true);}
        if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
    /// <summary>
    /// Parses a server reply and throws SerializationException unless it echoes this order,
    /// attempt, action, state and offline flag and has an entry id array.
    /// </summary>
    public static ReturnAck Acknowledge(string reply,Guid order,string attempt,string action,string state,
        bool offlineEscrow=false) {
        var ack=Json.Read<ReturnAck>(reply); Guid entry;
        Guid receipt;
        // For credit actions, offline escrow requires no entry ids and a non-empty receipt Guid.
        // Otherwise there must be exactly one entry id, and it must parse to a non-empty Guid.
        // Other actions only need a non-null entry id array.
        if(ack.OrderId!=PosApi.OrderId(order)||ack.AttemptId!=attempt||ack.Action!=action||ack.State!=state||
            ack.OfflineDeferred!=offlineEscrow||ack.EntryIds==null||action=="credit"&&(offlineEscrow?
            ack.EntryIds.Length!=0||!Guid.TryParse(ack.OfflineReceipt,out receipt)||receipt==Guid.Empty:
            ack.EntryIds.Length!=1||!Guid.TryParse(ack.EntryIds[0],out entry)||entry==Guid.Empty))
            throw new SerializationException("return_ack_mismatch");
        return ack; }
}
/// <summary>
/// Persisted state of one order's return attempt. Prepare, Credit and Completion hold the raw JSON
/// of the requests they came from.
/// </summary>
[DataContract] public sealed class ManagedReturnRecord {
    [DataMember(IsRequired=true)]public Guid OrderId;
    [DataMember(IsRequired=true)]public string AttemptId,Stage,Prepare;
    [DataMember]public bool Bonus;[DataMember]public string Credit,Completion;
    /// <summary>
    /// True only for a pure bonus tender whose callback aborted, did not succeed, and whose payment
    /// processing failed.
    /// </summary>
    public bool CanCompensate(bool callbackAborted,bool callbackSucceeded,bool paymentsProcessingFailed)
    { return Json.Read<ReturnPrepare>(Prepare).Tender=="bonus" && callbackAborted &&
        !callbackSucceeded && paymentsProcessingFailed; }
}
[DataContract]public class ReturnRequest {[DataMember(Name="key")]public string Key;[DataMember(Name="attempt_id")]public string AttemptId;}
/// <summary>
/// Members marked EmitDefaultValue=false are left out of the output when false or null.
/// </summary>
[DataContract]public sealed class ReturnPrepare:ReturnRequest {[DataMember(Name="offline_escrow",EmitDefaultValue=false)]public bool OfflineEscrow;[DataMember(Name="settlement_id")]public string SettlementId;
    [DataMember(Name="payment_transaction_id")]public string TransactionId;
    [DataMember(Name="payment_type_id")]public string PaymentTypeId;
    [DataMember(Name="front_transaction_id")]public string FrontTransactionId;
    [DataMember(Name="tender")]public string Tender;
    [DataMember(Name="cash_payment_type_id",EmitDefaultValue=false)]public string CashPaymentTypeId;
    [DataMember(Name="owned_subset",EmitDefaultValue=false)]public OwnedReturnSubset OwnedSubset;
    [DataMember(Name="bank",EmitDefaultValue=false)]public BankReturnIdentity Bank;
    [DataMember(Name="external",EmitDefaultValue=false)]public ExternalReturnBinding External;}
[DataContract]public sealed class ReturnCredit:ReturnRequest {[DataMember(Name="front_transaction_id")]public string FrontTransactionId;[DataMember(Name="payment_type_id")]public string PaymentTypeId;
    [DataMember(Name="amount")]public string Amount;[DataMember(Name="subset_evidence",EmitDefaultValue=false)]public OwnedReturnEvidence SubsetEvidence;}
[DataContract]public sealed class ReturnComplete:ReturnRequest {[DataMember(Name="front_order_id")]public string FrontOrderId;
    [DataMember(Name="evidence")]public string Evidence;
    [DataMember(Name="bank_result",EmitDefaultValue=false)]public BankReturnResult BankResult;
    [DataMember(Name="subset_evidence",EmitDefaultValue=false)]public OwnedReturnEvidence SubsetEvidence;}
[DataContract]public sealed class ReturnCompensate:ReturnRequest{[DataMember(Name="evidence")]public string Evidence;}
/// <summary>
/// Acknowledge checks OrderId, AttemptId, Action, State, OfflineDeferred, EntryIds and, for offline
/// credits, OfflineReceipt.
/// </summary>
[DataContract]public sealed class ReturnAck {
    [DataMember(Name="offline_deferred")]public bool OfflineDeferred;[DataMember(Name="offline_receipt")]public string OfflineReceipt;[DataMember(Name="state",IsRequired=true)]public string State;[DataMember(Name="action",IsRequired=true)]public string Action;
    [DataMember(Name="order_id",IsRequired=true)]public string OrderId;[DataMember(Name="attempt_id",IsRequired=true)]public string AttemptId;
    [DataMember(Name="entry_ids",IsRequired=true)]public string[] EntryIds;[DataMember(Name="owned_subset")]public bool OwnedSubset;
    [DataMember(Name="reservation_fingerprint")]public string ReservationFingerprint;[DataMember(Name="money")]public string Money;
    [DataMember(Name="bonus")]public string Bonus;[DataMember(Name="refund_id")]public string RefundId;}
[DataContract]public sealed class OwnedReturnSubset{[DataMember(Name="cumulative")]public RuleRefundInput Cumulative;
    [DataMember(Name="previous_refund_id")]public string PreviousRefundId;}
[DataContract]public sealed class OwnedReturnEvidence{[DataMember(Name="kind")]public string Kind="owned_subset_after_cheque_success";
    [DataMember(Name="task_id")]public string TaskId;[DataMember(Name="front_order_id")]public string FrontOrderId;
    [DataMember(Name="device_id")]public string DeviceId;[DataMember(Name="reservation_fingerprint")]public string ReservationFingerprint;
    [DataMember(Name="cash_amount")]public string CashAmount;}
/// <summary>
/// Russian texts shown to the cashier for loyalty error codes.
/// </summary>
public static class Messages {
    public const string Offline="Нет связи с ZenraLor. Бонусы сейчас не списать — оплатите другим способом.";
    /// <summary>
    /// Returns null for codes that are not listed, leaving the fallback to the caller.
    /// </summary>
    public static string OfflineRefusal(string code){switch(code){
        case "offline_card_unknown": return "Эта карта ещё не подготовлена для работы без связи на этой кассе. Нужна связь с ZenraLor.";
        case "offline_expired": return "Срок работы карты без связи истёк. Подключите кассу к ZenraLor или оплатите без карты лояльности.";
        case "offline_reserve_exhausted": return "Недостаточно бонусов в резерве этой кассы. Уменьшите списание или восстановите связь.";
        case "offline_clock_invalid": return "Изменилось время кассы. Проверьте дату и время и восстановите связь с ZenraLor.";
        case "offline_reconciliation_pending": return "Предыдущие операции ожидают сверки с ZenraLor. Восстановите связь.";
        case "offline_outcome_unknown": return "Исход предыдущей операции не подтверждён. Не повторяйте оплату или возврат; требуется сверка.";
        case "offline_journal_missing": return "Не найден локальный журнал ранее выданного резерва. Восстановите настройки и журнал кассы; повторная выдача бонусов заблокирована.";
        case "offline_reward_limit_exceeded": return "Условия начисляют слишком много бонусов для одной операции. Исправьте правила программы; оплата не начата.";
        default: return null;}}
    public static string For(PosApiException e) {
    // An unknown outcome takes precedence over the code and shows the offline message.
    if(e.IsUnknownOutcome) return Offline;
    switch(e.Code) {
    case "insufficient_balance":return "Недостаточно бонусов на карте.";
    case "redeem_limit_exceeded":return "Бонусами можно оплатить только часть чека — уменьшите сумму.";
    case "card_not_found":return "Карта не найдена. Проверьте номер карты или телефон.";
    case "card_ambiguous":return "По этому телефону несколько карт — отсканируйте QR-код карты.";
    case "card_not_ready":return "Карта гостя ещё не активирована.";
    case "order_card_mismatch":return "К этому заказу уже привязана другая карта.";
    // This case falls through and shares the next case's message, as wallet_disabled does below.
    case "processing_disabled":
    case "pos_token_invalid":return "Бонусы ZenraLor не настроены на этой кассе.";
    case "wallet_disabled":
    case "wallet_suspended":return "Бонусная программа временно недоступна.";
    // Any other code gets a generic message that asks to retry or pay another way.
    default:return "Операция не прошла. Повторите или оплатите другим способом.";}}
}
}
