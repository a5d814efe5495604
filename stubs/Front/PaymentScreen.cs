// Stand-in of the POS front (see Program.cs): the tenders of the payment screen and its plug-in
// buttons. A cash or card tender the cashier enters stays on the payment screen until the payment
// proceeds, when it is added to the order; leaving the screen drops it. Tenders of an External type
// go to the order at once, since their payment system works on the order's row. Before any payment
// row is added to an order (by the cashier, another system or an edit session) the front raises
// BeforePaymentAdded; a handler that throws refuses the row.
//   paybutton <caption>    press a plug-in's payment-screen button on the order on the payment screen
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Front
{
    public sealed partial class FrontHost
    {
        /// <summary>Tenders entered on the payment screen and not yet on the order, by order.</summary>
        private readonly Dictionary<Guid, List<PaymentItem>> screenTenders = new Dictionary<Guid, List<PaymentItem>>();

        [Command("paybutton", "<caption>  press a plug-in's payment-screen button on the order on the payment screen")]
        private void PayButton(string caption)
        {
            var order = PayScreenOrder();
            var button = paymentScreenButtons.Named(caption);
            try { button.Value((order, this, this, (button.Key, caption, true, null))); }
            catch (OperationCanceledException e) { Print("[front] " + caption + " cancelled: " + e.Message); }
            if (GetOrderById(order.Id).Status != OrderStatus.Closed && currentScreen is OrderPayScreen) ScreenUpdated(order.Id);
        }

        /// <summary>What the payment screen shows: the order's rows, then the tenders entered on it.</summary>
        private IReadOnlyList<IPaymentItem> ScreenRows(Order order)
        {
            lock (screenTenders)
                return order.Payments.Concat(screenTenders.TryGetValue(order.Id, out var entered)
                    ? entered.Where(t => order.Payments.All(p => p.Id != t.Id)) : Enumerable.Empty<PaymentItem>()).ToList();
        }

        private void Enter(Guid order, PaymentItem tender)
        {
            lock (screenTenders)
            {
                if (!screenTenders.TryGetValue(order, out var entered)) screenTenders[order] = entered = new List<PaymentItem>();
                entered.Add(tender);
            }
        }

        /// <summary>Drops a tender entered on the screen; false when the row is on the order.</summary>
        private bool Unenter(Guid order, Guid id)
        {
            lock (screenTenders) return screenTenders.TryGetValue(order, out var entered) && entered.RemoveAll(t => t.Id == id) > 0;
        }

        private void DropTenders(Guid order) { lock (screenTenders) screenTenders.Remove(order); }

        /// <summary>Adds the tenders entered on the screen to the order, all or none.</summary>
        private void CommitTenders(Guid id)
        {
            var order = (Order)GetOrderById(id);
            var entered = ScreenRows(order).Skip(order.Payments.Count).Cast<PaymentItem>().ToList();
            foreach (var tender in entered) BeforeAdding(tender, order);
            if (entered.Count > 0) Change(id, s => s.Payments.AddRange(entered));
            DropTenders(id);
        }

        /// <summary>Tells the plug-ins a payment row is about to be added; a refusal throws.</summary>
        private void BeforeAdding(IPaymentItem row, IOrder order) { beforePaymentAdded.Raise((row, order, this)); }
    }
}
