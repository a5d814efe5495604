// Stand-in of the POS front (see Program.cs): the payment screen and paying an order. A payment row
// is added not processed; paying processes each unprocessed row (an External type through the
// payment system registered for its key), prints the fiscal cheque (Cheques.cs) and closes the
// order. The front keeps, per row, the payment system's data context, the transaction and the sum
// processed, which cancel and return hand back to the payment system.
//   payscreen                      go to the payment screen of the current order
//   payment <type> [sum]           add a payment (cash, card, bonus); the sum defaults to what is left
//                                  to pay. Cash and card stay on the screen until `pay` (PaymentScreen.cs);
//                                  an External type: CollectData, BeforePaymentAdded, the row, OnPaymentAdded
//   payment-data <type> <sum> <data>  a payment added with custom data by another system, no dialogs
//   payment-delete <n>             delete row n: OnPaymentDeleting, or for a processed row
//                                  EmergencyCancelPayment (Silently when it was paid silently)
//   pay                            BeforeProceedOrderPayment, the screen's tenders added to the order,
//                                  each unprocessed row processed (Pay, or
//                                  PaySilently where CanPaySilently says so), the cheque, order Closed
//   back                           leave the payment screen (dropping its tenders) for the order edit screen
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;

namespace Front
{
    public sealed partial class FrontHost
    {
        private static readonly Dictionary<string, string> PaymentTypeAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["cash"] = "Наличные", ["card"] = "Банковская карта", ["bonus"] = "Бонусы ZenraLor",
        };
        private static readonly ReceiptPrinter Printer = new ReceiptPrinter();
        /// <summary>The front's data of each payment row, by row id.</summary>
        private readonly Dictionary<Guid, PaymentContext> paymentContexts = new Dictionary<Guid, PaymentContext>();

        public void ChangePaymentItemSum(decimal sum, decimal tipSum, decimal sumToProcess, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Change(order.Id, s =>
            {
                var row = s.Payments.FirstOrDefault(p => p.Id == paymentItem.Id);
                if (row == null || row.Status != PaymentStatus.NotProcessed || sum < 0 || tipSum < 0)
                    throw new InvalidOperationException("payment " + paymentItem.Id + " can't take the sum " + sum + " on order " + s.Number);
                SetRow(s, row with { Sum = sum });
                // A payment of a type processed as a discount becomes the payment's discount on the order.
                s.Discounts.RemoveAll(d => d.Payment?.Id == row.Id);
                if (sum > 0 && row.Type.ProcessAsDiscount && row.Type.DiscountType != null)
                    s.Discounts.Add(new DiscountLine(Guid.NewGuid(), row.Type.DiscountType, sum, null, s.Payments.First(p => p.Id == row.Id)));
            });
            var context = ContextOf(paymentItem);
            context.ToProcess = sumToProcess;
            context.Tip = tipSum;
        }

        public void PayOrder(IOrder order, bool option1, ICredentials credentials, ChequeAdditionalInfo chequeInfo) { Pay(order.Id, true); }

        [Command("payscreen", "go to the payment screen of the current order (NavigatingToPaymentScreen may keep the cashier on the order)")]
        private void PayScreen(string rest)
        {
            var order = CurrentOrder();
            if (order.Status == OrderStatus.Closed) throw new InvalidOperationException("order " + order.Number + " is closed");
            try { navigatingToPaymentScreen.Raise((order, HostPointOfSale, this, this, new NavigatingContext())); }
            catch (OperationCanceledException e) { Print("[front] stays on the order: " + e.Message); return; }
            ShowScreen(new OrderPayScreen(order));
            ScreenUpdated(order.Id);
        }

        [Command("back", "leave the payment screen for the order edit screen")]
        private void Back(string rest)
        {
            var order = PayScreenOrder();
            DropTenders(order.Id);
            ShowScreen(new OrderEditScreen(order));
        }

