// Stand-in of the POS front (see Program.cs): storno and past orders. A closed order is also a past
// order (GetPastOrder reads it back as one). A storno makes a new closed order whose StornedOrderId
// is the returned one, after the payment systems have returned their payments and the refund cheque
// is printed (Cheques.cs); it reads back as a past order of returned rows (Returns.cs).
//   storno                     storno the current closed order (the closed-order screen): the
//                              removal type chosen (RemovalTypeSelected, Returns.cs), each
//                              processed External payment returned (ReturnPayment; Silently when it
//                              was paid silently, or when a plug-in calls StornoOrder), the refund
//                              cheque of the order, OrderStorned
//   past-storno <n> [type]     return past order n in full for a refund of a type (cash, card,
//                              bonus; cash by default): an External type's ReturnPaymentWithoutOrder,
//                              the refund cheque naming the past order, PastOrderStorned
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Orders.Preorders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Front
{
    public sealed partial class FrontHost
    {
        private static readonly Section HostSection = new Section(Guid.Parse("b1f4c1d2-7e8a-4f35-9a61-3c2d5e7f9012"));
        private static readonly OrderType CommonOrderType = new OrderType(Guid.Parse("5b2e9c47-1a3d-4e8f-b6c0-d7e8f9a0b1c2"));
        private static readonly RemovalType ReturnWithoutWriteoff = new RemovalType(Guid.Parse("0e6c7f3a-92d4-4b1e-8f5a-6d7c8b9a0e1f"), WriteoffType.None);
        /// <summary>Orders returned in full, by a storno or a past-order storno.</summary>
        private readonly HashSet<Guid> storned = new HashSet<Guid>();

        public IOrder StornoOrder(IOrder order, ICredentials credentials) { return Storno(order.Id, true); }

        public PastOrder GetPastOrder(Guid orderId)
        {
            var order = TryGetOrderById(orderId);
            if (order == null || order.Status != OrderStatus.Closed) throw new EntityNotFoundException("past order " + orderId);
            lock (storned)
                return Returned(order, new PastOrder
                {
                    OrderId = order.Id, Storned = storned.Contains(order.Id), RestaurantSection = HostSection, OrderType = CommonOrderType,
                    SourceOrderInfo = order.StornedOrderId.HasValue ? new OrderInfo { OrderId = order.StornedOrderId.Value } : null,
                    Items = order.Items.OfType<ProductItem>().Where(i => !i.Deleted).Select(i => new PastOrderItem
                    {
                        Id = i.Id, Product = i.Product, IsMainDish = true, Amount = i.Amount, PayableAmount = i.Amount,
                        SumWithoutDiscounts = Math.Round(i.Amount * i.Price, 2), SumWithDiscounts = i.ResultSum,
                    }).ToList(),
                    ItemsDeletedWithWriteoff = new List<PastOrderItem>(), ItemsDeletedWithoutWriteoff = new List<PastOrderItem>(), GroupPastOrders = new List<PastOrder>(),
                    Payments = order.Payments.Where(p => p.Status == PaymentStatus.Processed).Select(p => new PastOrderPayment { PaymentType = p.Type, Sum = p.Sum }).ToList(),
                });
        }

        /// <summary>Returns the past order's items as given (all of them, or those a plug-in kept) for a refund of the type.</summary>
        public void StornoPastOrder(PastOrder order, IPaymentType paymentType, IRemovalType removalType, IRestaurantSection section, IOrderType orderType, ICredentials credentials, object option1, TaxationSystem? taxationSystem, object option2)
        {
            var past = GetPastOrder(order.OrderId);
            if (past.Storned || order.Items == null || order.Items.Count == 0 || removalType == null || paymentType == null)
                throw new InvalidOperationException("past order " + order.OrderId.ToString("N") + " can't be returned so");
            decimal sum = order.Items.Sum(i => i.SumWithDiscounts);
            ProcessorOf(paymentType)?.ReturnPaymentWithoutOrder(sum, order.OrderId, paymentType.Id, HostPointOfSale, Cashier.User, Printer, this);
            var id = Guid.NewGuid();
            var lines = order.Items.Select(i => new ProductLine(ReturnedRow(i), (Product)i.Product, i.Amount, Math.Round(i.SumWithDiscounts / i.Amount, 2), false)).ToList();
            var sales = order.Items.Select(i => Sale(i.Product.Id, i.Id, i.Amount, i.SumWithDiscounts)).ToList();
            if (paymentType.FiscalizeAsDiscount) Discount(sales, Spread(sales, sum));
            var payments = paymentType.FiscalizeAsDiscount ? new (IPaymentType, decimal)[0] : new[] { (paymentType, sum) };
            // The storno order is there while its refund cheque prints; a cheque that fails undoes it.
            var storno = AddStornoOrder(id, order.OrderId, lines, paymentType, sum);
            try { Cheque(ChequeOf(id, true, sales, payments), storno, order.OrderId); }
            catch { lock (orders) orders.Remove(id); throw; }
            Announce(storno);
            // Every line returned in full returns the order.
            if (past.Items.All(p => order.Items.Any(i => i.Id == p.Id && i.Amount == p.Amount))) lock (storned) storned.Add(order.OrderId);
            pastOrderStorned.Raise(new StornedPastOrderInfo
            {
                PastOrderInfo = new OrderInfo { OrderId = order.OrderId }, StornoOrderInfo = new OrderInfo { OrderId = id }, Items = order.Items,
                Payment = new PastOrderPayment { PaymentType = paymentType, Sum = sum }, RestaurantSection = section, OrderType = orderType,
            });
        }

        public IEnumerable<IRemovalType> GetRemovalTypesToStornoPastOrderItems() { return new[] { ReturnWithoutWriteoff }; }
        public IEnumerable<IPaymentType> GetPaymentTypesToStornoPastOrderItems() { return GetPaymentTypes().Where(t => t.IsEnabled); }
        /// <summary>The register has one taxation system, which the front applies itself.</summary>
        public IEnumerable<TaxationSystem> GetTaxationSystemsToStornoPastOrderItems() { return new TaxationSystem[0]; }

        [Command("storno", "storno the current closed order: its payments returned, the refund cheque, OrderStorned")]
        private void StornoCommand(string rest)
        {
            var order = CurrentOrder();
            if (order.Status == OrderStatus.Closed && !StornoRemovalChosen(order)) return;
            try { Storno(order.Id, false); }
            catch (PaymentActionFailedException e) { ShowErrorPopup(e.Message); }
        }

        [Command("past-storno", "<order number> [cash|card|bonus]  return a past order in full (refund in cash by default)")]
        private void PastStornoCommand(string rest)
        {
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 1 || words.Length > 2) throw new ArgumentException("usage: past-storno <order number> [cash|card|bonus]");
            var past = GetPastOrder(OrderNumbered(words[0]).Id);
            try { StornoPastOrder(past, PaymentTypeNamed(words.Length == 2 ? words[1] : "cash"), ReturnWithoutWriteoff, past.RestaurantSection, past.OrderType, Cashier, null, null, null); }
            catch (PaymentActionFailedException e) { ShowErrorPopup(e.Message); }
        }

        private IOrder Storno(Guid id, bool api)
        {
            var order = (Order)GetOrderById(id);
            lock (storned)
                if (order.Status != OrderStatus.Closed || storned.Contains(id)) throw new InvalidOperationException("order " + order.Number + " is not a closed order to storno");
            foreach (var row in order.Payments.Where(p => p.Status == PaymentStatus.Processed))
            {
                var processor = ProcessorOf(row.Type);
                if (processor == null) continue;
                var context = ContextOf(row);
                if (api || context.Silent) processor.ReturnPaymentSilently(context.Processed, id, row.Type.Id, context.Transaction, HostPointOfSale, Cashier.User, Printer, context);
                else processor.ReturnPayment(context.Processed, id, row.Type.Id, context.Transaction, HostPointOfSale, Cashier.User, Printer, this, context);
            }
            Cheque(OrderCheque(order, true), order, null);
            var stornoId = Guid.NewGuid();
            var storno = Announce(AddStornoOrder(stornoId, id, order.Items.OfType<ProductItem>().Where(i => !i.Deleted).Select(i => new ProductLine(Guid.NewGuid(), (Product)i.Product, i.Amount, i.Price, false)).ToList(), null, 0m));
            lock (storned) storned.Add(id);
            orderStorned.Raise((order, stornoId, Cashier.User));
            return storno;
        }

        /// <summary>The closed order a storno makes; a past-order storno's carries its refund payment.</summary>
        private Order AddStornoOrder(Guid id, Guid source, List<ProductLine> lines, IPaymentType refund, decimal sum)
        {
            var state = new OrderState { Id = id, Revision = 1, Status = OrderStatus.Closed, StornedOrderId = source, Items = lines };
            if (refund != null) state.Payments.Add(new PaymentItem(Guid.NewGuid(), sum, PaymentStatus.Processed, refund, null, null, HostPointOfSale));
            lock (orders)
            {
                state.Number = orders.Count + 1;
                state.Snapshot = new Order(state);
                orders.Add(id, state);
            }
            return state.Snapshot;
        }

        private Order Announce(Order storno)
        {
            Print("  storno order " + storno.Number + " " + storno.Id.ToString("N") + " of " + storno.StornedOrderId.Value.ToString("N"));
            orderChanged.Raise(new Resto.Front.Api.Data.Common.EntityChangedEventArgs<IOrder>(storno));
            return storno;
        }
    }

    internal sealed record Section(Guid Id) : IRestaurantSection;
    internal sealed record OrderType(Guid Id) : IOrderType;
    internal sealed record RemovalType(Guid Id, WriteoffType WriteoffType) : IRemovalType;
}
