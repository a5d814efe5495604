/*
 * Handles front-end order events for the loyalty plugin. Each event goes to the rules engine when
 * Bonuses.Rules exists and claims the order, and otherwise to a legacy flow that queues requests
 * through bonuses.Queue. Closing an order that carries a card queues one accrual, and a storno or
 * a past-order storno queues a refund. A card button or a matching barcode binds a card and shows
 * guest details. PrecheckFooter builds the precheck bonus block as XML.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty
{
    internal sealed class OrderEvents
    {
        private readonly Bonuses bonuses;
        /// <summary>
        /// Order ids already queued for legacy accrual. Only the legacy path writes here, and the
        /// set lives in memory only, so it stops a second queueing from this instance and no
        /// further.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> accrued =
            new ConcurrentDictionary<Guid, bool>();

        public OrderEvents(Bonuses bonuses)
        {
            this.bonuses = bonuses;
        }

        public void OnOrderChanged(EntityChangedEventArgs<IOrder> e)
        {
            var order = e.Entity;
            // The rules path is not deduplicated by accrued, so each change event on a closed
            // order it applies to calls Closed again.
            if (bonuses.Rules != null && order.Status == OrderStatus.Closed &&
                bonuses.Rules.UseFor(order))
            {
                bonuses.Rules.Closed(order);
                return;
            }
            // An order without a card is not marked, so a later change event after a card is
            // attached can still queue its accrual.
            if (order.Status != OrderStatus.Closed || accrued.ContainsKey(order.Id)) return;
            var card = Bonuses.CardOf(order);
            if (card == null) return;
            // The order is marked before queuing, and the key "acc:" plus the order id is the same
            // on every attempt for that order.
            accrued[order.Id] = true;
            var orderId = PosApi.OrderId(order.Id);
            var key = "acc:" + orderId;
            bonuses.Queue(key, PosApi.OrderPath(orderId, "accrue"),
                PosApi.AccrueBody(key, card,
                    Bonuses.PaidMoney(order), Bonuses.Dishes(order)));
        }

        public void OnOrderStorned(ValueTuple<IOrder, Guid, IUser> e)
        {
            // Orders not owned by the rules engine get a full refund, queued with a "storno:" key,
            // but only when they carry a card.
            if (bonuses.Rules != null && bonuses.Rules.Owns(e.Item1.Id))
            {
                bonuses.Rules.Storned(e.Item1, e.Item2);
                return;
            }
            if (Bonuses.CardOf(e.Item1) == null) return;
            var orderId = PosApi.OrderId(e.Item1.Id);
            var key = "storno:" + orderId;
            bonuses.Queue(key, PosApi.OrderPath(orderId, "refund"),
                new RefundRequest { Key = key, Full = true });
        }

        public void OnPastOrderStorned(StornedPastOrderInfo info)
        {
            // The trace runs for every past-order storno whenever rules exist, before the
            // ownership check. A missing PastOrderInfo also goes to the rules path.
            bonuses.Rules?.TracePastReturn(info);
            if (bonuses.Rules != null && (info.PastOrderInfo == null ||
                bonuses.Rules.Owns(info.PastOrderInfo.OrderId)))
            {
                bonuses.Rules.PastStorned(info);
                return;
            }
            var order = info.PastOrderInfo; var storno = info.StornoOrderInfo;
            var payment = info.Payment;
            // The legacy path skips incomplete events, payments with no positive sum, and payment
            // types that Bonuses.IsOurs reports.
            if (order == null || storno == null || payment == null ||
                payment.Sum <= 0m || Bonuses.IsOurs(payment.PaymentType)) return;
            var orderId = PosApi.OrderId(order.OrderId);
            // The refund is sent under the original order's path, while the body is built from the
            // storno order id and the payment sum and supplies its own key.
            var body = PosApi.LegacyPastRefundBody(storno.OrderId, payment.Sum);
            bonuses.Queue(body.Key, PosApi.OrderPath(orderId, "refund"), body);
        }

        public void OnCardButton(ValueTuple<IOrder, IOperationService, IViewManager> x)
        {
            var code = Bonuses.AskCard(x.Item3);
            if (!string.IsNullOrWhiteSpace(code)) Bind(x.Item1, code, x.Item2, x.Item3);
        }

        /// <summary>
        /// Returns true only when a non-empty CardPattern matches, telling the caller the barcode
        /// was consumed; IsMatch finds a match anywhere unless the pattern is anchored. Bind
        /// handles its own errors, so a failed lookup still returns true.
        /// </summary>
        public bool OnBarcode(string barcode, IOrder order, IOperationService os, IViewManager vm)
        {
            var pattern = bonuses.Config.CardPattern;
            if (string.IsNullOrEmpty(pattern) || !Regex.IsMatch(barcode, pattern)) return false;
            Bind(order, barcode, os, vm);
            return true;
        }

        /// <summary>
        /// Returns null when there is no order or no card, and on any exception it logs and returns
        /// null, so the precheck prints without the bonus block. The rules path shows quote
        /// amounts; the legacy path shows balance and accrual from Quick.Identify.
        /// </summary>
        public XElement PrecheckFooter(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                var code = order == null ? null : Bonuses.CardOf(order);
                if (code == null) return null;
                if (bonuses.Rules != null && bonuses.Rules.UseFor(order, code))
                {
                    var q = bonuses.Rules.Precheck(order).Quote.Body;
                    return new XElement("left",
                        new XElement("line"), new XElement("center", "Бонусы ZenraLor"),
                        Pair("Скидка", q.Discount), Pair("К оплате", q.NetTotal),
                        Pair("Бонусами", q.BonusPlanned), Pair("Деньгами", q.MoneyPlanned));
                }
                var info = bonuses.Quick.Identify(code,
                    PosApi.OrderId(orderId), order.ResultSum);
                var footer = new XElement("left", new XElement("line"),
                    new XElement("center", "Бонусы ZenraLor"));
                if (!string.IsNullOrEmpty(info.Level)) footer.Add(Pair("Уровень", info.Level));
                footer.Add(Pair("Бонусов на карте", info.Balance),
                    Pair("Можно оплатить бонусами", info.RedeemAvailable),
                    Pair("Начислим", info.AccrualPercent + "% от оплаты деньгами"));
                return footer;
            }
            catch (Exception x)
            {
                PluginContext.Log.Warn("ZenraLor: пречек без бонусов — " + x.Message);
                return null;
            }
        }

        /// <summary>
        /// XAttribute rejects a null value, so a null right side becomes an empty string.
        /// </summary>
        private static XElement Pair(string left, string right)
        {
            return new XElement("pair", new XAttribute("left", left),
                new XAttribute("right", right ?? ""), new XAttribute("fit", "right"));
        }

        /// <summary>
        /// The legacy path identifies the card before attaching it, so a failed lookup leaves the
        /// order unchanged. API refusals are shown through Refusal, a cancellation is silent, and
        /// any other error is logged by type name only and shown through OfflineRefusal or the
        /// fallback text.
        /// </summary>
        private void Bind(IOrder order, string code, IOperationService os, IViewManager vm)
        {
            vm.ChangeProgressBarMessage("ZenraLor: ищем карту…");
            try
            {
                if (bonuses.Rules != null && bonuses.Rules.UseFor(order, code))
                {
                    bonuses.Rules.ChooseBonus(order, code, os, vm);
                    return;
                }
                var info = bonuses.Api.Identify(code,
                    PosApi.OrderId(order.Id), order.ResultSum);
                bonuses.Attach(order, code, os);
                var who = string.IsNullOrEmpty(info.GuestName) ? "" : info.GuestName + "\n";
                var level = string.IsNullOrEmpty(info.Level) ? "" : "Уровень: " + info.Level + "\n";
                var available = info.RedeemAvailable == null
                    ? "" : "Можно списать: " + info.RedeemAvailable + "\n";
                vm.ShowOkPopup("Карта ZenraLor", who + level + "Баланс: " + info.Balance +
                    "\n" + available + "Начисление: " + info.AccrualPercent + "%");
            }
            catch (PosApiException x) { vm.ShowErrorPopup(Bonuses.Refusal(x)); }
            catch (OperationCanceledException) { }
            catch (Exception x)
            {
                PluginContext.Log.Warn("checkout identify: " + x.GetType().Name);
                vm.ShowErrorPopup(Messages.OfflineRefusal(x.Message) ??
                    "ZenraLor: карту не удалось проверить. Проверьте подключение и повторите.");
            }
        }
    }
}
