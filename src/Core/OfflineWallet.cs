/*
 * Keeps a durable journal of offline loyalty leases, sales, refunds and return authorizations in
 * one private directory, so a point of sale can spend reserved bonus while disconnected and replay
 * the events later. Each operation takes the directory lock and reads a State through a card,
 * order or quote index file that names a lease journal. It then changes that State and saves it
 * back. Warm obtains a lease, Quote and Reserve price baskets against its reserve, Dispatch and
 * Complete bracket the native payment, and Refund and ReturnCommand record refunds. Flush posts
 * completed events in lease and sequence order, then RetireExpired closes leases; Save leaves
 * .active and .pending marker files that tell PumpStates which journals still need work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZenraLor.Loyalty.Core
{
    public sealed class OfflineWallet
    {
        private readonly PosApi api;
        private readonly string directory;
        /// <summary>
        /// Time source for lease expiry, clock rollback checks and the LastUtc stamp; the
        /// constructor defaults it to UTC now.
        /// </summary>
        private readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Runs one step of a return protocol keyed by AttemptId: "prepare" journals an
        /// authorization, "credit" records the bonus credit, "complete" records the refund, and
        /// "compensate" abandons it. Every step runs under a single lock and answers with a
        /// ReturnAck JSON. Replaying a step with the same body returns the same answer; a different
        /// body for a recorded step throws a conflict.
        /// </summary>
        public string ReturnCommand(string order, string action, string body)
        {
            using (Lock())
            {
                var s = ReadOrder(order); var sale = Find(s, order);
                if (!sale.Closed) throw new InvalidOperationException("offline_sale_pending");
                var request = Json.Read<ReturnRequest>(body); Guid attempt;
                if (!Guid.TryParse(request.AttemptId, out attempt)) throw new InvalidOperationException("return_attempt_invalid");
                // SingleOrDefault throws if two authorizations ever share one attempt id, so
                // attempt ids must stay unique across the journal.
                var a = s.Returns.SingleOrDefault(x => x.Attempt == request.AttemptId);
                if (action == "prepare")
                {
                    var p = Json.Read<ReturnPrepare>(body);
                    // A repeated prepare is accepted only when its body text is identical to the
                    // stored one and the authorization is still live, which makes retries
                    // idempotent.
                    if (a != null) { if (a.Order != order || a.Prepare != body || a.Compensated) throw new InvalidOperationException("offline_return_conflict"); }
                    else
                    {
                        // Only one open authorization per order is allowed, and no refund may
                        // still be waiting for its native outcome.
                        if (s.Returns.Any(x => x.Order == order && !x.Compensated && x.Completion == null) || sale.Refunds.Any(x => !x.Completed)) throw new InvalidOperationException("offline_return_pending");
                        // Binds the return to this sale: the settlement id must be the sale's
                        // quote id, and the transaction id must be "checkout:" followed by that
                        // id.
                        if (p.SettlementId != sale.Calculation.Quote.Quote.Id || p.TransactionId != "checkout:" + sale.Calculation.Quote.Quote.Id) throw new InvalidOperationException("offline_return_sale_binding");
                        // An owned-subset return names the last refund event it saw (null when
                        // there is none), so a refund recorded in the meantime makes it stale.
                        if (p.OwnedSubset != null && p.OwnedSubset.PreviousRefundId != sale.Refunds.LastOrDefault()?.Event.Id) throw new InvalidOperationException("offline_return_history_changed");
                        if (p.OwnedSubset == null && sale.Refunds.Count > 0) throw new InvalidOperationException("partial_return_already_started");
                        // A full return builds its cumulative snapshot from every payment line
                        // returned in full quantity, money and bonus.
                        var cumulative = p.OwnedSubset?.Cumulative ?? new RuleRefundInput { OrderId = order, Lines = sale.Calculation.Payment.Lines.Select(x => new RuleReturnedLine { LineId = x.LineId, ReturnedQuantity = x.Quantity, MoneyReturned = x.MoneyPaid, BonusReturned = x.BonusPaid }).ToArray() };
                        // Checked against the last recorded refund; a return that adds neither
                        // money nor bonus is refused.
                        var check = RefundDelta(sale.Calculation, cumulative, sale.Refunds.LastOrDefault()?.Event.Cumulative);
                        if (RuleDecimal.Read(check.Money, 2) + RuleDecimal.Read(check.Bonus, 2) <= 0) throw new InvalidOperationException("offline_return_empty");
                        // The fingerprint is the SHA-256 hex of the prepare body and the receipt a
                        // fresh GUID; both are saved before any later step can reference them.
                        a = new ReturnAuthorization { Order = order, Attempt = request.AttemptId, Prepare = body, Cumulative = cumulative, Fingerprint = CardKey(body), Receipt = Guid.NewGuid().ToString() }; s.Returns.Add(a); Save(s);
                    }
                }
                // Catches credit, complete or compensate without a prior prepare, and an attempt
                // id reused under another order.
                if (a == null || a.Order != order) throw new InvalidOperationException("offline_return_not_prepared");
                // Later steps use the terms of the stored prepare body, never fields repeated in
                // their own bodies.
                var prepare = Json.Read<ReturnPrepare>(a.Prepare);
                // Before completion RefundId is null, so TakeWhile keeps every refund and the last
                // one is the base. After completion it stops at this authorization's own refund.
                // For refunds R1 then R2 (this one), the base is R1, so the delta stays R2 minus
                // R1 on replays.
                var before = sale.Refunds.TakeWhile(x => x.Event.Id != a.RefundId).LastOrDefault()?.Event.Cumulative;
                var delta = RefundDelta(sale.Calculation, a.Cumulative, before);
                if (action == "credit")
                {
                    var c = Json.Read<ReturnCredit>(body);
                    // The credited amount must equal the bonus delta at two decimals and be
                    // positive, and must use the front transaction and payment type fixed at
                    // prepare. Owned subsets must also carry evidence accepted by Proof, or by
                    // ExternalProof when prepare named an external return.
                    if (a.Compensated || c.FrontTransactionId != prepare.FrontTransactionId || c.PaymentTypeId != prepare.PaymentTypeId || RuleDecimal.Read(c.Amount, 2) != RuleDecimal.Read(delta.Bonus, 2) || RuleDecimal.Read(c.Amount, 2) <= 0 ||
                        (prepare.OwnedSubset != null && !(prepare.External == null ? Proof(c.SubsetEvidence, a, delta.Money) : ExternalProof(Json.Read<ExternalReturnCredit>(body).SubsetEvidence, prepare, a, delta.Bonus)))) throw new InvalidOperationException("offline_return_credit_binding");
                    // The first credit body is kept; a later credit with the same text passes, a
                    // different one throws.
                    if (a.Credit != null && a.Credit != body) throw new InvalidOperationException("offline_return_credit_conflict");
                    a.Credit = body; Save(s);
                }
                else if (action == "complete")
                {
                    if (a.Compensated || (a.Completion != null && a.Completion != body)) throw new InvalidOperationException("offline_return_completion_conflict");
                    var c = Json.Read<ReturnComplete>(body); Guid front;
                    // The front order must be a non-empty GUID and differ from the sale's order in
                    // 32-digit "N" form. A positive bonus delta needs a recorded credit first. The
                    // evidence string depends on the return type: a full return, an owned subset
                    // after an external return, or an owned subset after a cheque.
                    if (!Guid.TryParse(c.FrontOrderId, out front) || front == Guid.Empty || front.ToString("N") == order || (RuleDecimal.Read(delta.Bonus, 2) > 0 && a.Credit == null) ||
                        (prepare.OwnedSubset == null ? c.Evidence != "storno_order_returned_clone" : prepare.External != null ? !ExternalProof(Json.Read<ExternalReturnComplete>(body).SubsetEvidence, prepare, a, delta.Bonus) || c.FrontOrderId != Json.Read<ExternalReturnComplete>(body).SubsetEvidence.FrontOrderId || c.Evidence != "owned_subset_after_external_return"
                        : !Proof(c.SubsetEvidence, a, delta.Money) || c.FrontOrderId != c.SubsetEvidence.FrontOrderId || c.Evidence != "owned_subset_after_cheque_success"))
                        throw new InvalidOperationException("offline_return_completion_unproven");
                    // Bank-managed returns also pass the money delta at two decimals to
                    // ManagedBankReturn.ValidateCompletion before anything is recorded.
                    if (prepare.Bank != null) ZenraLor.Loyalty.Core.ManagedBankReturn.ValidateCompletion(prepare, c, RuleDecimal.Read(delta.Money, 2));
                    // Only the first completion appends the refund event and stores its id. A
                    // replay with the same body skips this, so it reports the same RefundId.
                    if (a.Completion == null) { var pending = AppendReturn(s, sale, a.Cumulative); a.RefundId = pending.Event.Id; a.Completion = body; Save(s); }
                }
                else if (action == "compensate")
                {
                    var c = Json.Read<ReturnCompensate>(body);
                    // Compensation is allowed only before a credit or completion exists. Marking
                    // it frees the order for a new prepare, since open checks ignore compensated
                    // authorizations.
                    if (a.Completion != null || a.Credit != null || c.Evidence != "sole_callback_aborted_before_cheque") throw new InvalidOperationException("offline_return_compensation_unproven");
                    a.Compensated = true; Save(s);
                }
                else if (action != "prepare") throw new InvalidOperationException("offline_return_action_invalid");
                // The state is "prepared", "credited", "refunded" or "compensated" to match the
                // action. Money and Bonus report this authorization's delta, not the sale's
                // running totals.
                return Json.Write(new ReturnAck { State = action == "prepare" ? "prepared" : action == "credit" ? "credited" : action == "complete" ? "refunded" : "compensated", Action = action, OrderId = order, AttemptId = request.AttemptId, EntryIds = new string[0], OfflineDeferred = true, OfflineReceipt = a.Receipt, OwnedSubset = prepare.OwnedSubset != null, ReservationFingerprint = a.Fingerprint, Money = delta.Money, Bonus = delta.Bonus, RefundId = a.RefundId });
            }
        }
        /// <summary>
        /// Accepts cheque evidence only if its kind and fingerprint match, task, front order and
        /// device are non-empty GUIDs, the front order differs from the sale order, and the cash
        /// amount equals the money delta at two decimals.
        /// </summary>
        static bool Proof(OwnedReturnEvidence proof, ReturnAuthorization a, string money) { Guid task, front, device; return proof != null && proof.Kind == "owned_subset_after_cheque_success" && proof.ReservationFingerprint == a.Fingerprint && Guid.TryParse(proof.TaskId, out task) && task != Guid.Empty && Guid.TryParse(proof.FrontOrderId, out front) && front != Guid.Empty && front.ToString("N") != a.Order && Guid.TryParse(proof.DeviceId, out device) && device != Guid.Empty && RuleDecimal.Read(proof.CashAmount, 2) == RuleDecimal.Read(money, 2); }
        /// <summary>
        /// External evidence must be a normal return matching prepare's original order, payment
        /// type and point of sale. Its native return event id must equal its front order id, a
        /// non-empty GUID differing from the sale order, and its bonus amount must equal the bonus
        /// delta.
        /// </summary>
        static bool ExternalProof(OwnedExternalReturnEvidence proof, ReturnPrepare prepare, ReturnAuthorization a, string bonus) { Guid id; return proof != null && proof.Kind == "owned_subset_after_external_return" && proof.NormalReturn && proof.ReservationFingerprint == a.Fingerprint && proof.OriginalOrderId == prepare.External.OriginalOrderId && proof.PaymentTypeId == prepare.External.PaymentTypeId && proof.PointOfSaleId == prepare.External.PointOfSaleId && proof.NativeReturnEventId == proof.FrontOrderId && Guid.TryParse(proof.FrontOrderId, out id) && id != Guid.Empty && id.ToString("N") != a.Order && RuleDecimal.Read(proof.BonusAmount, 2) == RuleDecimal.Read(bonus, 2); }
        /// <summary>
        /// Appends a refund event already marked completed; creating it takes the lease's next
        /// sequence number, so the caller must save the state.
        /// </summary>
        static OfflinePending AppendReturn(State s, OfflineSale sale, RuleRefundInput cumulative)
        {
            var c = s.Cards.Single(x => x.Lease.Id == sale.Lease);
            var pending = new OfflinePending { Event = Event(c, sale, "refund"), Completed = true };
            pending.Event.Cumulative = cumulative; sale.Refunds.Add(pending); return pending;
        }
        /// <summary>
        /// Journals a refund that happened outside this wallet. A snapshot whose JSON equals one
        /// already recorded is ignored, so repeats are harmless.
        /// </summary>
        public void RecordObservedRefund(string order, RuleRefundInput cumulative)
        {
            using (Lock())
            {
                var s = ReadOrder(order); var sale = Find(s, order);
                if (!sale.Closed || s.Returns.Any(x => x.Order == order && !x.Compensated && x.Completion == null)) throw new InvalidOperationException("offline_return_pending");
                if (sale.Refunds.Any(x => Json.Write(x.Event.Cumulative) == Json.Write(cumulative))) return;
                // Called for its checks only: it throws on a snapshot that mismatches the sale or
                // decreases the prior cumulative.
                RefundDelta(sale.Calculation, cumulative, sale.Refunds.LastOrDefault()?.Event.Cumulative);
                AppendReturn(s, sale, cumulative); Save(s);
            }
        }
        public OfflineWallet(PosApi api,string directory,Func<DateTimeOffset> clock=null)
        {
            this.api=api ?? throw new ArgumentNullException(nameof(api));
            this.directory=PrivateStorage.DirectoryPath(directory,true);
            this.clock=clock ?? (() => DateTimeOffset.UtcNow);
        }
        /// <summary>
        /// Hashes a card with SHA-256 into 64 lowercase hex characters. Journals store only this
        /// value, and IndexPath hashes it once more for card index file names.
        /// </summary>
        public static string CardKey(string card)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(card))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Returns the card's live lease, or closes an expired or sealed one and prepares a new
        /// one. The preparation key is kept in a prepare-&lt;hash&gt;.json file, so a retried or
        /// crashed call repeats the server request with the same key.
        /// </summary>
        public OfflineLease Warm(string card)
        {
            using (Lock())
            {
                var s=ReadCard(card);var key=CardKey(card);
                var current=s.Cards.SingleOrDefault(x=>IsAlias(x,key)&&!x.Closed);
                if(current!=null){
                    // Fast path: an unsealed lease that has not expired is reused without any
                    // server call.
                    if(!current.Sealed&&clock()<DateTimeOffset.Parse(current.Lease.ExpiresAt,CultureInfo.InvariantCulture))return current.Lease;
                    var old=s.Sales.Where(x=>x.Lease==current.Lease.Id).ToArray();
                    // An open return authorization on one of its sales keeps the lease open too.
                    if(old.Any(x=>!x.Cancelled&&(!x.Closed||x.SaleEvent==null||!x.SaleEvent.Acknowledged||x.Refunds.Any(r=>!r.Completed||!r.Acknowledged)))||
                        s.Returns.Any(x=>old.Any(sale=>sale.Basket.OrderId==x.Order)&&!x.Compensated&&x.Completion==null))throw new InvalidOperationException("offline_reconciliation_pending");
                    // Sealing is saved before the close request, so a crash leaves a sealed lease
                    // that takes no new sales. The next call repeats the close with the same "oc:"
                    // key.
                    current.Sealed=true;Save(s);
                    // Spent is the planned bonus of every non-cancelled sale on the lease, for
                    // example 30.00 plus 25.50 gives 55.50.
                    var spent=old.Where(x=>!x.Cancelled).Sum(x=>RuleDecimal.Read(x.Basket.PlannedBonus,2));
                    api.PostRaw("rules/offline/close",Json.Write(new CloseRequest{Key="oc:"+current.Lease.Id+":"+current.Sequence,Lease=current.Lease.Id,Sequence=current.Sequence,Spent=PosApi.Money(spent)}));
                    current.Closed=true;Save(s);
                }
                var path=Path.Combine(directory,"prepare-"+key+".json");var sf=ReadState(path,true);
                var request=sf.Preparing.SingleOrDefault(x=>x.Card==key);
                // A stored key that already produced a lease now closed is stale; it is dropped so
                // a fresh key is minted below.
                if(request!=null&&s.Cards.Any(x=>x.Closed&&x.Lease.PreparationKey==request.Key)){Delete(path);sf=ReadState(path,true);request=null;}
                if(request==null){request=new Preparing{Card=key,Key="op:"+Guid.NewGuid().ToString("N")};sf.Preparing.Add(request);Save(sf);}
                OfflineLease lease;
                try{lease=Json.Read<OfflineLease>(api.PostRaw("rules/offline/prepare",
                    Json.Write(new PrepareRequest{Key=request.Key,Card=card})));}
                catch(PosApiException e) when(!e.IsUnknownOutcome&&e.Code!="operation_pending"){Delete(path);throw;}
                Validate(lease);
                // Switches to the journal of the returned lease, which may differ from the card's
                // previous journal.
                s=ReadState(LeasePath(lease.Id),true);var existing=s.Cards.SingleOrDefault(x=>x.Lease.Id==lease.Id);
                // A lease already on disk must be identical and still open; another card receiving
                // it is added as an alias.
                if(existing!=null){if(existing.Closed||existing.Sealed||Json.Write(existing.Lease)!=Json.Write(lease))throw new InvalidOperationException("offline_lease_reopened");
                    if(!IsAlias(existing,key))existing.Aliases.Add(key);}
                else{
                    // A lease not yet journaled must echo this call's preparation key.
                    if(lease.PreparationKey!=request.Key)throw new InvalidOperationException("offline_journal_missing");
                    s.Cards.Add(new Cached{Card=key,Lease=lease});
                }
                Save(s);Delete(path);return lease;
            }
        }
        /// <summary>
        /// Looks only at the Closed and Sealed flags; expiry is checked when a sale is priced or
        /// dispatched.
        /// </summary>
        public bool HasCard(string card){using(Lock())return ReadCard(card).Cards.Any(x=>IsAlias(x,CardKey(card))&&!x.Closed&&!x.Sealed);}
        public bool Owns(string order){using(Lock())return ReadOrder(order).Sales.Any(x=>x.Basket.OrderId==order&&!x.Cancelled);}
        public OfflineSale Sale(string order){using(Lock())return ReadOrder(order).Sales.SingleOrDefault(x=>x.Basket.OrderId==order&&!x.Cancelled);}
        public OfflineSale QuoteSnapshot(string quote){using(Lock())return ReadIndex("quote",quote).Sales.SingleOrDefault(x=>x.Calculation.Quote.Quote.Id==quote);}
        public OfflineLease LeaseFor(string order){using(Lock()){var s=ReadOrder(order);var sale=Find(s,order);return s.Cards.Single(x=>x.Lease.Id==sale.Lease).Lease;}}
        public decimal Remaining(string card){using(Lock()){var s=ReadCard(card);return Remaining(s,CachedCard(s,card));}}

        /// <summary>
        /// Reserve minus the planned bonus of non-cancelled sales on the lease. Example: reserve
        /// 100.00, sales of 30.00 and 25.50 and a cancelled 10.00 leave 44.50.
        /// </summary>
        static decimal Remaining(State s,Cached c)=>RuleDecimal.Read(c.Lease.Reserve,2)-s.Sales.Where(x=>x.Lease==c.Lease.Id&&!x.Cancelled).Sum(x=>RuleDecimal.Read(x.Basket.PlannedBonus,2));
        static bool IsAlias(Cached c,string key)=>c.Card==key||c.Aliases.Contains(key);
        static Cached CachedCard(State s,string card)=>s.Cards.SingleOrDefault(x=>IsAlias(x,CardKey(card))&&!x.Closed&&!x.Sealed)??throw new InvalidOperationException("offline_card_unknown");
        static OfflineSale Find(State s,string order)=>s.Sales.SingleOrDefault(x=>x.Basket.OrderId==order&&!x.Cancelled)??throw new InvalidOperationException("offline_sale_unknown");

        /// <summary>
        /// Prices a basket as generation 1 without journaling it; Reserve is the step that stores
        /// the sale.
        /// </summary>
        public OfflineCalculation Quote(string card,RuleBasket basket)
        {
            using(Lock())
            {
                var s=ReadCard(card);var c=CachedCard(s,card);CheckClock(s,c);
                if(RuleDecimal.Read(basket.PlannedBonus,2)>Remaining(s,c))throw new InvalidOperationException("offline_reserve_exhausted");
                return OfflineRules.Quote(c.Lease,basket,clock(),null,1,null,Remaining(s,c));
            }
        }
        /// <summary>
        /// Idempotent per order id: an existing non-cancelled sale is returned if card and basket
        /// match exactly. After a cancellation a new quote is made whose generation is one higher
        /// and which points to the previous quote id.
        /// </summary>
        public OfflineSale Reserve(string card,RuleBasket basket)
        {
            using(Lock())
            {
                var final=ReadOrder(basket.OrderId).Sales.LastOrDefault(x=>x.Basket.OrderId==basket.OrderId);
                if(final==null)
                {
                    var s=ReadCard(card);
                    final=s.Sales.LastOrDefault(x=>x.Basket.OrderId==basket.OrderId);
                    // A sale found only through the card journal is saved again, which rewrites
                    // the order index that points to it.
                    if(final!=null)Save(s);
                }
                if(final!=null&&!final.Cancelled)
                {
                    if(final.Card!=CardKey(card)||Json.Write(final.Basket)!=Json.Write(basket))throw new InvalidOperationException("offline_order_changed");
                    return final;
                }
                var s1=ReadCard(card);var c=CachedCard(s1,card);CheckClock(s1,c);
                var remaining=Remaining(s1,c);
                if(RuleDecimal.Read(basket.PlannedBonus,2)>remaining)throw new InvalidOperationException("offline_reserve_exhausted");
                var calculation=OfflineRules.Quote(c.Lease,basket,clock(),null,final==null?1:final.Calculation.Quote.Quote.Generation+1,final?.Calculation.Quote.Quote.Id,remaining);
                var sale=new OfflineSale{Card=CardKey(card),Lease=c.Lease.Id,Basket=basket,Calculation=calculation};s1.Sales.Add(sale);
                // LastUtc records the time of this reservation so that CheckClock rejects a clock
                // set back before it.
                s1.LastUtc=clock().ToUniversalTime().ToString("O");Save(s1);return sale;
            }
        }
        /// <summary>
        /// Once admitted, the native payment may have run, so the sale can no longer be cancelled.
        /// </summary>
        public void Cancel(string order){using(Lock()){var s=ReadOrder(order);var sale=Find(s,order);if(sale.Admitted)throw new InvalidOperationException("offline_outcome_unknown");sale.Cancelled=true;Save(s);}}
        /// <summary>
        /// Runs a payment in two phases. Under the lock the sale is admitted and its sale event
        /// journaled. Outside the lock the native payment runs and isClosed confirms it. A sale
        /// already admitted by an earlier call is completed only if isClosed reports it closed;
        /// otherwise its outcome is unknown.
        /// </summary>
        public void Dispatch(string order,Action nativePay,Func<bool> isClosed,Action<string> persisted=null)
        {
            bool admitted;
            using(Lock())
            {
                var s=ReadOrder(order);var sale=Find(s,order);
                var c=s.Cards.Single(x=>x.Lease.Id==sale.Lease);
                if(sale.Closed)return;
                admitted=sale.Admitted;
                if(!admitted)
                {
                    CheckClock(s,c);sale.Admitted=true;
                    sale.SaleEvent=new OfflinePending{Event=Event(c,sale,"sale")};
                    sale.SaleEvent.Event.Basket=sale.Basket;sale.SaleEvent.Event.Payment=sale.Calculation.Payment;Save(s);
                }
            }
            if(admitted)
            {
                if(isClosed()){Complete(order);return;}
                throw new InvalidOperationException("offline_outcome_unknown");
            }
            // The optional callback marks each crash point: "intent" before the native payment and
            // "native" after it.
            if(persisted!=null)persisted("intent");
            nativePay();
            if(persisted!=null)persisted("native");
            if(!isClosed())throw new InvalidOperationException("offline_native_close_unconfirmed");
            Complete(order);
        }
        /// <summary>
        /// Marks an admitted sale closed and its sale event completed, which makes the event
        /// eligible for Flush.
        /// </summary>
        public void Complete(string order){using(Lock()){var s=ReadOrder(order);var sale=Find(s,order);if(!sale.Admitted||sale.SaleEvent==null)throw new InvalidOperationException("offline_admission_missing");sale.Closed=true;sale.SaleEvent.Completed=true;Save(s);}}
        /// <summary>
        /// Journals a refund for a cumulative snapshot before nativeRefund runs, then marks it
        /// completed under a second lock. A repeated snapshot returns its original delta. A
        /// matching refund left incomplete is completed only when wasReturned confirms its event
        /// id.
        /// </summary>
        public OfflineRefundDelta Refund(string order,RuleRefundInput cumulative,Action<OfflineRefundDelta> nativeRefund,Func<string,bool> wasReturned,Action<string> persisted=null)
        {
            OfflinePending pending;OfflineRefundDelta delta;
            using(Lock())
            {
                var s=ReadOrder(order);var sale=Find(s,order);
                if(!sale.Closed)throw new InvalidOperationException("offline_sale_pending");
                var json=Json.Write(cumulative);
                var same=sale.Refunds.SingleOrDefault(x=>Json.Write(x.Event.Cumulative)==json);
                if(same!=null){
                    delta=RefundDelta(sale.Calculation,cumulative,sale.Refunds.TakeWhile(x=>x.Event.Id!=same.Event.Id).LastOrDefault()?.Event.Cumulative);
                    if(same.Completed)return delta;
                    if(!wasReturned(same.Event.Id))throw new InvalidOperationException("offline_outcome_unknown");
                    same.Completed=true;Save(s);return delta;
                }
                // A new snapshot waits for an open return authorization, which records its own
                // refund when it completes.
                if(s.Returns.Any(x=>x.Order==order&&!x.Compensated&&x.Completion==null))throw new InvalidOperationException("offline_return_pending");
                // Only one refund may be awaiting its native outcome at a time.
                if(sale.Refunds.Any(x=>!x.Completed))throw new InvalidOperationException("offline_outcome_unknown");
                delta=RefundDelta(sale.Calculation,cumulative,sale.Refunds.LastOrDefault()?.Event.Cumulative);
                var c=s.Cards.Single(x=>x.Lease.Id==sale.Lease);
                pending=new OfflinePending{Event=Event(c,sale,"refund")};pending.Event.Cumulative=cumulative;sale.Refunds.Add(pending);
                Save(s);
            }
            if (persisted != null) persisted("refund-intent");
            nativeRefund(delta);
            if (persisted != null) persisted("refund-native");
            using(Lock()){var s2=ReadOrder(order);Find(s2,order).Refunds.Single(x=>x.Event.Id==pending.Event.Id).Completed=true;Save(s2);}
            return delta;
        }

        /// <summary>
        /// Compares the cumulative returned snapshot with the previous snapshot (or nothing) for
        /// the same sale. It returns the money and bonus added since then and the loyalty earning
        /// to reverse. Snapshots must list every original line and can only grow.
        /// </summary>
        public static OfflineRefundDelta RefundDelta(OfflineCalculation sale,RuleRefundInput cumulative,RuleRefundInput before=null)
        {
            if(cumulative.OrderId!=sale.Payment.OrderId||cumulative.Lines.Length!=sale.Payment.Lines.Length)
                throw new InvalidOperationException("refund_order_mismatch");
            // ToDictionary throws if a snapshot lists the same LineId twice.
            var prior=(before?.Lines??new RuleReturnedLine[0]).ToDictionary(x=>x.LineId);
            var next=cumulative.Lines.ToDictionary(x=>x.LineId);
            decimal returnedMoney=0,returnedBonus=0,priorMoney=0,priorBonus=0;
            var priorEarning=new Dictionary<string,decimal>();var cumulativeEarning=new Dictionary<string,decimal>();
            foreach(var line in sale.Payment.Lines)
            {
                if(!next.TryGetValue(line.LineId,out var item))throw new InvalidOperationException("refund_requires_all_original_lines");
                var quantity=RuleDecimal.Read(item.ReturnedQuantity,3);var paidQty=RuleDecimal.Read(line.Quantity,3);
                var rm=RuleDecimal.Read(item.MoneyReturned,2);var rb=RuleDecimal.Read(item.BonusReturned,2);
                if(!prior.TryGetValue(line.LineId,out var old))
                    old=new RuleReturnedLine{ReturnedQuantity="0",MoneyReturned="0",BonusReturned="0"};
                var pm=RuleDecimal.Read(old.MoneyReturned,2);var pb=RuleDecimal.Read(old.BonusReturned,2);
                var pq=RuleDecimal.Read(old.ReturnedQuantity,3);
                if(quantity>paidQty||rm>RuleDecimal.Read(line.MoneyPaid,2)||rb>RuleDecimal.Read(line.BonusPaid,2))
                    throw new InvalidOperationException("refund_tender_exceeds_sale");
                // Money plus bonus must equal the line's net sum scaled by returned quantity and
                // truncated to cents. Example: net 10.00, 3 paid, 1 returned gives Share 3.33, so
                // the two tenders must add up to 3.33.
                if(rm+rb!=Share(RuleDecimal.Read(line.NetSum,2),quantity,paidQty))
                    throw new InvalidOperationException("refund_tenders_disagree_with_quantity");
                if(quantity<pq||rm<pm||rb<pb)throw new InvalidOperationException("refund_cumulative_decreased");
                returnedMoney+=rm;returnedBonus+=rb;priorMoney+=pm;priorBonus+=pb;
                // Single throws unless the sale has exactly one earning entry for the line.
                var earning=RuleDecimal.Read(sale.Earnings.Single(x=>x.Line==line.LineId).Amount,2);
                priorEarning[line.LineId]=Share(earning,pq,paidQty);
                cumulativeEarning[line.LineId]=Share(earning,quantity,paidQty);
            }
            decimal earned;
            // "returned_items" reverses each line's earning by quantity. Any other mode reverses
            // total earning in proportion to returned value: total 200.00, earned 20.00, 50.00
            // returned with none before gives Share(20,50,200) = 5.00.
            if(sale.RefundMode=="returned_items") earned=cumulativeEarning.Values.Sum()-priorEarning.Values.Sum();
            else
            {
                var total=RuleDecimal.Read(sale.Payment.OrderTotal,2);var saleEarned=RuleDecimal.Read(sale.Earned,2);
                // A zero order total reverses nothing and avoids dividing by zero in Share.
                earned=total==0?0:Share(saleEarned,returnedMoney+returnedBonus,total)-Share(saleEarned,priorMoney+priorBonus,total);
            }
            return new OfflineRefundDelta{Money=PosApi.Money(returnedMoney-priorMoney),Bonus=PosApi.Money(returnedBonus-priorBonus),Earned=PosApi.Money(earned)};
        }
        /// <summary>
        /// Computes amount times quantity over total in whole cents and thousandths; BigInteger
        /// division truncates toward zero. Example: Share(10.00,1,3) is 1000*1000/3000 = 333, or
        /// 3.33. A zero total throws DivideByZeroException.
        /// </summary>
        public static decimal Share(decimal amount,decimal quantity,decimal total)=>
            (decimal)(new System.Numerics.BigInteger(amount*100m)*new System.Numerics.BigInteger(quantity*1000m)/new System.Numerics.BigInteger(total*1000m))/100m;

        public void Flush()
        {
            OfflinePending[] events;
            // Takes a snapshot of completed, unacknowledged events under the lock, ordered by
            // lease id (ordinal) and then sequence, so the server receives each lease's events in
            // order.
            using(Lock())events=PumpStates().SelectMany(s=>s.Sales).SelectMany(x=>x.SaleEvent!=null?new[]{x.SaleEvent}.Concat(x.Refunds):x.Refunds).Where(x=>x.Completed&&!x.Acknowledged).OrderBy(x=>x.Event.Lease,StringComparer.Ordinal).ThenBy(x=>x.Event.Sequence).ToArray();
            foreach(var item in events)
            {
                var response=api.PostRaw("rules/offline/events",Json.Write(item.Event));
                var ack=Json.Read<Ack>(response);
                // A sale must be acknowledged as "settled" and a refund as "refunded". A mismatch
                // throws and leaves later events for the next Flush.
                if(ack.Event!=item.Event.Id||ack.State!=(item.Event.Kind=="sale"?"settled":"refunded"))throw new InvalidOperationException("offline_ack_mismatch");
                using(Lock())
                {
                    // Re-read because the journal may have changed while the post ran without the
                    // lock.
                    var s=ReadOrder(item.Event.Order);var sale=Find(s,item.Event.Order);
                    var pending=item.Event.Kind=="sale"?sale.SaleEvent:sale.Refunds.Single(x=>x.Event.Id==item.Event.Id);
                    pending.Reply=response;pending.Acknowledged=true;Save(s);
                }
            }
            RetireExpired();
        }
        /// <summary>
        /// Closes every open lease that is sealed or past expiry and has nothing left to reconcile.
        /// Each lease is sealed and saved before its close request and marked closed only after a
        /// matching acknowledgement.
        /// </summary>
        void RetireExpired()
        {
            string[] ids;
            using(Lock())ids=PumpStates().SelectMany(x=>x.Cards).Where(x=>!x.Closed&&(x.Sealed||clock()>=DateTimeOffset.Parse(x.Lease.ExpiresAt,CultureInfo.InvariantCulture))).Select(x=>x.Lease.Id).ToArray();
            foreach(var id in ids)
            {
                CloseRequest request;
                using(Lock())
                {
                    var s=ReadState(LeasePath(id));var c=s.Cards.Single(x=>x.Lease.Id==id);
                    var sales=s.Sales.Where(x=>x.Lease==id).ToArray();
                    // Skips a lease while any admitted sale is not closed and acknowledged, any
                    // refund is not completed and acknowledged, or a return authorization is open.
                    if(sales.Any(x=>x.Admitted&&(!x.Closed||x.SaleEvent==null||!x.SaleEvent.Acknowledged)||x.Refunds.Any(r=>!r.Completed||!r.Acknowledged))||
                        s.Returns.Any(x=>sales.Any(sale=>sale.Basket.OrderId==x.Order)&&!x.Compensated&&x.Completion==null))continue;
                    // Sales never admitted are cancelled, so only admitted sales count toward
                    // spent.
                    foreach(var sale in sales.Where(x=>!x.Admitted))sale.Cancelled=true;
                    c.Sealed=true; Save(s);
                    request=new CloseRequest{Key="oc:"+id+":"+c.Sequence,Lease=id,Sequence=c.Sequence,
                        Spent=PosApi.Money(sales.Where(x=>x.Admitted).Sum(x=>RuleDecimal.Read(x.Basket.PlannedBonus,2)))};
                }
                var response=Json.Read<CloseAck>(api.PostRaw("rules/offline/close",Json.Write(request)));
                if(response.State!="closed"||response.Lease!=id)throw new InvalidOperationException("offline_close_ack_mismatch");
                using(Lock())
                {var s=ReadState(LeasePath(id));s.Cards.Single(x=>x.Lease.Id==id).Closed=true;Save(s);}
            }
        }
        /// <summary>
        /// Reads every lease journal, not only marked ones, and returns completed events whether
        /// acknowledged or not.
        /// </summary>
        public OfflineEvent[] Events()
        {
            using(Lock())return Directory.EnumerateFiles(directory,"lease-*.json").Select(p=>ReadState(p)).SelectMany(s=>s.Sales).SelectMany(x=>x.SaleEvent!=null?new[]{x.SaleEvent}.Concat(x.Refunds):x.Refunds).Where(x=>x.Completed).Select(x=>x.Event).ToArray();
        }
        /// <summary>
        /// Counts admitted sales without acknowledgement, unacknowledged refunds and open return
        /// authorizations in journals that still carry a marker.
        /// </summary>
        public int Pending(){using(Lock())return PumpStates().Sum(s=>s.Sales.Sum(x=>(x.Admitted&&(x.SaleEvent==null||!x.SaleEvent.Acknowledged)?1:0)+x.Refunds.Count(r=>!r.Acknowledged))+s.Returns.Count(x=>!x.Compensated&&x.Completion==null));}

        /// <summary>
        /// Builds an event with a fresh GUID, key "oe:" plus that id and the lease's next sequence.
        /// Refund events reuse the sale's OccurredAt.
        /// </summary>
        static OfflineEvent Event(Cached c,OfflineSale sale,string kind)
        {
            var id=Guid.NewGuid().ToString();
            return new OfflineEvent
            {
                Id=id,Key="oe:"+id,Lease=c.Lease.Id,Sequence=++c.Sequence,Order=sale.Basket.OrderId,
                Kind=kind,OccurredAt=sale.Calculation.OccurredAt
            };
        }
        /// <summary>
        /// Rejects a closed or sealed lease, a clock earlier than the lease's issue time, or a
        /// clock earlier than the last reservation. An expired lease gets its own error.
        /// </summary>
        void CheckClock(State s,Cached c)
        {
            var now=clock();
            if(c.Closed||c.Sealed||now<DateTimeOffset.Parse(c.Lease.IssuedAt,CultureInfo.InvariantCulture)||
                (s.LastUtc!=null&&now<DateTimeOffset.Parse(s.LastUtc,CultureInfo.InvariantCulture)))
                throw new InvalidOperationException("offline_clock_invalid");
            if(now>=DateTimeOffset.Parse(c.Lease.ExpiresAt,CultureInfo.InvariantCulture))
                throw new InvalidOperationException("offline_expired");
        }
        /// <summary>
        /// Requires GUID ids, revision 1 or more, non-null products and rules, a rules length of at
        /// most 4194304, and an issue time before expiry.
        /// </summary>
        static void Validate(OfflineLease lease)
        {
            if(!Guid.TryParse(lease.Id,out _)||!Guid.TryParse(lease.Terminal,out _)||!Guid.TryParse(lease.Scope,out _)||!Guid.TryParse(lease.Pass,out _)||
               lease.Revision<1||lease.Products==null||lease.Rules==null||lease.Rules.Length>4194304||
               DateTimeOffset.Parse(lease.IssuedAt,CultureInfo.InvariantCulture)>=DateTimeOffset.Parse(lease.ExpiresAt,CultureInfo.InvariantCulture))
                throw new InvalidOperationException("offline_lease_invalid");
            RuleDecimal.Read(lease.Reserve,2);
        }
        /// <summary>
        /// Retries the directory lock for up to 300 tries of 10 ms, about 3 seconds. Only the
        /// listed error codes are retried, 32 and 33 being Windows sharing and lock violations and
        /// 11 EAGAIN on Unix, and any other IOException is thrown at once.
        /// </summary>
        IDisposable Lock()
        {
            var attempt=0;
            while(true)
            {
                try{return PrivateStorage.Lock(directory,".offline.lock");}
                catch(IOException e) when(attempt<300&&((e.HResult&0xffff)==32||(e.HResult&0xffff)==33||(e.HResult&0xffff)==11))
                {Thread.Sleep(10);attempt++;}
            }
        }
        /// <summary>
        /// Normalises the lease id to 32-digit "N" form; Guid.Parse throws on anything that is not
        /// a GUID.
        /// </summary>
        string LeasePath(string id)=>Path.Combine(directory,"lease-"+Guid.Parse(id).ToString("N")+".json");
        /// <summary>
        /// Hashing the key gives every card, order or quote index a fixed-length hex file name.
        /// </summary>
        string IndexPath(string kind,string key)=>Path.Combine(directory,kind+"-"+CardKey(key)+".index");
        State ReadCard(string card)=>ReadIndex("card",CardKey(card));
        State ReadOrder(string order)=>ReadIndex("order",order);
        /// <summary>
        /// A missing index yields an empty State without a Path, so lookups throw their unknown
        /// errors and Save would refuse to write it.
        /// </summary>
        State ReadIndex(string kind,string key)=>PrivateStorage.Read(IndexPath(kind,key))is byte[] b?ReadState(LeasePath(Encoding.UTF8.GetString(b))):new State();
        State ReadState(string path,bool optional=false)
        {
            var bytes=PrivateStorage.Read(path);
            // Optional reads return an empty State already bound to the path so it can be saved
            // there; required reads throw.
            if(bytes==null)return optional?new State{Path=path}:throw new InvalidOperationException("offline_journal_missing");
            // Journals are capped at 33554432 bytes (32 MiB), the same limit Save enforces.
            if(bytes.Length>33554432)throw new InvalidOperationException("offline_storage_limit");
            using(var stream=new MemoryStream(bytes))
            {
                var s=(State)Serializer().ReadObject(stream);
                if(s.Version!=1||s.Cards==null||s.Sales==null)throw new InvalidOperationException("offline_storage_invalid");
                s.Path=path;return s;
            }
        }
        static DataContractJsonSerializer Serializer()=>new DataContractJsonSerializer(typeof(State),
            new DataContractJsonSerializerSettings{MaxItemsInObjectGraph=int.MaxValue});
        /// <summary>
        /// Strips the .active or .pending suffix and removes duplicates, so a journal with both
        /// markers is read once; a marker without its journal throws offline_journal_missing.
        /// </summary>
        State[] PumpStates(){
            return Directory.EnumerateFiles(directory,"lease-*.json.active").
                Concat(Directory.EnumerateFiles(directory,"lease-*.json.pending")).
                Select(x=>x.Substring(0,x.LastIndexOf('.'))).Distinct(StringComparer.Ordinal).
                Select(p=>ReadState(p)).ToArray();
        }
        static bool NeedsDelivery(State s) =>
            s.Sales.Any(x=>(x.Admitted&&(x.SaleEvent==null||!x.SaleEvent.Acknowledged))||
                x.Refunds.Any(r=>!r.Acknowledged))||s.Returns.Any(x=>!x.Compensated&&x.Completion==null);
        void Write(string path,byte[] bytes){PrivateStorage.AtomicWrite(path,bytes,File.Exists(path));}
        /// <summary>
        /// Absent files are ignored; after a delete the directory is synced so the removal
        /// persists.
        /// </summary>
        void Delete(string path){
            if(PrivateStorage.Read(path)==null)return;
            File.Delete(path);
            PrivateStorage.SyncDirectory(directory);
        }
        /// <summary>
        /// Writes markers first, then the journal body, then the index files, and only then removes
        /// markers that no longer apply. A crash in between leaves a marker, so PumpStates revisits
        /// the journal. Indexes are rewritten only for journals holding exactly one lease.
        /// </summary>
        void Save(State s)
        {
            var path=s.Path??throw new InvalidOperationException("offline_storage_path_missing");
            byte[] body;
            using(var stream=new MemoryStream()){Serializer().WriteObject(stream,s);body=stream.ToArray();}
            if(body.Length>33554432)throw new InvalidOperationException("offline_storage_limit");
            var wasActive=s.Cards.Any(c=>!c.Closed);
            var needsDelivery=NeedsDelivery(s);
            if(wasActive)Write(path+".active",new byte[]{1});
            if(needsDelivery)Write(path+".pending",new byte[]{1});
            Write(path,body);
            if(s.Cards.Count==1)
            {
                var c=s.Cards[0];var id=Encoding.UTF8.GetBytes(c.Lease.Id);
                if(!c.Closed)
                {
                    // Card indexes are written only while the lease is open, so a closed lease is
                    // not refreshed under its card keys.
                    foreach(var key in new[]{c.Card}.Concat(c.Aliases))Write(IndexPath("card",key),id);
                }
                foreach(var sale in s.Sales)
                {
                    var oi=IndexPath("order",sale.Basket.OrderId);
                    var indexedLease=PrivateStorage.Read(oi);
                    // A cancelled sale does not take over an order index that already points to
                    // another lease, so a retry on a different lease stays reachable.
                    if(!sale.Cancelled||indexedLease==null||Encoding.UTF8.GetString(indexedLease)==c.Lease.Id)
                        Write(oi,id);
                    Write(IndexPath("quote",sale.Calculation.Quote.Quote.Id),id);
                }
            }
            if(!wasActive)Delete(path+".active");
            if(!needsDelivery)Delete(path+".pending");
        }
        /// <summary>
        /// Root of one lease journal; Path has no DataMember, so it is not serialized and ReadState
        /// sets it after loading.
        /// </summary>
        [DataContract] sealed class State
        {
            internal string Path;
            [DataMember(IsRequired=true)] public int Version=1;
            [DataMember] public string LastUtc;
            [DataMember(IsRequired=true)] public List<Cached> Cards=new List<Cached>();
            [DataMember(IsRequired=true)] public List<OfflineSale> Sales=new List<OfflineSale>();
            [DataMember(IsRequired=true)] public List<ReturnAuthorization> Returns=new List<ReturnAuthorization>();
            /// <summary>
            /// Used in prepare-&lt;hash&gt;.json files, which hold the pending preparation key for
            /// a card.
            /// </summary>
            [DataMember(IsRequired=true)] public List<Preparing> Preparing=new List<Preparing>();
        }
        /// <summary>
        /// Stores raw request bodies so that repeated steps can be compared by exact text.
        /// </summary>
        [DataContract] sealed class ReturnAuthorization
        {
            [DataMember(IsRequired=true)] public string Order;
            [DataMember(IsRequired=true)] public string Attempt;
            [DataMember(IsRequired=true)] public string Prepare;
            [DataMember(IsRequired=true)] public RuleRefundInput Cumulative;
            [DataMember(IsRequired=true)] public string Fingerprint;
            [DataMember(IsRequired=true)] public string Receipt;
            [DataMember] public string Credit;
            [DataMember] public string Completion;
            [DataMember] public string RefundId;
            [DataMember] public bool Compensated;
        }
        /// <summary>
        /// A lease as held for a card. Sequence is the last event number issued, Sealed stops new
        /// sales pending close, and Closed follows a completed close request.
        /// </summary>
        [DataContract] sealed class Cached
        {
            [DataMember(IsRequired=true)] public string Card;
            [DataMember(IsRequired=true)] public OfflineLease Lease;
            [DataMember] public int Sequence;
            [DataMember] public bool Sealed;
            [DataMember] public bool Closed;
            [DataMember(IsRequired=true)] public List<string> Aliases=new List<string>();
        }
        [DataContract] sealed class Preparing
        {
            [DataMember(IsRequired=true)] public string Card;
            [DataMember(IsRequired=true)] public string Key;
        }
        [DataContract] sealed class PrepareRequest
        {
            [DataMember(Name="key")] public string Key;
            [DataMember(Name="card")] public string Card;
        }
        /// <summary>
        /// Body of rules/offline/close; its key "oc:" plus lease id and sequence stays the same
        /// across retries while no new event is issued.
        /// </summary>
        [DataContract] sealed class CloseRequest
        {
            [DataMember(Name="key")] public string Key;
            [DataMember(Name="lease_id")] public string Lease;
            [DataMember(Name="last_sequence")] public int Sequence;
            [DataMember(Name="spent")] public string Spent;
        }
        [DataContract] sealed class Ack
        {
            [DataMember(Name="state",IsRequired=true)] public string State;
            [DataMember(Name="event_id",IsRequired=true)] public string Event;
        }
        [DataContract] sealed class CloseAck
        {
            [DataMember(Name="state",IsRequired=true)] public string State;
            [DataMember(Name="lease_id",IsRequired=true)] public string Lease;
        }
    }
}