        [Command("payment", "<cash|card|bonus> [sum]  add a payment on the payment screen; an External type asks its payment system")]
        private void AddPayment(string rest)
        {
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 1 || words.Length > 2) throw new ArgumentException("usage: payment <cash|card|bonus> [sum]");
            var order = PayScreenOrder();
            var type = PaymentTypeNamed(words[0]);
            var processor = ProcessorOf(type);
            var context = new PaymentContext(this, null);
            var id = Guid.NewGuid();
            decimal sum = words.Length == 2 ? Number(words[1]) : Left(order);
            try
            {
                if (sum < 0) throw new ArgumentException("a payment sum is 0 or more");
                var tender = new PaymentItem(id, sum, PaymentStatus.NotProcessed, type, null, null, HostPointOfSale);
                // A cash or card tender stays on the payment screen until the payment proceeds (PaymentScreen.cs).
                if (processor == null) Enter(order.Id, tender);
                else
                {
                    processor.CollectData(order.Id, type.Id, Cashier.User, Printer, this, context);
                    BeforeAdding(tender, order);
                    lock (paymentContexts) paymentContexts[id] = context;
                    var row = AddRow(order.Id, id, sum, type, null);
                    try { processor.OnPaymentAdded((Order)GetOrderById(order.Id), row, Cashier.User, this, Printer, this, context); }
                    catch { RemoveRow(order.Id, id); throw; }
                }
            }
            catch (PaymentActionCancelledException) { Print("[front] payment not added: cancelled"); }
            catch (OperationCanceledException e) { Print("[front] payment not added: " + e.Message); }
            catch (PaymentActionFailedException e) { ShowErrorPopup(e.Message); }
            ScreenUpdated(order.Id);
        }

        [Command("payment-data", "<cash|card|bonus> <sum> <custom data>  a payment added by another system with its custom data, no dialogs")]
        private void AddPaymentData(string rest)
        {
            var words = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 3) throw new ArgumentException("usage: payment-data <cash|card|bonus> <sum> <custom data>");
            var order = PayScreenOrder();
            var row = new PaymentItem(Guid.NewGuid(), Number(words[1]), PaymentStatus.NotProcessed, PaymentTypeNamed(words[0]), new ExternalPaymentData(words[2]), null, HostPointOfSale);
            try { BeforeAdding(row, order); AddRow(order.Id, row.Id, row.Sum, row.Type, row.AdditionalData as IPaymentItemAdditionalData); }
            catch (OperationCanceledException e) { Print("[front] payment not added: " + e.Message); }
            ScreenUpdated(order.Id);
        }

        [Command("payment-delete", "<n>  delete payment row n of the order on the payment screen (a processed row is cancelled)")]
        private void DeletePayment(string rest)
        {
            var order = PayScreenOrder();
            int n = int.Parse(rest, CultureInfo.InvariantCulture);
            var rows = ScreenRows(order);
            if (n < 1 || n > rows.Count) throw new ArgumentException("order " + order.Number + " has " + rows.Count + " payment rows");
            var row = rows[n - 1];
            if (Unenter(order.Id, row.Id)) { ScreenUpdated(order.Id); return; }
            var processor = ProcessorOf(row.Type);
            var context = ContextOf(row);
            try
            {
                if (row.Status != PaymentStatus.Processed) processor?.OnPaymentDeleting(order, row, Cashier.User, this, Printer, this, context);
                else if (context.Silent) processor?.EmergencyCancelPaymentSilently(context.Processed, order.Id, row.Type.Id, context.Transaction, HostPointOfSale, Cashier.User, Printer, context);
                else processor?.EmergencyCancelPayment(context.Processed, order.Id, row.Type.Id, context.Transaction, HostPointOfSale, Cashier.User, Printer, this, context);
                RemoveRow(order.Id, row.Id);
            }
            catch (PaymentActionFailedException e) { ShowErrorPopup(e.Message); }
            ScreenUpdated(order.Id);
        }

        [Command("pay", "pay and close the order on the payment screen: each unprocessed row processed, the fiscal cheque, order Closed")]
        private void PayCommand(string rest)
        {
            var order = PayScreenOrder();
            try { Pay(order.Id, false); }
            catch (PaymentActionFailedException e) { ShowErrorPopup(e.Message); }
            catch (PaymentActionCancelledException) { Print("[front] payment cancelled"); }
            catch (OperationCanceledException e) { Print("[front] payment cancelled: " + e.Message); }
            var now = (Order)GetOrderById(order.Id);
            if (now.Status != OrderStatus.Closed) ScreenUpdated(order.Id);
        }

        /// <summary>
        /// Pays the order: the plug-ins may stop it before anything is processed; the rows must cover
        /// the order; a row that fails stops the payment, the rows processed before it stay processed.
        /// </summary>
        private void Pay(Guid id, bool api)
        {
            var order = (Order)GetOrderById(id);
            if (order.Status == OrderStatus.Closed) throw new InvalidOperationException("order " + order.Number + " is closed");
            beforeProceedOrderPayment.Raise((order, this, this));
            if (!api) CommitTenders(id);
            order = (Order)GetOrderById(id);
            decimal paid = order.Payments.Sum(p => p.Sum);
            if (paid < order.ResultSum) throw new InvalidOperationException("order " + order.Number + ": payments " + Money(paid) + " of " + Money(order.ResultSum));
            foreach (var row in order.Payments.Where(p => p.Status != PaymentStatus.Processed))
            {
                var processor = ProcessorOf(row.Type);
                var context = ContextOf(row);
                decimal sum = context.ToProcess ?? row.Sum;
                if (processor != null)
                {
                    var now = (Order)GetOrderById(id);
                    context.Silent = processor.CanPaySilently(sum, id, row.Type.Id, context);
                    if (context.Silent) processor.PaySilently(sum, now, row, context.Transaction, HostPointOfSale, Cashier.User, Printer, context);
                    else processor.Pay(sum, now, row, context.Transaction, HostPointOfSale, Cashier.User, this, Printer, this, context);
                }
                context.Processed = sum;
                Change(id, s => SetRow(s, s.Payments.First(p => p.Id == row.Id) with { Status = PaymentStatus.Processed }));
                Print("  paid " + row.Type.Name + " " + Money(sum) + (context.Tip > 0 ? " + tip " + Money(context.Tip) : "") + (context.Silent ? " (silently)" : ""));
            }
            order = (Order)GetOrderById(id);
            Cheque(OrderCheque(order, false), order, null);
            DropTenders(id);
            order = Change(id, s => s.Status = OrderStatus.Closed);
            Print("  " + Describe(order));
            if (currentScreen is OrderPayScreen screen && screen.Order.Id == id) ShowScreen(new OpenOrdersScreen());
        }

        private Order PayScreenOrder()
        {
            if (!(currentScreen is OrderPayScreen screen)) throw new InvalidOperationException("not on the payment screen: type `payscreen` first");
            return (Order)GetOrderById(screen.Order.Id);
        }

        private IPaymentType PaymentTypeNamed(string name)
        {
            PaymentTypeAliases.TryGetValue(name, out var full);
            var type = GetPaymentTypes().FirstOrDefault(t => t.Name == (full ?? name))
                ?? throw new ArgumentException("no payment type " + name + " (there are " + string.Join(", ", PaymentTypeAliases.Keys) + ")");
            if (!type.IsEnabled) throw new InvalidOperationException("payment type " + type.Name + " is disabled");
            return type;
        }

        /// <summary>The payment system registered for an External type's key; other types have none.</summary>
        private IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            if (type.Kind != PaymentTypeKind.External) return null;
            string key = GetPaymentSystemKey(type);
            return paymentSystems.All.Select(p => p.Value).FirstOrDefault(p => p.PaymentSystemKey == key)
                ?? throw new InvalidOperationException("no payment system " + key + " registered for " + type.Name);
        }

        private PaymentContext ContextOf(IPaymentItem row)
        {
            lock (paymentContexts)
            {
                if (!paymentContexts.TryGetValue(row.Id, out var context))
                    paymentContexts[row.Id] = context = new PaymentContext(this, (row.AdditionalData as ExternalPaymentData)?.CustomData);
                return context;
            }
        }

        private decimal Left(Order order) { return Math.Max(0m, order.ResultSum - ScreenRows(order).Sum(p => p.Sum)); }

        private PaymentItem AddRow(Guid order, Guid id, decimal sum, IPaymentType type, IPaymentItemAdditionalData data)
        {
            if (sum < 0) throw new ArgumentException("a payment sum is 0 or more");
            return (PaymentItem)Change(order, s => { if (s.Status == OrderStatus.Closed) throw new InvalidOperationException("order " + s.Number + " is closed"); s.Payments.Add(new PaymentItem(id, sum, PaymentStatus.NotProcessed, type, data, null, HostPointOfSale)); })
                .Payments.First(p => p.Id == id);
        }

        private void RemoveRow(Guid order, Guid id)
        {
            Change(order, s => { s.Payments.RemoveAll(p => p.Id == id); s.Discounts.RemoveAll(d => d.Payment?.Id == id); });
        }

        /// <summary>Replaces a row; the discount it made then names the row as it is now.</summary>
        private static void SetRow(OrderState s, PaymentItem row)
        {
            s.Payments[s.Payments.FindIndex(p => p.Id == row.Id)] = row;
            for (int i = 0; i < s.Discounts.Count; i++)
                if (s.Discounts[i].Payment?.Id == row.Id) s.Discounts[i] = s.Discounts[i] with { Payment = row };
        }

        internal void ReportInfo(string title, string info) { Print("  report info " + title + ": " + info); }

        /// <summary>Tells the plug-ins what the payment screen shows, and prints it.</summary>
        private void ScreenUpdated(Guid id)
        {
            var order = (Order)GetOrderById(id);
            var rows = ScreenRows(order);
            paymentScreenUpdated.Raise((new PaymentScreenContext(id, rows), this));
            Print("  payments: " + string.Join("; ", rows.Select((p, i) => (i + 1) + ". " + p.Type.Name + " " + Money(p.Sum) + " " + p.Status).DefaultIfEmpty("(none)"))
                + "; left to pay " + Money(Left(order)));
        }
    }

    /// <summary>What the front keeps for one payment row between the payment system's calls.</summary>
    internal sealed class PaymentContext : IPaymentDataContext
    {
        private readonly FrontHost front;
        private readonly string customData;
        public PaymentContext(FrontHost front, string customData) { this.front = front; this.customData = customData; }
        public byte[] RollbackData { get; set; }
        public Guid Transaction { get; } = Guid.NewGuid();
        /// <summary>The sum the payment system asked to process (ChangePaymentItemSum), else the row's sum.</summary>
        public decimal? ToProcess;
        /// <summary>The tip the payment system set on the row (ChangePaymentItemSum).</summary>
        public decimal Tip;
        public decimal Processed;
        public bool Silent;
        public string GetCustomData() { return customData; }
        public void SetInfoForReports(string info, string title) { front.ReportInfo(title, info); }
    }

    /// <summary>Additional data of a payment added by another system: the custom data its payment system reads.</summary>
    internal sealed record ExternalPaymentData(string CustomData) : IPaymentItemAdditionalData;
    internal sealed class ReceiptPrinter : IReceiptPrinter { }
    internal sealed class NavigatingContext : INavigatingToPaymentScreenOperationContext { }
    internal sealed record PaymentScreenContext(Guid OrderId, IReadOnlyList<IPaymentItem> Payments) : IPaymentScreenUpdatedContext;
    internal sealed record OrderPayScreen(IOrder Order) : IOrderPayScreen;
    internal sealed record OpenOrdersScreen() : IOpenOrdersScreen;
}
