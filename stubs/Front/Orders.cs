// Stand-in of the POS front (see Program.cs): its orders. Each order is kept as a mutable
// OrderState; every change copies it, applies the change, increments the revision, takes an
// immutable Order snapshot (what the SDK hands out as IOrder) and raises OrderChanged. Edit
// sessions gather changes and apply them per order at SubmitChanges, all or nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace Front
{
    public sealed partial class FrontHost
    {
        private readonly Dictionary<Guid, OrderState> orders = new Dictionary<Guid, OrderState>();
        /// <summary>The order the cashier works on: the last one made or navigated to.</summary>
        private Guid? currentOrder;

        public IOrder GetOrderById(Guid id) { return TryGetOrderById(id) ?? throw new EntityNotFoundException("order " + id); }
        public IOrder TryGetOrderById(Guid id) { lock (orders) return orders.TryGetValue(id, out var state) ? state.Snapshot : null; }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (orders) return orders.TryGetValue(order.Id, out var state) && state.Data.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials)
        {
            Change(order.Id, s => s.Data[key] = item.Value);
        }

        public IEditSession CreateEditSession() { return new EditSession(); }

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var taken = ((EditSession)session).Take();
            // Each payment row the session adds is announced first (PaymentScreen.cs); a refusal drops the session.
            foreach (var row in ((EditSession)session).TakePayments()) BeforeAdding(row.Value, GetOrderById(row.Key));
            foreach (var edits in taken.GroupBy(x => x.Key, x => x.Value))
                Change(edits.Key, s => { foreach (var edit in edits) edit(s); });
        }

        public void ExecuteContinuousOperation(Action<IOperationService> operation) { operation(this); }

        /// <summary>The stand-in has no kitchen, so no order has a kitchen order.</summary>
        public IKitchenOrder TryGetKitchenOrderByOrder(IOrder order) { return null; }

        private Order Change(Guid id, Action<OrderState> edit)
        {
            Order changed;
            lock (orders)
            {
                if (!orders.TryGetValue(id, out var state)) throw new EntityNotFoundException("order " + id);
                var next = state.Copy();
                edit(next);
                next.Revision++;
                next.Snapshot = new Order(next);
                orders[id] = next;
                changed = next.Snapshot;
            }
            orderChanged.Raise(new EntityChangedEventArgs<IOrder>(changed));
            return changed;
        }

        private Order CurrentOrder()
        {
            var order = currentOrder.HasValue ? (Order)TryGetOrderById(currentOrder.Value) : null;
            return order ?? throw new InvalidOperationException("no current order: type `order` first");
        }

        [Command("order", "a new order, shown on its edit screen; it becomes the current order")]
        private void NewOrder(string rest)
        {
            Order order;
            lock (orders)
            {
                var state = new OrderState { Id = Guid.NewGuid(), Number = orders.Count + 1, Revision = 1, Status = OrderStatus.New };
                state.Snapshot = order = new Order(state);
                orders.Add(state.Id, state);
                currentOrder = state.Id;
            }
            Print("  order " + order.Number + " " + order.Id.ToString("N"));
            orderChanged.Raise(new EntityChangedEventArgs<IOrder>(order));
            ShowScreen(new OrderEditScreen(order));
        }

        [Command("item", "<product> <price> [qty]  add a catalogue product (coffee, soup) to the current order")]
        private void Item(string rest)
        {
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || words.Length > 3) throw new ArgumentException("usage: item <product> <price> [qty]");
            var product = ProductNamed(words[0]);
            decimal price = Number(words[1]), amount = words.Length == 3 ? Number(words[2]) : 1m;
            if (price < 0 || amount <= 0) throw new ArgumentException("price must be 0 or more and qty above 0");
            var order = Change(CurrentOrder().Id, s => { s.RequireNew(); s.Items.Add(new ProductLine(Guid.NewGuid(), product, amount, price, false)); });
            Print("  " + Describe(order));
        }

        private static string Describe(Order order)
        {
            var items = order.Items.OfType<ProductItem>().Where(i => !i.Deleted)
                .Select(i => i.Product.Name + " " + i.Amount.ToString("0.###", CultureInfo.InvariantCulture) + " × " + Money(i.Price) + " = " + Money(i.ResultSum));
            return "order " + order.Number + " (" + order.Status + ", rev " + order.Revision + "): " + string.Join("; ", items) + "; total " + Money(order.ResultSum);
        }

        private static string Money(decimal value) { return value.ToString("0.00##", CultureInfo.InvariantCulture); }
    }

    /// <summary>One order as the front keeps it between changes.</summary>
    internal sealed class OrderState
    {
        public Guid Id;
        public int Number, Revision;
        public OrderStatus Status;
        /// <summary>On the order a storno made: the storned order.</summary>
        public Guid? StornedOrderId;
        public Guid Guest = Guid.NewGuid();
        public List<ProductLine> Items = new List<ProductLine>();
        public List<DiscountLine> Discounts = new List<DiscountLine>();
        public List<PaymentItem> Payments = new List<PaymentItem>();
        public Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
        public Order Snapshot;

        public OrderState Copy()
        {
            var copy = (OrderState)MemberwiseClone();
            copy.Items = new List<ProductLine>(Items);
            copy.Discounts = new List<DiscountLine>(Discounts);
            copy.Payments = new List<PaymentItem>(Payments);
            copy.Data = new Dictionary<string, string>(Data, StringComparer.Ordinal);
            return copy;
        }

        public void RequireNew()
        {
            if (Status != OrderStatus.New) throw new InvalidOperationException("order " + Number + " is " + Status + ", not New");
        }

        public void AddDiscount(decimal sum, IDiscountType type)
        {
            RequireNew();
            if (!type.DiscountByFlexibleSum || sum <= 0 || sum > Items.Where(i => !i.Deleted).Sum(i => i.Gross))
                throw new ArgumentException("flexible discount " + type.Name + " of " + sum + " does not fit order " + Number);
            Discounts.Add(new DiscountLine(Guid.NewGuid(), type, sum, null, null));
        }

        /// <summary>Sets the per-item sums of the order's last discount of this type.</summary>
        public void SpreadDiscount(IReadOnlyList<ValueTuple<Guid, decimal>> sums, IDiscountType type)
        {
            RequireNew();
            int at = Discounts.FindLastIndex(d => d.Type.Id == type.Id && d.Payment == null);
            if (!type.CanApplySelectively || at < 0) throw new InvalidOperationException("no selective discount " + type.Name + " on order " + Number);
            var split = new Dictionary<Guid, decimal>();
            foreach (var (item, sum) in sums)
            {
                var line = Items.FirstOrDefault(i => i.Id == item && !i.Deleted);
                if (line == null || sum < 0 || sum > line.Gross || split.ContainsKey(item))
                    throw new ArgumentException("selective discount of " + sum + " does not fit item " + item);
                split.Add(item, sum);
            }
            Discounts[at] = Discounts[at] with { Sum = split.Values.Sum(), Split = split };
        }

        public void DeleteDiscount(Guid id)
        {
            RequireNew();
            if (Discounts.RemoveAll(d => d.Id == id) == 0) throw new InvalidOperationException("no such discount on order " + Number);
        }
    }

    internal sealed record ProductLine(Guid Id, Product Product, decimal Amount, decimal Price, bool Deleted)
    {
        public decimal Gross => Math.Round(Amount * Price, 2);
    }

    /// <summary>A discount on the order. Split is its sum by item (null: spread over the items by their
    /// sums); Payment is the payment that made it, or null.</summary>
    internal sealed record DiscountLine(Guid Id, IDiscountType Type, decimal Sum, IReadOnlyDictionary<Guid, decimal> Split, IPaymentItem Payment);

    /// <summary>An order at one revision, as the SDK hands it out.</summary>
    internal sealed class Order : IOrder
    {
        public Order(OrderState s)
        {
            Id = s.Id; Number = s.Number; Revision = s.Revision; Status = s.Status; StornedOrderId = s.StornedOrderId;
            var live = s.Items.Where(i => !i.Deleted).ToList();
            var off = live.ToDictionary(i => i.Id, i => 0m);
            var discounts = new List<IDiscountItem>();
            var applied = new List<IAppliedDiscountItem>();
            var byPayments = new List<IAppliedDiscountItem>();
            foreach (var d in s.Discounts)
            {
                var item = new DiscountItem(d.Id, d.Type, d.Payment);
                var split = d.Split ?? Spread(d.Sum, live);
                discounts.Add(item);
                // A discount that a payment made counts among the payment discounts, not on the items.
                (d.Payment == null ? applied : byPayments).Add(new AppliedDiscountItem(item, split.Values.Sum(), split));
                if (d.Payment == null)
                    foreach (var x in split.Where(x => off.ContainsKey(x.Key))) off[x.Key] += x.Value;
            }
            Items = s.Items.Select(i => (IOrderRootItem)new ProductItem(i.Id, i.Product, i.Amount, i.Price,
                i.Deleted ? 0m : i.Gross - off[i.Id], i.Deleted)).ToList();
            ResultSum = Items.OfType<ProductItem>().Where(i => !i.Deleted).Sum(i => i.ResultSum);
            Discounts = discounts;
            AppliedDiscounts = applied;
            PaymentDiscounts = byPayments;
            Payments = s.Payments.ToList();
            Guests = new IGuest[] { new Guest(s.Guest) };
        }

        public int Number { get; }
        public Guid Id { get; }
        public int Revision { get; }
        public OrderStatus Status { get; }
        public decimal ResultSum { get; }
        /// <summary>
        /// This stub fixes WasPrepaid and IsFiscalizedBeforePayment at false whatever payments the
        /// order holds, while the real front reports them for each order.
        /// </summary>
        public bool WasPrepaid => false;
        public bool IsFiscalizedBeforePayment => false;
        public Guid? StornedOrderId { get; }
        /// <summary>
        /// ParentOrderId and GroupOrderId are always null in this stub, so no order here is linked
        /// to a parent or a group as a real front order can be.
        /// </summary>
        public Guid? ParentOrderId => null;
        public Guid? GroupOrderId => null;
        public IReadOnlyList<IOrderRootItem> Items { get; }
        /// <summary>
        /// RemovedItems, Donations and Combos are always empty in this stub, while the real front
        /// fills them from the order.
        /// </summary>
        public IReadOnlyList<IRemovedOrderItem> RemovedItems => Array.Empty<IRemovedOrderItem>();
        public IReadOnlyList<IPaymentItem> Payments { get; }
        public IReadOnlyList<IPaymentItem> Donations => Array.Empty<IPaymentItem>();
        public IReadOnlyList<IOrderCombo> Combos => Array.Empty<IOrderCombo>();
        public IReadOnlyList<IGuest> Guests { get; }
        public IReadOnlyList<IDiscountItem> Discounts { get; }
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        public IReadOnlyList<IAppliedDiscountItem> PaymentDiscounts { get; }

        /// <summary>The sum spread over the items by their sums, in cents; the last item takes the rest.</summary>
        private static IReadOnlyDictionary<Guid, decimal> Spread(decimal sum, List<ProductLine> items)
        {
            var split = new Dictionary<Guid, decimal>();
            decimal total = items.Sum(i => i.Gross), left = sum;
            for (int i = 0; i < items.Count && total > 0; i++)
            {
                decimal part = i == items.Count - 1 ? left : Math.Round(sum * items[i].Gross / total, 2);
                split.Add(items[i].Id, part);
                left -= part;
            }
            return split;
        }
    }

    internal sealed record ProductItem(Guid Id, IProduct Product, decimal Amount, decimal Price, decimal ResultSum, bool Deleted) : IOrderProductItem
    {
        /// <summary>
        /// Every product item in this stub has the default status, no size and no modifiers,
        /// whatever was ordered.
        /// </summary>
        public OrderItemStatus Status => default(OrderItemStatus);
        public IProductSize Size => null;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Array.Empty<IOrderModifierItem>();
    }

    internal sealed record DiscountItem(Guid Id, IDiscountType DiscountType, IPaymentItem DiscountPaymentItem) : IDiscountItem;
    internal sealed record AppliedDiscountItem(IDiscountItem Discount, decimal DiscountSum, IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId) : IAppliedDiscountItem;
    internal sealed record Guest(Guid Id) : IGuest;

    /// <summary>A payment row of an order; added not processed.</summary>
    internal sealed record PaymentItem(Guid Id, decimal Sum, PaymentStatus Status, IPaymentType Type, object AdditionalData, Guid? GuestId, IPointOfSale PointOfSale) : IPaymentItem
    {
        /// <summary>
        /// This stub fixes these payment flags: no row is ever a prepay, a donation, processed
        /// externally or fiscalized, and CurrencyInfo is always null. Only IsProcessedAsDiscount
        /// follows the payment type.
        /// </summary>
        public bool IsPrepay => false;
        public IDonationType DonationType => null;
        public bool IsProcessedExternally => false;
        public bool IsFiscalizedExternally => false;
        public bool IsFiscalizedLocally => false;
        public bool IsProcessedAsDiscount => Type.ProcessAsDiscount;
        public ICurrencyInfo CurrencyInfo => null;
    }

    /// <summary>Changes gathered for SubmitChanges, each with the order it edits.</summary>
    internal sealed class EditSession : IEditSession
    {
        private List<KeyValuePair<Guid, Action<OrderState>>> edits = new List<KeyValuePair<Guid, Action<OrderState>>>();

        /// <summary>The gathered changes; a session submitted again submits only what was added since.</summary>
        public List<KeyValuePair<Guid, Action<OrderState>>> Take()
        {
            var taken = edits;
            edits = new List<KeyValuePair<Guid, Action<OrderState>>>();
            return taken;
        }

        private void Add(IOrder order, Action<OrderState> edit) { edits.Add(new KeyValuePair<Guid, Action<OrderState>>(order.Id, edit)); }

        /// <summary>The payment rows the gathered changes add, by order; taken like the changes.</summary>
        private List<KeyValuePair<Guid, PaymentItem>> payments = new List<KeyValuePair<Guid, PaymentItem>>();
        public List<KeyValuePair<Guid, PaymentItem>> TakePayments() { var taken = payments; payments = new List<KeyValuePair<Guid, PaymentItem>>(); return taken; }

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order) { Add(order, s => s.Data[key] = item.Value); }
        public void DeleteOrderExternalData(string key, IOrder order) { Add(order, s => s.Data.Remove(key)); }
        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) { Add(order, s => s.AddDiscount(sum, discountType)); }
        public void ChangeSelectiveDiscount(IReadOnlyList<ValueTuple<Guid, decimal>> sums, IOrder order, IDiscountType discountType) { Add(order, s => s.SpreadDiscount(sums, discountType)); }
        public void DeleteDiscount(IDiscountItem discount, IOrder order) { Add(order, s => s.DeleteDiscount(((DiscountItem)discount).Id)); }

        public void AddPaymentItem(Guid id, decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICurrencyInfo currencyInfo, IGuest guest)
        {
            var row = new PaymentItem(id, sum, PaymentStatus.NotProcessed, paymentType, additionalData, guest?.Id, FrontHost.HostPointOfSale);
            payments.Add(new KeyValuePair<Guid, PaymentItem>(order.Id, row));
            Add(order, s =>
            {
                if (s.Status == OrderStatus.Closed || sum < 0 || s.Payments.Any(p => p.Id == id))
                    throw new InvalidOperationException("payment " + id + " of " + sum + " can't be added to order " + s.Number);
                s.Payments.Add(row);
            });
        }

        public void DeletePaymentItem(IPaymentItem payment, IOrder order)
        {
            Add(order, s =>
            {
                if (s.Payments.RemoveAll(p => p.Id == payment.Id && p.Status != PaymentStatus.Processed) == 0)
                    throw new InvalidOperationException("no unprocessed payment " + payment.Id + " on order " + s.Number);
                s.Discounts.RemoveAll(d => d.Payment?.Id == payment.Id);
            });
        }
    }
}
