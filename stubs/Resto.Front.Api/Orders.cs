// Stand-in of the host SDK Resto.Front.Api (orders, past orders, menu, organization, screens,
// order editing), for building and running the plug-in here. Only the members src/ reads.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders.Preorders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed }

    /// <summary>Callers only print it.</summary>
    public enum OrderItemStatus { }

    public interface IOrder
    {
        Guid Id { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        bool WasPrepaid { get; }
        bool IsFiscalizedBeforePayment { get; }
        /// <summary>Set on the order a storno made: the id of the storned order.</summary>
        Guid? StornedOrderId { get; }
        Guid? ParentOrderId { get; }
        Guid? GroupOrderId { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IRemovedOrderItem> RemovedItems { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IPaymentItem> Donations { get; }
        IReadOnlyList<IOrderCombo> Combos { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        /// <summary>Discounts made by payments processed as a discount.</summary>
        IReadOnlyList<IAppliedDiscountItem> PaymentDiscounts { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        OrderItemStatus Status { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        /// <summary>When false, the amount is per unit of the parent item.</summary>
        bool AmountIndependentOfParentAmount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IRemovedOrderItem
    {
        Guid Id { get; }
        Guid? ParentId { get; }
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderCombo { }

    public interface IGuest { Guid Id { get; } }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool IsAutomatic { get; }
        bool CanApplyManually { get; }
        bool DiscountByFlexibleSum { get; }
        bool CanApplySelectively { get; }
        bool IsCardLoyalty { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
        /// <summary>The payment that made this discount, or null.</summary>
        IPaymentItem DiscountPaymentItem { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public interface IDeletionMethod { }

    public enum WriteoffType { None }

    public interface IRemovalType
    {
        Guid Id { get; }
        WriteoffType WriteoffType { get; }
    }

    public sealed class ExternalDataItem
    {
        /// <summary>Every caller passes false as option1; none shows its meaning or reads it back.</summary>
        public ExternalDataItem(string value, bool option1) { Value = value; }
        public string Value { get; }
    }

    /// <summary>Extra data for the cheque of a payment; callers only pass it on.</summary>
    public sealed class ChequeAdditionalInfo { }

    public sealed class OrderInfo { public Guid OrderId { get; set; } }

    /// <summary>A closed order of an earlier session, as the front reads it back.</summary>
    public sealed class PastOrder
    {
        public Guid OrderId { get; set; }
        public bool Deleted { get; set; }
        public bool Storned { get; set; }
        /// <summary>For a storno order: the order it returns.</summary>
        public OrderInfo SourceOrderInfo { get; set; }
        public IRestaurantSection RestaurantSection { get; set; }
        public IOrderType OrderType { get; set; }
        public List<PastOrderItem> Items { get; set; }
        public List<PastOrderItem> ItemsDeletedWithWriteoff { get; set; }
        public List<PastOrderItem> ItemsDeletedWithoutWriteoff { get; set; }
        public List<PastOrder> GroupPastOrders { get; set; }
        public List<PastOrderPayment> Payments { get; set; }
    }

    public sealed class PastOrderItem
    {
        public Guid Id { get; set; }
        public Guid? SourceEventId { get; set; }
        public IProduct Product { get; set; }
        public IProductSize ProductSize { get; set; }
        public bool IsMainDish { get; set; }
        public decimal Amount { get; set; }
        public decimal PayableAmount { get; set; }
        public decimal SumWithoutDiscounts { get; set; }
        public decimal SumWithDiscounts { get; set; }
    }

    public sealed class PastOrderPayment
    {
        public IPaymentType PaymentType { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsDonation { get; set; }
    }

    /// <summary>A storno of a past order: the original, the storno order, its items and payment.</summary>
    public sealed class StornedPastOrderInfo
    {
        public OrderInfo PastOrderInfo { get; set; }
        public OrderInfo StornoOrderInfo { get; set; }
        public List<PastOrderItem> Items { get; set; }
        public PastOrderPayment Payment { get; set; }
        public IRestaurantSection RestaurantSection { get; set; }
        public IOrderType OrderType { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders.Preorders
{
    // RuleCheckoutCoordinator.ItemReturn.cs imports this namespace and names none of its types; the order
    // type, which that file reaches through past orders, is placed here so the namespace exists.
    public interface IOrderType { Guid Id { get; } }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        /// <summary>The product's group, or null at the top of the menu.</summary>
        IProductGroup TryGetParent();
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        IProductGroup TryGetParent();
    }

    public interface IProductSize { Guid Id { get; } }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid? BaseOrderId { get; }
        bool IsExternal { get; }
        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }

    public interface IKitchenOrderItem
    {
        Guid Id { get; }
        Guid BaseOrderItemId { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal { Guid Id { get; } }
    public interface ITerminalsGroup { Guid Id { get; } }
    public interface IRestaurantSection { Guid Id { get; } }

    public interface IPointOfSale
    {
        Guid Id { get; }
        ICashRegisterInfo CashRegister { get; }
    }

    public interface ICafeSession
    {
        Guid Id { get; }
        ICashRegisterInfo CashRegister { get; }
    }

    /// <summary>Callers only pass it on.</summary>
    public sealed class OrganizationDetailsInfo { }

    /// <summary>Callers only pass it on.</summary>
    public enum TaxationSystem { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IOrderPayScreen : IScreen { Orders.IOrder Order { get; } }
    public interface IOrderEditScreen : IScreen { Orders.IOrder Order { get; } }
    public interface IOpenOrdersScreen : IScreen { }
    public interface IClosedOrdersScreen : IScreen { }
    public interface IAdditionalOperationsScreen : IScreen { }
}

namespace Resto.Front.Api.Data.Cheques
{
    public sealed class ChequeExtensions
    {
        /// <summary>Markup printed before the footer of the bill.</summary>
        public XElement BeforeFooter { get; set; }
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Data.Orders;

    /// <summary>Changes gathered and applied at once by IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order);
        /// <summary>Spreads the discount over the order's items: (item id, sum) pairs.</summary>
        void ChangeSelectiveDiscount(IReadOnlyList<ValueTuple<Guid, decimal>> sums, IOrder order, IDiscountType discountType);
        void DeleteDiscount(IDiscountItem discount, IOrder order);
        void AddPaymentItem(Guid id, decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICurrencyInfo currencyInfo, IGuest guest);
        void DeletePaymentItem(IPaymentItem payment, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>Additional data of a payment item, handed to IEditSession.AddPaymentItem.</summary>
    public interface IPaymentItemAdditionalData { }
}
