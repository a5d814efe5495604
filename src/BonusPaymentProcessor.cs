/*
 * Pays an order with loyalty bonuses, sending each step either to the rules processor in
 * bonuses.Rules or to direct redemption through bonuses. CollectData picks the card code and
 * stores it as CardRef rollback data. OnPaymentAdded and Pay read that data back and fall back to
 * the order's card. OnPaymentAdded sets the payment sum, Pay and PaySilently redeem it, and the
 * four cancel and return entry points share CancelOrReturn. Every rules call goes through
 * RuleAction, so any failure in it reaches the cashier as a PaymentActionFailedException.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty
{
    /// <summary>
    /// Бонусы как тип оплаты. При добавлении оплаты сумма ограничивается доступными бонусами,
    /// при оплате бонусы списываются, отмена и возврат оплаты возвращают списание.
    /// Заказы, которые ведёт процессор правил, обрабатываются через него.
    /// </summary>
    internal sealed class BonusPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Shared bonus service; its Rules member may be null, and each rules branch checks that
        /// either through UseRules or with an explicit null test.
        /// </summary>
        private readonly Bonuses bonuses;
        public BonusPaymentProcessor(Bonuses bonuses) { this.bonuses = bonuses; }

        public string PaymentSystemKey { get { return Bonuses.PaymentSystemKey; } }
        public string PaymentSystemName { get { return "Бонусы ZenraLor"; } }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
                                IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // Orders handled by the rules processor need a card already on the order and a bonus
            // already chosen on the order screen; the order's card is stored as rollback data for
            // the later steps.
            if (UseRules(order)) { RuleAction(() => bonuses.Rules.SelectedBonus(orderId)); var code = Bonuses.CardOf(order) ?? throw new PaymentActionFailedException("Сначала выберите карту и бонусы в заказе.", false); context.SetRollbackData(new CardRef { Code = code }); return; }
            // When the order carries no card the cashier is asked for one; a null or blank answer
            // cancels the payment instead of failing it.
            var card = Bonuses.CardOf(order) ?? Bonuses.AskCard(viewManager);
            if (string.IsNullOrWhiteSpace(card)) throw new PaymentActionCancelledException();
            context.SetRollbackData(new CardRef { Code = card });
        }

        /// <summary>Сумма оплаты при её добавлении: не больше доступных бонусов и не больше суммы заказа.</summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
                                   IOperationService operations, IReceiptPrinter printer,
                                   IViewManager viewManager, IPaymentDataContext context)
        {
            // Rollback data from CollectData wins over the order's card, so a card typed only for
            // this payment is used even when the order has none.
            var card = context.GetRollbackData<CardRef>()?.Code ?? Bonuses.CardOf(order);
            if (UseRules(order, card))
            {
                // In the rules branch the payment sum becomes the bonus already selected on the
                // order, not the available balance; reading it inside RuleAction turns a lookup
                // failure into a payment failure.
                RuleAction(() => { var bonus = bonuses.Rules.SelectedBonus(order.Id); operations.ChangePaymentItemSum(bonus, 0, bonus, paymentItem, order, operations.GetDefaultCredentials()); });
                return;
            }
            viewManager.ChangeProgressBarMessage("ZenraLor: проверяем бонусы…");
            Core.Card info;
            try
            {
                // The card is checked against the order's current ResultSum, and a PosApiException
                // is turned into the refusal text that Bonuses.Refusal builds.
                info = bonuses.Api.Identify(card, PosApi.OrderId(order.Id), order.ResultSum);
            }
            catch (PosApiException e)
            {
                throw new PaymentActionFailedException(Bonuses.Refusal(e), false);
            }
            // Берём не больше доступного остатка и не больше суммы заказа.
            var amount = Math.Min(PosApi.ParseMoney(info.RedeemAvailable), order.ResultSum);
            // A zero or negative amount leaves nothing to redeem, so the cashier sees the balance
            // instead.
            if (amount <= 0)
                throw new PaymentActionFailedException("Нет бонусов для списания. Баланс: " + info.Balance + ".", false);
            // The card is attached only when the order had none, so an order's existing card is
            // not replaced here.
            if (Bonuses.CardOf(order) == null) bonuses.Attach(order, card, operations);   // карта, названная кодом на этой оплате
            operations.ChangePaymentItemSum(amount, 0, amount, paymentItem, order, operations.GetDefaultCredentials());
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
                        IPointOfSale pointOfSale, IUser cashier, IOperationService operations,
                        IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The card is looked up first in rollback data and then on the order; with neither,
            // the payment fails before anything is redeemed.
            var card = context.GetRollbackData<CardRef>()?.Code
                       ?? Bonuses.CardOf(order)
                       ?? throw new PaymentActionFailedException("Сначала укажите карту гостя.", false);
            viewManager.ChangeProgressBarMessage("ZenraLor: списываем бонусы…");
            if (UseRules(order, card))
            {
                RuleAction(() => bonuses.Rules.Pay(order, paymentItem.Id, sum, transactionId, card));
                // The card code is recorded for reports on both branches.
                context.SetInfoForReports(card, "ZenraLor");
                return;
            }
            // The transactionId ties the redemption to this payment; the returned redeemed amount
            // and balance are only logged.
            var op = bonuses.Redeem(order, card, sum, transactionId);
            context.SetInfoForReports(card, "ZenraLor");
            PluginContext.Log.Info($"redeem {order.Id}: {op.Redeemed}, баланс {op.Balance}");
        }

        /// <summary>Тихая оплата возможна, если карта передана в данных оплаты; для заказов процессора правил —
        /// только если он сам разрешает тихий возврат.</summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // With rules enabled, a missing order id refuses silent payment. If the rules
            // processor accepts the silent case, the answer is yes. If it does not, orders it
            // would handle are refused, and only other orders reach the card check below.
            if (bonuses.Rules != null)
            {
                if (!orderId.HasValue) return false;
                if (bonuses.Rules.CanReturnSilently(orderId, sum, paymentTypeId)) return true;
                var rulesOrder = PluginContext.Operations.GetOrderById(orderId.Value);
                if (UseRules(rulesOrder, Bonuses.FromSilent(context.GetCustomData()))) return false;
            }
            // A silent payment needs a card in the custom data; the order's card alone does not
            // qualify here, although PaySilently can fall back to it.
            return Bonuses.FromSilent(context.GetCustomData()) != null;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
                                IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
                                IPaymentDataContext context)
        {
            // The card from custom data comes first, then the order's card.
            var card = Bonuses.FromSilent(context.GetCustomData()) ?? Bonuses.CardOf(order)
                       ?? throw new PaymentActionFailedException("Нет карты гостя.", false);
            if (UseRules(order, card)) { RuleAction(() => bonuses.Rules.Pay(order, paymentItem.Id, sum, transactionId, card)); return; }
            bonuses.Redeem(order, card, sum, transactionId);
        }

        /// <summary>Аннулирование оплаты бонусами.</summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
                                           IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
                                           IViewManager viewManager, IPaymentDataContext context)
            => CancelOrReturn(orderId, sum, transactionId, paymentTypeId, false);

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
                                                   IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
                                                   IPaymentDataContext context)
            => CancelOrReturn(orderId, sum, transactionId, paymentTypeId, false, true);

        /// <summary>Возврат оплаты бонусами.</summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
                                  IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
                                  IViewManager viewManager, IPaymentDataContext context)
            => CancelOrReturn(orderId, sum, transactionId, paymentTypeId, true);

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
                                          IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
                                          IPaymentDataContext context)
            => CancelOrReturn(orderId, sum, transactionId, paymentTypeId, true, true);

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
                                              IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
                                              IViewManager viewManager)
        {
            // Returns without an order are offered to the rules processor only. If
            // ExternalItemReturnCallback does not claim the return, ReturnedWithoutTransaction is
            // called, and the refusal below is still thrown.
            if (bonuses.Rules != null)
            {
                var handled = false;
                // handled is set inside the lambda because RuleAction accepts only an Action,
                // which returns no value.
                RuleAction(() => handled = bonuses.Rules.ExternalItemReturnCallback(orderId, sum, paymentTypeId, pointOfSale?.Id));
                if (handled) return;
                RuleAction(() => bonuses.Rules.ReturnedWithoutTransaction(orderId, sum, paymentTypeId));
            }
            throw new PaymentActionFailedException("Возврат бонусов без заказа не поддерживается.", false);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
                                      IOperationService operationService, IReceiptPrinter printer,
                                      IViewManager viewManager, IPaymentDataContext context)
        {
            // Only orders owned by the rules processor need work when a payment is deleted; for
            // other orders deletion does nothing here.
            if (bonuses.Rules == null || !bonuses.Rules.Owns(order.Id)) return;
            RuleAction(() => bonuses.Rules.DeleteBonus(order.Id));
            // The rules change is followed by FlushLater, as in CancelOrReturn.
            bonuses.FlushLater();
        }

        /// <summary>Общий путь отмены и возврата: заказы процессора правил уходят к нему,
        /// остальные возвращают списанные бонусы напрямую.</summary>
        /// <param name="silent">Тихий путь (без окна).</param>
        private void CancelOrReturn(Guid? orderId, decimal sum, Guid transactionId, Guid paymentTypeId,
                                    bool returned, bool silent = false)
        {
            // Example: returned true and silent true give the trace source
            // "ReturnPaymentSilently".
            var source = (returned ? "ReturnPayment" : "EmergencyCancelPayment") + (silent ? "Silently" : "");
            LegacyReturnTrace.Payment(source, "enter", orderId, paymentTypeId, transactionId, sum, null);
            try
            {
                // A null orderId goes to the rules processor whenever it exists; with an order id,
                // only orders it owns do.
                if (bonuses.Rules != null && (orderId == null || bonuses.Rules.Owns(orderId.Value)))
                {
                    // A return passes the sum to ReturnedPayment, while a cancel passes only the
                    // order and the transaction.
                    RuleAction(() => { if (returned) bonuses.Rules.ReturnedPayment(orderId, sum, transactionId, paymentTypeId, silent); else bonuses.Rules.Cancel(orderId, transactionId); });
                    bonuses.FlushLater();
                    LegacyReturnTrace.Payment(source, "handler_returned", orderId, paymentTypeId, transactionId, sum, null);
                    return;
                }
                bonuses.ReturnRedeemed(orderId, sum, transactionId);
                LegacyReturnTrace.Payment(source, "handler_returned", orderId, paymentTypeId, transactionId, sum, null);
            }
            catch (Exception e)
            {
                // The failure is traced and then rethrown unchanged, so the caller sees the
                // original exception.
                LegacyReturnTrace.Payment(source, "handler_threw", orderId, paymentTypeId, transactionId, sum, e);
                throw;
            }
        }

        /// <summary>
        /// The check itself runs inside RuleAction, so a failing UseFor becomes a payment failure
        /// instead of counting as false.
        /// </summary>
        private bool UseRules(IOrder order, string card = null)
        {
            bool result = false;
            RuleAction(() => result = bonuses.Rules != null && bonuses.Rules.UseFor(order, card));
            return result;
        }

        /// <summary>
        /// A PaymentActionFailedException passes through untouched. Any other exception is logged
        /// with its CheckoutAdapterException reason, or with its type name, and is then replaced by
        /// the offline refusal text from Messages or by a generic retry message.
        /// </summary>
        private static void RuleAction(Action action)
        {
            try { action(); }
            catch (PaymentActionFailedException) { throw; }   // честный текст уже сформирован внутри
            catch (Exception e)
            {
                var reason = (e as CheckoutAdapterException)?.Reason ?? e.GetType().Name;
                PluginContext.Log.Warn("rules payment: " + reason);
                throw new PaymentActionFailedException(Messages.OfflineRefusal(e.Message)
                    ?? "ZenraLor: оплата не подтверждена. Вернитесь в заказ и повторите.", false);
            }
        }

        /// <summary>
        /// Answers false without looking at the order or the payment.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
                                                IOperationService operationService, IReceiptPrinter printer,
                                                IViewManager viewManager, IPaymentDataContext context)
            => false;
    }

    /// <summary>
    /// Carries the card code as rollback data from CollectData to OnPaymentAdded and Pay.
    /// </summary>
    [Serializable] public sealed class CardRef { public string Code; }
}
