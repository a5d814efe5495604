// Stand-in of the host SDK Resto.Front.Api (PluginContext, host services, plug-in contracts), for
// building and running the plug-in here. It holds only what src/ calls. The POS front stand-in
// implements the interfaces and fills PluginContext before it constructs a plug-in.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Orders.Preorders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The host services a plug-in reads. The front fills them before it constructs a plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
        public static ILog Log { get; set; }
        /// <summary>Not settable: no stand-in grants a licence.</summary>
        public static LicensingService Licensing { get; } = new LicensingService();
    }

    public sealed class LicensingService
    {
        /// <summary>Always false, for every module.</summary>
        public bool IsEnabled(int moduleId) { return false; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetApplicationVersion();
    }

    /// <summary>The front constructs every plug-in class and disposes it on unload.</summary>
    public interface IFrontPlugin : IDisposable { }

    public interface ICashRegisterInfo { Guid Id { get; } }

    /// <summary>A payment type's processor, registered by RegisterPaymentSystem.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    /// <summary>
    /// The front's operations. Parameters whose meaning no caller shows (callers pass a constant
    /// or null there) keep neutral names such as option1, and object where every caller passes null.
    /// </summary>
    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool option1, FiscalPaymentTypeGroup group);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager>> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<ValueTuple<IOrder, IOperationService, IViewManager>> callback);
        IDisposable AddButtonToClosedOrderScreen(string caption, Action<ValueTuple<IViewManager, IOrder, ICashRegisterInfo>> callback);
        IDisposable AddButtonToPastOrderScreen(string caption, Action<ValueTuple<IViewManager, PastOrder, OrganizationDetailsInfo>> callback);
        /// <summary>The callback's last item is the button's state: (id, caption, option, text).</summary>
        ValueTuple<Guid, IDisposable> AddButtonToPaymentScreen(string caption, bool option1, bool option2, Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>> callback);

        /// <summary>Runs the action with a service bound to one continuous operation.</summary>
        void ExecuteContinuousOperation(Action<IOperationService> operation);
        ICredentials GetDefaultCredentials();
        Guid GetHostDatabaseId();
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        ICashRegisterInfo GetCashRegisterInfoById(Guid id);
        PostResult GetCashRegisterData(ICashRegisterInfo cashRegister, ICredentials credentials);

        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        /// <summary>Throws EntityNotFoundException for an unknown order.</summary>
        PastOrder GetPastOrder(Guid orderId);
        IKitchenOrder TryGetKitchenOrderByOrder(IOrder order);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal tipSum, decimal sumToProcess, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool option1, ICredentials credentials, ChequeAdditionalInfo chequeInfo);
        /// <summary>Returns the storno order, whose StornedOrderId is the storned order.</summary>
        IOrder StornoOrder(IOrder order, ICredentials credentials);
        void StornoPastOrder(PastOrder order, IPaymentType paymentType, IRemovalType removalType, IRestaurantSection section, IOrderType orderType, ICredentials credentials, object option1, TaxationSystem? taxationSystem, object option2);

        IEnumerable<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IEnumerable<IDiscountType> GetDiscountTypes();
        IDiscountType TryGetDiscountTypeById(Guid id);
        IProduct TryGetProductById(Guid id);
        IEnumerable<IRemovalType> GetActiveRemovalTypes();
        IEnumerable<IRemovalType> GetRemovalTypesToStornoPastOrderItems();
        IEnumerable<IPaymentType> GetPaymentTypesToStornoPastOrderItems();
        IEnumerable<TaxationSystem> GetTaxationSystemsToStornoPastOrderItems();
    }

    /// <summary>
    /// A notification whose handlers answer the front: the barcode handler says whether it took
    /// the barcode, the bill handler gives extensions for the printed bill.
    /// </summary>
    public interface INotificationHandlers<TArgs, TResult>
    {
        IDisposable Subscribe(Func<TArgs, TResult> handler);
    }

    /// <summary>
    /// The front's notifications. "Before…" handlers cancel the operation by throwing
    /// (OperationCanceledException).
    /// </summary>
    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        /// <summary>(storned order, new order id, user).</summary>
        IObservable<ValueTuple<IOrder, Guid, IUser>> OrderStorned { get; }
        IObservable<StornedPastOrderInfo> PastOrderStorned { get; }
        INotificationHandlers<ValueTuple<string, IOrder, IOperationService, IViewManager>, bool> OrderEditBarcodeScanned { get; }
        /// <summary>Handlers get the order id of the bill being printed.</summary>
        INotificationHandlers<Guid, ChequeExtensions> BillChequePrinting { get; }
        IObservable<ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager>> BeforeDoCheque { get; }
        IObservable<ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext>> NavigatingToPaymentScreen { get; }
        IObservable<ValueTuple<IOrder, IUser, IOperationService, IViewManager>> BeforeOrderBill { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<ValueTuple<IOrder, IUser>> OrderBillCancelled { get; }
        IObservable<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager>> BeforeDeletePrintedItems { get; }
        IObservable<ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager>> BeforeDeleteNonPrintedItems { get; }
        IObservable<ValueTuple<IOrder, IUser, IViewManager>> BeforeDeleteOrder { get; }
        IObservable<ValueTuple<IPaymentScreenUpdatedContext, IViewManager>> PaymentScreenUpdated { get; }
        IObservable<ValueTuple<IOrder, IViewManager, IOperationService>> BeforeProceedOrderPayment { get; }
        /// <summary>(payment row about to be added, its order, view manager): raised before a payment row is added to an order.</summary>
        IObservable<ValueTuple<IPaymentItem, IOrder, IViewManager>> BeforePaymentAdded { get; }
        /// <summary>(closed order, its items chosen for a partial return with their quantities, removal type, user, view manager): a handler's exception cancels the return.</summary>
        IObservable<ValueTuple<IOrder, IReadOnlyCollection<ValueTuple<Guid, decimal>>, IRemovalType, IUser, IViewManager>> PartialOrderItemsRemovalTypeSelected { get; }
        /// <summary>(order, removal type chosen for its storno, user, view manager): a handler's exception cancels the storno.</summary>
        IObservable<ValueTuple<IOrder, IRemovalType, IUser, IViewManager>> RemovalTypeSelected { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module a plug-in class needs.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }

    public interface IPaymentScreenUpdatedContext
    {
        Guid OrderId { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Thrown by a payment processor to fail a payment action with a message for the cashier.</summary>
    [Serializable]
    public class PaymentActionFailedException : Exception
    {
        /// <summary>Every caller passes false as option1; none shows its meaning.</summary>
        public PaymentActionFailedException(string message, bool option1, PaymentActionFailedExceptionReason reason = default(PaymentActionFailedExceptionReason)) : base(message) { Reason = reason; }
        public PaymentActionFailedExceptionReason Reason { get; }
    }

    /// <summary>Only CommandNotCompleted is read; the default 0 means no particular reason.</summary>
    public enum PaymentActionFailedExceptionReason { CommandNotCompleted = 1 }

    /// <summary>Thrown by a payment processor when the cashier cancels a payment action.</summary>
    [Serializable]
    public class PaymentActionCancelledException : Exception { }

    [Serializable]
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }

    [Serializable]
    public class PaymentSystemRegistrationException : Exception { public PaymentSystemRegistrationException(string message) : base(message) { } }

    [Serializable]
    public class EntityNotFoundException : Exception { public EntityNotFoundException(string message) : base(message) { } }
}
