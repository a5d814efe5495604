// Stand-in of the POS front (see Program.cs): the notifications it raises to the plug-ins, each a
// simple subject. Raise calls the subscribers in order on the caller's thread; a subscriber's
// exception goes back to the raiser, so a "Before…" handler cancels the operation by throwing.
// The area that does an operation raises its notification; the screens are raised here.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Front
{
    public sealed partial class FrontHost : INotificationService
    {
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<ValueTuple<IOrder, Guid, IUser>> orderStorned = new Subject<ValueTuple<IOrder, Guid, IUser>>();
        private readonly Subject<StornedPastOrderInfo> pastOrderStorned = new Subject<StornedPastOrderInfo>();
        private readonly Handlers<ValueTuple<string, IOrder, IOperationService, IViewManager>, bool> orderEditBarcodeScanned = new Handlers<ValueTuple<string, IOrder, IOperationService, IViewManager>, bool>();
        private readonly Handlers<Guid, ChequeExtensions> billChequePrinting = new Handlers<Guid, ChequeExtensions>();
        private readonly Subject<ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager>> beforeDoCheque = new Subject<ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager>>();
        private readonly Subject<ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext>> navigatingToPaymentScreen = new Subject<ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext>>();
        private readonly Subject<ValueTuple<IOrder, IUser, IOperationService, IViewManager>> beforeOrderBill = new Subject<ValueTuple<IOrder, IUser, IOperationService, IViewManager>>();
        private readonly Subject<IScreen> screenChanged = new Subject<IScreen>();
        private readonly Subject<ValueTuple<IOrder, IUser>> orderBillCancelled = new Subject<ValueTuple<IOrder, IUser>>();
        private readonly Subject<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager>> beforeDeletePrintedItems = new Subject<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager>>();
        private readonly Subject<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager>> beforeDeleteNonPrintedItems = new Subject<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager>>();
        private readonly Subject<ValueTuple<IOrder, IUser, IViewManager>> beforeDeleteOrder = new Subject<ValueTuple<IOrder, IUser, IViewManager>>();
        private readonly Subject<ValueTuple<IPaymentScreenUpdatedContext, IViewManager>> paymentScreenUpdated = new Subject<ValueTuple<IPaymentScreenUpdatedContext, IViewManager>>();
        private readonly Subject<ValueTuple<IOrder, IViewManager, IOperationService>> beforeProceedOrderPayment = new Subject<ValueTuple<IOrder, IViewManager, IOperationService>>();
        private readonly Subject<ValueTuple<IPaymentItem, IOrder, IViewManager>> beforePaymentAdded = new Subject<ValueTuple<IPaymentItem, IOrder, IViewManager>>();
        /// <summary>The screen the cashier sees.</summary>
        private IScreen currentScreen;

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<ValueTuple<IOrder, Guid, IUser>> OrderStorned => orderStorned;
        public IObservable<StornedPastOrderInfo> PastOrderStorned => pastOrderStorned;
        public INotificationHandlers<ValueTuple<string, IOrder, IOperationService, IViewManager>, bool> OrderEditBarcodeScanned => orderEditBarcodeScanned;
        public INotificationHandlers<Guid, ChequeExtensions> BillChequePrinting => billChequePrinting;
        public IObservable<ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager>> BeforeDoCheque => beforeDoCheque;
        public IObservable<ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext>> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public IObservable<ValueTuple<IOrder, IUser, IOperationService, IViewManager>> BeforeOrderBill => beforeOrderBill;
        public IObservable<IScreen> ScreenChanged => screenChanged;
        public IObservable<ValueTuple<IOrder, IUser>> OrderBillCancelled => orderBillCancelled;
        public IObservable<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager>> BeforeDeletePrintedItems => beforeDeletePrintedItems;
        public IObservable<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager>> BeforeDeleteNonPrintedItems => beforeDeleteNonPrintedItems;
        public IObservable<ValueTuple<IOrder, IUser, IViewManager>> BeforeDeleteOrder => beforeDeleteOrder;
        public IObservable<ValueTuple<IPaymentScreenUpdatedContext, IViewManager>> PaymentScreenUpdated => paymentScreenUpdated;
        public IObservable<ValueTuple<IOrder, IViewManager, IOperationService>> BeforeProceedOrderPayment => beforeProceedOrderPayment;
        public IObservable<ValueTuple<IPaymentItem, IOrder, IViewManager>> BeforePaymentAdded => beforePaymentAdded;

        private void ShowScreen(IScreen screen)
        {
            currentScreen = screen;
            screenChanged.Raise(screen);
        }

        /// <summary>Each notification with subscribers, with their count.</summary>
        private IEnumerable<string> Subscriptions()
        {
            return typeof(FrontHost).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(f => typeof(ISubscribers).IsAssignableFrom(f.FieldType))
                .Select(f => new { f.Name, ((ISubscribers)f.GetValue(this)).Count }).Where(x => x.Count > 0)
                .Select(x => char.ToUpperInvariant(x.Name[0]) + x.Name.Substring(1) + " " + x.Count);
        }
    }

    internal interface ISubscribers { int Count { get; } }

    internal sealed class Subject<T> : IObservable<T>, ISubscribers
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public int Count { get { lock (observers) return observers.Count; } }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers) observers.Add(observer);
            return new Unregister(() => { lock (observers) observers.Remove(observer); });
        }

        public void Raise(T value)
        {
            IObserver<T>[] now;
            lock (observers) now = observers.ToArray();
            foreach (var observer in now) observer.OnNext(value);
        }
    }

    /// <summary>A notification whose handlers answer: Raise gives their answers in order.</summary>
    internal sealed class Handlers<TArgs, TResult> : INotificationHandlers<TArgs, TResult>, ISubscribers
    {
        private readonly List<Func<TArgs, TResult>> handlers = new List<Func<TArgs, TResult>>();

        public int Count { get { lock (handlers) return handlers.Count; } }

        public IDisposable Subscribe(Func<TArgs, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Unregister(() => { lock (handlers) handlers.Remove(handler); });
        }

        public List<TResult> Raise(TArgs args)
        {
            Func<TArgs, TResult>[] now;
            lock (handlers) now = handlers.ToArray();
            return now.Select(handler => handler(args)).ToList();
        }
    }

    internal sealed record OrderEditScreen(IOrder Order) : IOrderEditScreen;
}
