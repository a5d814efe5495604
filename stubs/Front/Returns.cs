// Stand-in of the POS front (see Program.cs): returns, deletions and the register's cash session.
// The past-orders screen presses a plug-in's button on a past order; on the closed-orders screen
// the cashier chooses items of the current closed order to return
// (PartialOrderItemsRemovalTypeSelected, then the refund cheque of those items on the same order)
// and the removal type of a storno (RemovalTypeSelected, raised by `storno`). Items are deleted
// from an order (BeforeDeletePrintedItems or BeforeDeleteNonPrintedItems) and orders are deleted
// (BeforeDeleteOrder). Each Before… notification and each selection is cancelled by a
// subscriber's exception. A storno order reads back as a past order whose returned rows are
// deleted without write-off, with negative amounts and sums.
//   past <n> <caption>             press a past-order-screen button on past order n
//   partial-return <i>:<qty> ...   return qty of the current closed order's item i (1, 2, ...)
//   send                           send the current order's items to the kitchen: they are printed
//   delete-item <i>                delete item i of the current order (printed once sent, billed or closed)
//   delete-order                   delete the current order
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Front
{
    public sealed partial class FrontHost
    {
        private readonly Subject<ValueTuple<IOrder, IReadOnlyCollection<ValueTuple<Guid, decimal>>, IRemovalType, IUser, IViewManager>> partialOrderItemsRemovalTypeSelected
            = new Subject<ValueTuple<IOrder, IReadOnlyCollection<ValueTuple<Guid, decimal>>, IRemovalType, IUser, IViewManager>>();
        private readonly Subject<ValueTuple<IOrder, IRemovalType, IUser, IViewManager>> removalTypeSelected = new Subject<ValueTuple<IOrder, IRemovalType, IUser, IViewManager>>();
        /// <summary>Items sent to the kitchen.</summary>
        private readonly HashSet<Guid> printedItems = new HashSet<Guid>();
        /// <summary>Orders deleted: a deleted closed order reads back as a deleted past order.</summary>
        private readonly HashSet<Guid> deletedOrders = new HashSet<Guid>();
        /// <summary>Each row of a past-order storno, with the item it returns and the sum returned.</summary>
        private readonly Dictionary<Guid, (Guid Item, decimal Sum)> returnedRows = new Dictionary<Guid, (Guid, decimal)>();
        private static readonly CafeSession RegisterSession = new CafeSession(Guid.Parse("3f2a9c5e-81d4-4b6a-9e07-5c1d2b3a4f60"), Register);

        public IObservable<ValueTuple<IOrder, IReadOnlyCollection<ValueTuple<Guid, decimal>>, IRemovalType, IUser, IViewManager>> PartialOrderItemsRemovalTypeSelected => partialOrderItemsRemovalTypeSelected;
        public IObservable<ValueTuple<IOrder, IRemovalType, IUser, IViewManager>> RemovalTypeSelected => removalTypeSelected;

        public IEnumerable<IRemovalType> GetActiveRemovalTypes() { return new[] { ReturnWithoutWriteoff }; }

        /// <summary>The register's one cash session, open while the front runs (a bank return needs it).</summary>
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) { return cashRegister?.Id == Register.Id ? RegisterSession : null; }

        [Command("past", "<order number> <caption>  press a past-order-screen button on a past order")]
        private void PastButton(string rest)
        {
            int space = rest.IndexOf(' ');
            if (space < 0) throw new ArgumentException("usage: past <order number> <caption>");
            var past = GetPastOrder(OrderNumbered(rest.Substring(0, space)).Id);
            pastOrderButtons.Named(rest.Substring(space + 1).Trim())((this, past, new OrganizationDetailsInfo()));
        }

        [Command("partial-return", "<item>:<qty> ...  return quantities of the current closed order's items: the refund cheque on the order")]
        private void PartialReturn(string rest)
        {
            var order = CurrentOrder();
            if (order.Status != OrderStatus.Closed) throw new InvalidOperationException("order " + order.Number + " is " + order.Status + ", not Closed");
            var items = order.Items.OfType<ProductItem>().Where(i => !i.Deleted).ToList();
            var chosen = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(':')).Select(x =>
            {
                var item = x.Length == 2 && int.TryParse(x[0], out int n) && n >= 1 && n <= items.Count ? items[n - 1] : throw new ArgumentException("usage: partial-return <item>:<qty> ...");
                decimal amount = Number(x[1]);
                if (amount <= 0 || amount > item.Amount) throw new ArgumentException("qty " + x[1] + " does not fit item " + x[0]);
                return (item, amount);
            }).ToList();
            if (chosen.Count == 0) throw new ArgumentException("usage: partial-return <item>:<qty> ...");
            try { partialOrderItemsRemovalTypeSelected.Raise((order, chosen.Select(x => (x.item.Id, x.amount)).ToList(), ReturnWithoutWriteoff, Cashier.User, this)); }
            catch (Exception e) { Print("[front] partial return cancelled: " + Describe(e)); return; }
            // The refund gives back the share of each item's sum paid, in the order's first tender.
            var full = OrderCheque(order, true);
            var sales = chosen.Select(x =>
            {
                var sale = full.Sales.Single(s => s.OrderItemIds[0] == x.item.Id);
                return Sale(x.item.Product.Id, x.item.Id, x.amount, Math.Round(sale.Sum.Value * x.amount / x.item.Amount, 2));
            }).ToList();
            var tender = order.Payments.First(p => p.Status == PaymentStatus.Processed && !p.Type.FiscalizeAsDiscount).Type;
            Cheque(ChequeOf(order.Id, true, sales, new[] { (tender, sales.Sum(s => s.Sum.Value)) }), order, null);
        }

        /// <summary>The cashier chooses the removal type of a storno; false when a plug-in cancels it.</summary>
        private bool StornoRemovalChosen(Order order)
        {
            try { removalTypeSelected.Raise((order, ReturnWithoutWriteoff, Cashier.User, this)); return true; }
            catch (Exception e) { Print("[front] storno cancelled: " + Describe(e)); return false; }
        }

        [Command("send", "send the current order's items to the kitchen: they are printed")]
        private void Send(string rest)
        {
            var order = CurrentOrder();
            lock (printedItems) foreach (var item in order.Items) printedItems.Add(item.Id);
            Print("  order " + order.Number + ": " + order.Items.Count + " item(s) printed");
        }

        [Command("delete-item", "<item>  delete an item of the current order (printed once sent, billed or closed)")]
        private void DeleteItem(string rest)
        {
            var order = CurrentOrder();
            var items = order.Items.OfType<ProductItem>().Where(i => !i.Deleted).ToList();
            if (!int.TryParse(rest, out int n) || n < 1 || n > items.Count) throw new ArgumentException("usage: delete-item <item number>");
            var item = items[n - 1];
            bool printed;
            lock (printedItems) printed = order.Status != OrderStatus.New || printedItems.Contains(item.Id);
            var roots = new IOrderRootItem[] { item };
            try
            {
                if (printed) beforeDeletePrintedItems.Raise((order, roots, Array.Empty<IOrderModifierItem>(), new DeletionMethod(ReturnWithoutWriteoff), Cashier.User, this));
                else beforeDeleteNonPrintedItems.Raise((order, roots, Array.Empty<IOrderModifierItem>(), Cashier.User, this));
            }
            catch (Exception e) { Print("[front] deletion cancelled: " + Describe(e)); return; }
            Print("  " + Describe(Change(order.Id, s => s.Items = s.Items.Select(i => i.Id == item.Id ? i with { Deleted = true } : i).ToList())));
        }

        [Command("delete-order", "delete the current order")]
        private void DeleteOrder(string rest)
        {
            var order = CurrentOrder();
            try { beforeDeleteOrder.Raise((order, Cashier.User, this)); }
            catch (Exception e) { Print("[front] deletion cancelled: " + Describe(e)); return; }
            lock (deletedOrders) deletedOrders.Add(order.Id);
            Print("  order " + order.Number + " deleted");
        }

        private Order OrderNumbered(string number)
        {
            lock (orders) return orders.Values.FirstOrDefault(s => s.Number.ToString(CultureInfo.InvariantCulture) == number)?.Snapshot ?? throw new ArgumentException("no order " + number);
        }

        /// <summary>A new row of a past-order storno returning the item's sum.</summary>
        private Guid ReturnedRow(PastOrderItem item)
        {
            var id = Guid.NewGuid();
            lock (returnedRows) returnedRows[id] = (item.Id, item.SumWithDiscounts);
            return id;
        }

        /// <summary>The past order as read back: deleted if deleted; a storno order's rows returned without write-off.</summary>
        private PastOrder Returned(IOrder order, PastOrder past)
        {
            lock (deletedOrders) past.Deleted = deletedOrders.Contains(order.Id);
            if (!order.StornedOrderId.HasValue) return past;
            lock (returnedRows)
                past.ItemsDeletedWithoutWriteoff = past.Items.Select(i => new PastOrderItem
                {
                    Id = i.Id, SourceEventId = returnedRows.TryGetValue(i.Id, out var row) ? row.Item : (Guid?)null, Product = i.Product,
                    IsMainDish = true, Amount = -i.Amount, PayableAmount = -i.Amount, SumWithoutDiscounts = -i.SumWithoutDiscounts,
                    SumWithDiscounts = -(returnedRows.TryGetValue(i.Id, out row) ? row.Sum : i.SumWithDiscounts),
                }).ToList();
            past.Items = new List<PastOrderItem>();
            past.Storned = true;
            return past;
        }
    }

    internal sealed record DeletionMethod(IRemovalType RemovalType) : IDeletionMethod;
    internal sealed record CafeSession(Guid Id, ICashRegisterInfo CashRegister) : ICafeSession;
}
