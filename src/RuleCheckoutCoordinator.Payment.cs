/*
 * Runs the payment stage of a rules-based loyalty checkout on the POS and tracks each order's
 * bonus redemption through to settlement. Checkout compares the payment screen with a stored
 * tender snapshot, binds execution to the active quote (offline lease or online quick binding) and
 * hands verify, invoke, materialize and navigate callbacks to the owned checkout. Missing tenders
 * are added in one edit session, and a cleanup action that deletes them again is returned. Pay,
 * Cancel, DeleteBonus and Closed move the saved runtime state between reservation, front payment,
 * cancellation and queued settlement, and send redeem, cancel and settle requests through the
 * delivery queue or the offline store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty {
    internal sealed partial class RuleCheckoutCoordinator {
        /// <summary>
        /// Refuses an order whose owned checkout is already admitted, then needs a verified payment
        /// screen and a tender snapshot taken from it. The snapshot fixes which tenders this
        /// checkout may pay.
        /// </summary>
        public void Checkout(IOrder order,IOperationService os,IViewManager vm){Gate(vm,()=>{Need(!bonuses.CheckoutAdmitted(order.Id),"owned_checkout_requires_reconciliation");Need(VerifyPaymentScreen(order,os,vm),"rules_order_required");lock(sync){var plan=Active(order.Id);IPaymentItem[] payments;Need(screenPayments.TryGetValue(order.Id,out payments),"payment_screen_snapshot_missing");
            // selectedKey is compared again inside the verify callback, against both the screen
            // snapshot and the locked order's payments, so that any tender edit made in between
            // stops the checkout.
            var selection=payments.Select(p=>new SelectedTender(p)).ToArray();string selectedKey=TenderKey(payments);
            // An offline-owned order is bound to its lease terminal and a card key derived from
            // the serialized offline quote. Otherwise the quick binding is used. The verify
            // callback rechecks the quote, the attached card, the tenders and the server
            // reservation on the locked order. The invoke callback records the quote in approved
            // only while pay() runs, which is the only window in which Pay accepts a call.
            var execution=Offline.Owns(PosApi.OrderId(order.Id))? new ExecutionDispatch.Binding(order.Id,Guid.Parse(Offline.LeaseFor(PosApi.OrderId(order.Id)).Terminal),Guid.Parse(plan.QuoteId),plan.Response.Quote.Generation,OfflineWallet.CardKey(Json.Write(Offline.Sale(PosApi.OrderId(order.Id)).Calculation.Quote))): bonuses.Quick.ExecutionBinding(order.Id,Guid.Parse(plan.QuoteId),plan.Response.Quote.Generation);bonuses.ExecuteOwnedCheckout(execution,os,order.Revision,null,(bound,locked)=>{Need(Active(locked.Id).QuoteId==plan.QuoteId,"owned_checkout_quote_changed");Need(Load(locked.Id).CardHash==Hash(bound.TryGetOrderExternalDataByKey(locked,"zenralor.card")??""),"attached_card_changed");IPaymentItem[] current;Need(screenPayments.TryGetValue(locked.Id,out current)&&TenderKey(current)==selectedKey&&TenderKey(locked.Payments)==selectedKey,"owned_checkout_tenders_changed");Adapter(bound).VerifyBeforePayment(plan,locked,locked.Payments);var server=ServerState(locked.Id,plan);var state=Load(locked.Id);Need(state.PaymentReservation&&server.State=="redeemed"&&server.Redemption?.QuoteId==plan.QuoteId&&server.Redemption.TransactionId==state.TransactionId,"server_quote_not_payable");},(bound,locked,pay)=>{Need(!approved.ContainsKey(locked.Id),"owned_checkout_invocation_already_active");approved.Add(locked.Id,plan.QuoteId);try{pay();}finally{approved.Remove(locked.Id);}},(bound,locked)=>MaterializePayments(bound,locked,plan,selection),(bound,locked)=>vm.NavigateToOrderAfterOperation(locked));}},null);}
        /// <summary>
        /// Returns null when every selected tender already exists. Otherwise it returns a cleanup
        /// action that the caller owns and must run to undo the added tenders.
        /// </summary>
        private Action MaterializePayments(IOperationService bound,IOrder order,RuleCheckoutPlan plan,SelectedTender[] selection){
            Need(preparingPayments==null&&order.Id==plan.Baseline.OrderId&&!order.WasPrepaid&&!order.Donations.Any()&&!SdkCompatibility.FiscalizationStarted(order),"owned_payment_preparation_state_changed");
            // Existing tenders must have distinct ids, each match a selected row, and still be
            // unprocessed, non-prepay and non-donation. For example, one extra tender typed on the
            // order fails here.
            var expected=selection.ToDictionary(p=>p.Id);var current=order.Payments.ToArray();Need(current.Select(p=>p.Id).Distinct().Count()==current.Length&&current.All(p=>expected.TryGetValue(p.Id,out var row)&&row.Matches(p)&&p.Status==PaymentStatus.NotProcessed&&!p.IsPrepay&&p.DonationType==null),"owned_checkout_existing_tenders_changed");
            // missing holds the selected tenders not yet on the order, in selection order. Only
            // these are added, under their original ids.
            var missing=selection.Where(p=>current.All(existing=>existing.Id!=p.Id)).ToArray();if(missing.Length==0)return null;
            Need(current.All(p=>!SdkCompatibility.ProcessedOrFiscalized(p)),"owned_checkout_existing_tender_processed");
            // previous records the order's tenders before the additions, so that cleanup can
            // confirm the order returns to exactly this set.
            var previous=current.Select(p=>new SelectedTender(p)).ToArray();
            bonuses.BeginCheckoutPreparation(order.Id,plan.QuoteId,missing.Select(row=>row.Id).ToArray());
            // clean first deletes the added rows and only then reports the preparation as cleaned.
            // If deletion fails, the report is never made.
            Action clean=()=>{RemovePreparedPayments(bound,order.Id,missing,previous);bonuses.CheckoutPreparationCleaned(order.Id);};
            // preparingPayments is set for the duration of the edit and cleared in the finally
            // block, whether the submit succeeds or throws.
            IEditSession edit=bound.CreateEditSession();preparingPayments=new PaymentPreparation{Order=order.Id,Quote=plan.QuoteId,Rows=missing.ToDictionary(p=>p.Id)};
            // Each row is rechecked against its source tender before it is added. Tenders with a
            // foreign currency, or with additional data that is not IPaymentItemAdditionalData,
            // are rejected. A guest id must match exactly one order guest. All rows are submitted
            // together with the default credentials.
            try{foreach(var row in missing){var p=row.Source;Need(row.Matches(p)&&p.Status==PaymentStatus.NotProcessed&&!p.IsPrepay&&p.DonationType==null&&!SdkCompatibility.ProcessedOrFiscalized(p),"owned_checkout_pending_tender_processed");var data=p.AdditionalData;Need(data==null||data is IPaymentItemAdditionalData,"owned_checkout_tender_data_unsupported");var guest=p.GuestId.HasValue? order.Guests.Single(g=>g.Id==p.GuestId.Value):null;Need(p.CurrencyInfo==null,"owned_checkout_additional_currency_unsupported");edit.AddPaymentItem(row.Id,row.Sum,data as IPaymentItemAdditionalData,p.Type,order,null,guest);}bound.SubmitChanges(edit,bound.GetDefaultCredentials());return clean;}
            catch{clean();throw;}finally{preparingPayments=null;}
        }
        /// <summary>
        /// Reloads the order and deletes only the rows it added, and only while the order is New or
        /// Bill, not prepaid and not fiscalized.
        /// </summary>
        private void RemovePreparedPayments(IOperationService bound,Guid orderId,SelectedTender[] added,SelectedTender[] previous){
            var order=bound.GetOrderById(orderId);Need((order.Status==OrderStatus.New||order.Status==OrderStatus.Bill)&&!order.WasPrepaid&&!SdkCompatibility.FiscalizationStarted(order),"prepared_payment_cleanup_requires_reconciliation");
            // now keeps just the added rows still present. Every one of them must still match its
            // selection and be unprocessed before any deletion.
            var now=order.Payments.Where(payment=>added.Any(row=>row.Id==payment.Id)).ToArray();
            Need(now.All(payment=>added.Single(row=>row.Id==payment.Id).Matches(payment)&&payment.Status==PaymentStatus.NotProcessed&&!payment.IsPrepay&&payment.DonationType==null&&!SdkCompatibility.ProcessedOrFiscalized(payment)),"prepared_payment_cleanup_requires_reconciliation");
            // When none of the added rows remain, nothing is deleted. Success still requires the
            // payments to equal previous, with each earlier row matched exactly once.
            if(now.Length==0){Need(order.Payments.Count==previous.Length&&previous.All(row=>order.Payments.Count(row.Matches)==1),"prepared_payment_cleanup_not_confirmed");return;}
            // cleaningPaymentOrder marks the order while rows are deleted, so that DeleteBonus,
            // triggered by the deletion, returns without cancelling the redemption. The order is
            // re-read afterwards to confirm the result.
            IEditSession edit=bound.CreateEditSession();Need(!cleaningPaymentOrder.HasValue,"payment_cleanup_already_active");cleaningPaymentOrder=orderId;try{foreach(var payment in now)edit.DeletePaymentItem(payment,order);bound.SubmitChanges(edit,bound.GetDefaultCredentials());var after=bound.GetOrderById(orderId).Payments;Need(after.Count==previous.Length&&previous.All(row=>after.Count(row.Matches)==1),"prepared_payment_cleanup_not_confirmed");}finally{cleaningPaymentOrder=null;}
        }
        /// <summary>
        /// The planned bonus from the active quote must be positive. A zero value means no bonus
        /// was selected on the order screen.
        /// </summary>
        public decimal SelectedBonus(Guid id){ lock(sync){decimal bonus=RuleDecimal.Read(Active(id).Response.Quote.Body.BonusPlanned,2);Need(bonus>0,"select_bonus_on_order_screen_first");return bonus;}}
        /// <summary>
        /// Accepted only inside the invoke window of Checkout, and only for the exact planned bonus
        /// and attached card. A repeated call with the same transaction and payment id passes. A
        /// different one fails. The front ids are saved before the server reservation is checked
        /// again.
        /// </summary>
        public void Pay(IOrder order,Guid paymentId,decimal sum,Guid transactionId,string card){lock(sync){var plan=Active(order.Id);string invocation;Need(approved.TryGetValue(order.Id,out invocation)&&invocation==plan.QuoteId,"live_owned_payment_invocation_required");Need(sum==SelectedBonus(order.Id)&&Load(order.Id).CardHash==Hash(card),"bonus_payment_quote_mismatch");var state=Load(order.Id);string key=transactionId.ToString("N");Need(state.PaymentReservation&&state.TransactionId!=null,"payment_reservation_required");Need(state.FrontTransactionId==null||(state.FrontTransactionId==key&&state.PaymentId==paymentId),"bonus_transaction_changed");state.FrontTransactionId=key;state.PaymentId=paymentId;Save(order.Id,state);var server=ServerState(order.Id,plan);Need(server.State=="redeemed"&&server.Redemption?.TransactionId==state.TransactionId,"payment_reservation_changed");}}
        private void SendRedemption(Guid id,RuleCheckoutPlan plan,RuntimeState state,string card){
            // For offline-owned orders nothing is sent; the offline sale must still be
            // uncancelled, for the same quote and card.
            if(Offline.Owns(PosApi.OrderId(id))){var sale=Offline.Sale(PosApi.OrderId(id));Need(!sale.Cancelled&&sale.Calculation.Quote.Quote.Id==plan.QuoteId&&sale.Card==OfflineWallet.CardKey(card),"offline_reservation_changed");return;}
            // The delivery key depends only on the quote id, so each quote has a single redeem
            // key.
            string key="rr:"+plan.QuoteId;delivery.Add(id,key,"redeem",new RuleRedeemRequest{Key=key,Card=card,QuoteId=plan.QuoteId,TransactionId=state.TransactionId});
            // Any failure, including a missing reply or a redeemed amount different from the
            // planned bonus, queues a cancel for the quote before rethrowing.
            try{var row=delivery.Deliver(id,key);Need(row.Reply != null,"payment_reservation_not_confirmed");Need(RuleDecimal.Read(Json.Read<RuleMutationReply>(row.Reply).Redeemed,2)==RuleDecimal.Read(plan.Basket.PlannedBonus,2),"redemption_amount_mismatch");}
            catch{CancelCore(id,state,plan,false);throw;}
        }
        /// <summary>
        /// A cancel is refused once settlement is queued, or when a front transaction is recorded
        /// under another id.
        /// </summary>
        public void Cancel(Guid? id,Guid transactionId){ if(!id.HasValue)throw new PaymentActionFailedException("Для отмены нужен исходный заказ.",false);lock(sync){var plan=store.Load(id.Value)?.Plan;Need(plan!=null,"original_rule_snapshot_missing");var state=Load(id.Value);Need(!state.SettlementQueued&&(state.FrontTransactionId is null||state.FrontTransactionId==transactionId.ToString("N")),"cancel_transaction_or_state_mismatch");CancelCore(id.Value,state,plan,false);}}
        /// <summary>
        /// Returns early while this order's prepared payments are being removed. Otherwise it
        /// cancels the redemption unless settlement is queued.
        /// </summary>
        public void DeleteBonus(Guid id){lock(sync){if(cleaningPaymentOrder==id)return;var plan=store.Load(id)?.Plan;Need(plan!=null,"original_rule_snapshot_missing");var state=Load(id);Need(!state.SettlementQueued,"cannot_delete_settled_bonus");CancelCore(id,state,plan,false);}}
        /// <summary>
        /// CancelRequested is saved and the approval is dropped before any request is sent. An
        /// offline quote is cancelled locally unless it is already cancelled.
        /// </summary>
        private void CancelCore(Guid id,RuntimeState state,RuleCheckoutPlan plan,bool wait){Need(!bonuses.CheckoutAdmitted(id),"owned_checkout_requires_reconciliation");state.CancelRequested=true;Save(id,state);approved.Remove(id);var offline=Offline.QuoteSnapshot(plan.QuoteId);if(offline!=null){if(!offline.Cancelled)Offline.Cancel(PosApi.OrderId(id));return;}
            // With wait set, the cancel is delivered at once and must get a reply. Otherwise it
            // stays queued.
            string key="rc:"+plan.QuoteId;delivery.Add(id,key,"cancel",new RuleCancelRequest{Key=key,QuoteId=plan.QuoteId});if(wait)Need(delivery.Deliver(id,key).Reply != null,"previous_quote_cancel_pending");}
        /// <summary>
        /// Acts only on closed orders and returns if settlement is already queued. A recorded front
        /// transaction and payment id are needed only when a non-zero bonus was paid. Offline sales
        /// must carry the same serialized payment before they are completed. Online sales queue a
        /// settle request.
        /// </summary>
        public void Closed(IOrder order){if(order.Status!=OrderStatus.Closed)return;lock(sync){var plan=store.Load(order.Id)?.Plan;if(plan==null){if(Bonuses.CardOf(order)!=null)Diagnostic("closed_without_snapshot",order.Id);return;}var state=Load(order.Id);if(state.SettlementQueued)return;Need(!state.CancelRequested&&state.Pending==null,"closed_order_quote_not_active");var payment=Adapter(PluginContext.Operations).VerifyClosedOrder(plan,order);state.ReturnSource=CaptureReturnSource(plan,order);Need(state.PaymentReservation&&state.TransactionId!=null&&(RuleDecimal.Read(payment.BonusPaid,2)==0||(state.FrontTransactionId!=null&&state.PaymentId!=null)),"closed_payment_reservation_missing");string key="rs:"+plan.QuoteId;if(Offline.Owns(PosApi.OrderId(order.Id))){var sale=Offline.Sale(PosApi.OrderId(order.Id));Need(Json.Write(sale.Calculation.Payment)==Json.Write(payment),"offline_closed_payment_changed");Offline.Complete(PosApi.OrderId(order.Id));}else{delivery.Add(order.Id,key,"settle",new RuleSettleRequest{Key=key,QuoteId=plan.QuoteId,TransactionId=state.TransactionId,Payment=payment});}
            // Settlement is marked and saved last, so a failed check above leaves the order
            // unsettled and able to retry on a later close event.
            state.SettlementQueued=true;Save(order.Id,state);screenPayments.Remove(order.Id);approved.Remove(order.Id);}}
        /// <summary>
        /// The offline flush runs even if recovery throws. Flush errors are logged by exception
        /// type only and are not rethrown.
        /// </summary>
        public void RecoverAndFlush(){try{RecoverOrdersAndReturns();}finally{try{Offline.Flush();}catch(Exception e){PluginContext.Log.Warn("offline delivery: "+e.GetType().Name);}}}
    }
}
