// Stand-in of the POS front (see Program.cs): what plug-ins register with it. Payment systems,
// cheque task processors and buttons are kept as given; disposing what a registration returned
// removes it again. The plug-ins-menu and order-edit-screen buttons are pressed here; the screens
// that show the other buttons press them from their own areas.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Front
{
    public sealed partial class FrontHost
    {
        private readonly Registry<IPaymentProcessor> paymentSystems = new Registry<IPaymentProcessor>();
        private readonly Registry<IChequeTaskProcessor> chequeTaskProcessors = new Registry<IChequeTaskProcessor>();
        private readonly Registry<Action<ValueTuple<IViewManager>>> pluginsMenu = new Registry<Action<ValueTuple<IViewManager>>>();
        private readonly Registry<Action<ValueTuple<IOrder, IOperationService, IViewManager>>> orderEditButtons = new Registry<Action<ValueTuple<IOrder, IOperationService, IViewManager>>>();
        private readonly Registry<Action<ValueTuple<IViewManager, IOrder, ICashRegisterInfo>>> closedOrderButtons = new Registry<Action<ValueTuple<IViewManager, IOrder, ICashRegisterInfo>>>();
        private readonly Registry<Action<ValueTuple<IViewManager, PastOrder, OrganizationDetailsInfo>>> pastOrderButtons = new Registry<Action<ValueTuple<IViewManager, PastOrder, OrganizationDetailsInfo>>>();
        /// <summary>Payment-screen buttons, each with the id the registration returned.</summary>
        private readonly Registry<KeyValuePair<Guid, Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>>>> paymentScreenButtons
            = new Registry<KeyValuePair<Guid, Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>>>>();

        /// <summary>One processor a payment system key: a second registration of the key is refused.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool option1, FiscalPaymentTypeGroup group)
        {
            lock (paymentSystems)
            {
                if (paymentSystems.All.Any(p => p.Value.PaymentSystemKey == processor.PaymentSystemKey))
                    throw new PaymentSystemRegistrationException("payment system " + processor.PaymentSystemKey + " is already registered");
                // This stub drops option1 and group and keeps only the processor, under its name.
                // The real front receives both with the registration.
                return paymentSystems.Add(processor.PaymentSystemName, processor);
            }
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) { return chequeTaskProcessors.Add(processor.GetType().Name, processor); }
        public IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager>> callback) { return pluginsMenu.Add(caption, callback); }
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<ValueTuple<IOrder, IOperationService, IViewManager>> callback) { return orderEditButtons.Add(caption, callback); }
        public IDisposable AddButtonToClosedOrderScreen(string caption, Action<ValueTuple<IViewManager, IOrder, ICashRegisterInfo>> callback) { return closedOrderButtons.Add(caption, callback); }
        public IDisposable AddButtonToPastOrderScreen(string caption, Action<ValueTuple<IViewManager, PastOrder, OrganizationDetailsInfo>> callback) { return pastOrderButtons.Add(caption, callback); }

        public ValueTuple<Guid, IDisposable> AddButtonToPaymentScreen(string caption, bool option1, bool option2, Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>> callback)
        {
            var id = Guid.NewGuid();
            // This stub drops option1 and option2 and keeps only the caption, the callback and the
            // new id.
            return (id, paymentScreenButtons.Add(caption, new KeyValuePair<Guid, Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>>>(id, callback)));
        }

        [Command("menu", "<caption>  press a plug-ins-menu button")]
        private void Menu(string caption)
        {
            pluginsMenu.Named(caption)(new ValueTuple<IViewManager>(this));
        }

        [Command("button", "<caption>  press an order-edit-screen button on the current order")]
        private void Button(string caption)
        {
            var press = orderEditButtons.Named(caption);
            press((CurrentOrder(), this, this));
        }

        [Command("buttons", "list what the plug-ins registered: buttons, payment systems, cheque task processors, subscriptions")]
        private void Buttons(string rest)
        {
            Print("  plug-ins menu: " + pluginsMenu.Captions());
            Print("  order edit screen: " + orderEditButtons.Captions());
            Print("  closed order screen: " + closedOrderButtons.Captions());
            Print("  past order screen: " + pastOrderButtons.Captions());
            Print("  payment screen: " + paymentScreenButtons.Captions());
            Print("  payment systems: " + string.Join(", ", paymentSystems.All.Select(p => p.Value.PaymentSystemKey + " (" + p.Key + ")").DefaultIfEmpty("(none)")));
            Print("  cheque task processors: " + chequeTaskProcessors.Captions());
            Print("  subscriptions: " + string.Join(", ", Subscriptions().DefaultIfEmpty("(none)")));
        }
    }

    /// <summary>Registrations of one kind, in the order made, each under a caption.</summary>
    internal sealed class Registry<T>
    {
        private readonly List<Tuple<string, T>> items = new List<Tuple<string, T>>();

        public IDisposable Add(string caption, T value)
        {
            var item = Tuple.Create(caption, value);
            lock (items) items.Add(item);
            return new Unregister(() => { lock (items) items.Remove(item); });
        }

        public KeyValuePair<string, T>[] All { get { lock (items) return items.Select(x => new KeyValuePair<string, T>(x.Item1, x.Item2)).ToArray(); } }

        public string Captions() { return string.Join(", ", All.Select(x => x.Key).DefaultIfEmpty("(none)")); }

        /// <summary>The registration under the caption, as the cashier finds its button.</summary>
        public T Named(string caption)
        {
            var found = All.Where(x => x.Key == caption).ToArray();
            if (found.Length == 0) throw new ArgumentException("no button " + caption + " (there are: " + Captions() + ")");
            return found[0].Value;
        }
    }
}
