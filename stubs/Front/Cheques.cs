// Stand-in of the POS front (see Program.cs): the bill, and the fiscal cheques of its one cash
// register. A fiscal cheque (the sale when an order is paid, the refund of a storno) is a
// ChequeTask: the front raises BeforeDoCheque for the order, hands the task to each registered
// cheque task processor's BeforeDoChequeAction (a throw stops the cheque), prints it, then gives
// each processor the register's result in AfterDoChequeAction. Payments fiscalized as a discount
// lower the sales; cash pays what the card and credit payments leave, the rest is change.
//   bill            BeforeOrderBill (a plug-in may stop it), the order to Bill, the bill printed
//                   with the markup BillChequePrinting adds before its footer
//   bill-cancel     the bill cancelled: the order back to New, OrderBillCancelled
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Front
{
    public sealed partial class FrontHost
    {
        /// <summary>The serial number of the register's fiscal storage.</summary>
        private const string FnSerial = "9999078900004312";
        private int documents;

        [Command("bill", "print the bill of the current order: BeforeOrderBill, the order to Bill, BillChequePrinting's markup")]
        private void Bill(string rest)
        {
            var order = CurrentOrder();
            if (order.Status == OrderStatus.Closed) throw new InvalidOperationException("order " + order.Number + " is closed");
            try { beforeOrderBill.Raise((order, Cashier.User, this, this)); }
            catch (OperationCanceledException e) { Print("[front] bill not printed: " + e.Message); return; }
            order = Change(order.Id, s => s.Status = OrderStatus.Bill);
            var extensions = billChequePrinting.Raise(order.Id);
            Print("[bill] " + Describe(order));
            foreach (var x in extensions.Where(x => x?.BeforeFooter != null)) Print("[bill] " + x.BeforeFooter.ToString(SaveOptions.DisableFormatting));
        }

        [Command("bill-cancel", "cancel the bill of the current order: back to New, OrderBillCancelled")]
        private void BillCancel(string rest)
        {
            var order = CurrentOrder();
            if (order.Status != OrderStatus.Bill) throw new InvalidOperationException("order " + order.Number + " has no bill");
            order = Change(order.Id, s => s.Status = OrderStatus.New);
            orderBillCancelled.Raise((order, Cashier.User));
            Print("  " + Describe(order));
        }

        /// <summary>The cheque of an order's live items and processed payments.</summary>
        private ChequeTask OrderCheque(Order order, bool refund)
        {
            var sales = order.Items.OfType<ProductItem>().Where(i => !i.Deleted).Select(i => Sale(i.Product.Id, i.Id, i.Amount, i.ResultSum)).ToList();
            var rows = order.Payments.Where(p => p.Status == PaymentStatus.Processed).ToList();
            foreach (var row in rows.Where(p => p.Type.FiscalizeAsDiscount))
            {
                // A payment that made a discount on the order takes it off the items it lies on.
                var made = order.PaymentDiscounts.FirstOrDefault(d => d.Discount.DiscountPaymentItem?.Id == row.Id);
                Discount(sales, made?.DiscountSumByOrderItemId ?? Spread(sales, row.Sum));
            }
            return ChequeOf(order.Id, refund, sales, rows.Where(p => !p.Type.FiscalizeAsDiscount).Select(p => (p.Type, p.Sum)));
        }

        private static ChequeSale Sale(Guid product, Guid item, decimal amount, decimal sum)
        {
            return new ChequeSale { ProductId = product, OrderItemIds = new List<Guid> { item }, Amount = amount, Sum = sum };
        }

        /// <summary>A cheque of the sales (payments fiscalized as a discount already taken off) paid by these payments.</summary>
        private static ChequeTask ChequeOf(Guid order, bool refund, List<ChequeSale> sales, IEnumerable<(IPaymentType Type, decimal Sum)> payments)
        {
            var rows = payments.ToList();
            decimal total = sales.Sum(s => s.Sum.Value);
            var cards = rows.Where(p => p.Type.Kind != PaymentTypeKind.Cash && p.Type.Kind != PaymentTypeKind.External && p.Type.Kind != PaymentTypeKind.CreditAccount)
                .Select(p => new ChequeCardPayment { Sum = p.Sum }).ToList();
            decimal credit = rows.Where(p => p.Type.Kind == PaymentTypeKind.External || p.Type.Kind == PaymentTypeKind.CreditAccount).Sum(p => p.Sum);
            decimal cash = Math.Min(rows.Where(p => p.Type.Kind == PaymentTypeKind.Cash).Sum(p => p.Sum), Math.Max(0m, total - cards.Sum(c => c.Sum) - credit));
            return new ChequeTask
            {
                Id = Guid.NewGuid(), OrderId = order, IsRefund = refund, IsProductRefund = refund, ResultSum = total, Sales = sales,
                CashPayment = cash, CardPayments = cards, CreditSum = credit, PrepaymentIds = new List<Guid>(),
                // The operation of the cheque, in fiscal tag 1054: 1 income (a sale), 2 income return (its refund).
                FiscalTags = new List<FiscalTag> { new FiscalTag { Code = 1054, Value = refund ? "2" : "1" } },
            };
        }

        /// <summary>A sum over the sales by their sums, in cents; the last sale takes the rest.</summary>
        private static Dictionary<Guid, decimal> Spread(List<ChequeSale> sales, decimal sum)
        {
            var split = new Dictionary<Guid, decimal>();
            decimal total = sales.Sum(s => s.Sum.Value), left = sum;
            for (int i = 0; i < sales.Count && total > 0; i++)
            {
                decimal part = i == sales.Count - 1 ? left : Math.Round(sum * sales[i].Sum.Value / total, 2);
                split[sales[i].OrderItemIds[0]] = part;
                left -= part;
            }
            return split;
        }

        private static void Discount(List<ChequeSale> sales, IReadOnlyDictionary<Guid, decimal> split)
        {
            foreach (var sale in sales)
                if (split.TryGetValue(sale.OrderItemIds[0], out var off)) sale.Sum -= off;
        }

        /// <summary>
        /// Prints a fiscal cheque of the order through the cheque task processors; pastOrder is the
        /// order a past-order storno returns.
        /// </summary>
        private CashRegisterResult Cheque(ChequeTask task, IOrder order, Guid? pastOrder)
        {
            beforeDoCheque.Raise((order, order.Payments, this, this));
            var extensions = new CashRegisterChequeExtensions { PastOrderId = pastOrder };
            var processors = chequeTaskProcessors.All.Select(p => p.Value).ToArray();
            foreach (var processor in processors) processor.BeforeDoChequeAction(task, Register, extensions, this);
            int document;
            lock (chequeTaskProcessors) document = ++documents;
            Print("[cheque] " + (task.IsRefund ? "refund" : "sale") + " #" + document + ": "
                + string.Join("; ", task.Sales.Select(s => (TryGetProductById(s.ProductId)?.Name ?? s.ProductId.ToString()) + " " + s.Amount?.ToString("0.###", CultureInfo.InvariantCulture) + " = " + Money(s.Sum ?? 0)))
                + "; total " + Money(task.ResultSum) + "; cash " + Money(task.CashPayment) + "; card " + Money(task.CardPayments.Sum(c => c.Sum)) + "; credit " + Money(task.CreditSum));
            var result = new CashRegisterResult
            {
                Success = true, DocumentNumber = document, SaleNumber = document, Session = 1, FnSerialNumber = FnSerial,
                // The fiscal sign: ten digits the register derives from the document.
                DocumentSign = ((document * 2654435761L + (long)(task.ResultSum * 100)) % 10000000000L).ToString("D10", CultureInfo.InvariantCulture),
            };
            foreach (var processor in processors)
            {
                try { processor.AfterDoChequeAction(task, result, Register, this, this); }
                catch (Exception e) { Error("[front] " + processor.GetType().Name + " failed after cheque #" + document, e); }
            }
            return result;
        }
    }
}
