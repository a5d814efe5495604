// Stand-in of the POS front (see Program.cs): what the front reads from its office set-up. The host
// terminal, its group and database, the cashier, one point of sale with its cash register, the
// products (with the ids of stubs/LoyaltyService/seed.example.json, so the service's categories
// apply), the payment types (cash, bank card, and the External type whose payment system key is the
// plug-in's zenralor_bonus) and the discount types.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Front
{
    public sealed partial class FrontHost
    {
        /// <summary>The discount type that "Настроить ZenraLor" offers and rules_discount_type_id names.</summary>
        public static readonly Guid RulesDiscountTypeId = Guid.Parse("7747e394-ccaa-4b0c-8d8f-b1394128e106");

        private static readonly Terminal HostTerminal = new Terminal(Guid.Parse("cd6f87c8-84b1-4507-999c-a9c3d54dd3cf"));
        private static readonly TerminalsGroup HostGroup = new TerminalsGroup(Guid.Parse("9cffe219-457e-47d3-adf7-e64a334bd7a7"));
        private static readonly Guid HostDatabase = Guid.Parse("26eff004-9a19-4ca9-b728-f8d1be3a4352");
        private static readonly Credentials Cashier = new Credentials(new User("Кассир"));
        private static readonly CashRegister Register = new CashRegister(Guid.Parse("ec4d64c4-bf90-49fa-b487-dd20a0838fe8"));
        internal static readonly PointOfSale HostPointOfSale = new PointOfSale(Guid.Parse("4cfdf6e2-5b1d-4ccb-8e78-e19691706d0f"), Register);

        private static readonly ProductGroup Drinks = new ProductGroup(Guid.Parse("5214d0e5-995b-44b1-9d02-2ba2a098899f"), null);
        private static readonly ProductGroup Kitchen = new ProductGroup(Guid.Parse("54e60b63-3675-4e76-ac5b-d395252a807a"), null);
        /// <summary>The products, by the short name the commands use.</summary>
        private static readonly Dictionary<string, Product> Products = new Dictionary<string, Product>(StringComparer.Ordinal)
        {
            ["coffee"] = new Product(Guid.Parse("0b8f5c3e-1d2a-4f6b-8c9d-2e3f4a5b6c7d"), "Кофе", Drinks),
            ["soup"] = new Product(Guid.Parse("9a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d"), "Суп", Kitchen),
        };

        private static readonly DiscountType BonusPaymentDiscount = new DiscountType(Guid.Parse("7b1fa013-090a-42c0-816d-7eb7405ad9a6"), "Оплата бонусами ZenraLor", false, true, true);
        private static readonly DiscountType[] DiscountTypes =
        {
            new DiscountType(RulesDiscountTypeId, "Бонусная скидка ZenraLor", false, true, true),
            BonusPaymentDiscount,
            new DiscountType(Guid.Parse("e8637cc8-8f77-46ad-83b2-c50cee509382"), "Счастливые часы 10%", true, false, false),
        };

        private static readonly PaymentType[] PaymentTypes =
        {
            new PaymentType(Guid.Parse("389395e1-3e41-4276-91b5-a5584a1a9896"), "Наличные", PaymentTypeKind.Cash, false, null, null),
            new PaymentType(Guid.Parse("760b2637-5277-4739-aaac-b8a45d515a16"), "Банковская карта", PaymentTypeKind.Card, false, null, null),
            // Fiscalized as a discount but not processed as one, as the plug-in's bonus returns need it
            // (OwnedReturn.cs); processed as a discount, it would make its own discount type.
            new PaymentType(Guid.Parse("2f0c8a51-6d3e-4b7a-9c15-8e4d2a6b0f93"), "Бонусы ZenraLor", PaymentTypeKind.External, false, BonusPaymentDiscount, "zenralor_bonus") { FiscalizeAsDiscount = true },
        };

        public ICredentials GetDefaultCredentials() { return Cashier; }
        public Guid GetHostDatabaseId() { return HostDatabase; }
        public ITerminal GetHostTerminal() { return HostTerminal; }
        public ITerminalsGroup GetHostTerminalsGroup() { return HostGroup; }
        public IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale() { return new[] { HostPointOfSale }; }

        public ICashRegisterInfo GetCashRegisterInfoById(Guid id)
        {
            if (id != Register.Id) throw new EntityNotFoundException("cash register " + id);
            return Register;
        }

        public IEnumerable<IPaymentType> GetPaymentTypes() { return PaymentTypes.Select(Office); }
        public string GetPaymentSystemKey(IPaymentType paymentType) { return PaymentTypes.FirstOrDefault(t => t.Id == paymentType.Id)?.SystemKey; }
        public IEnumerable<IDiscountType> GetDiscountTypes() { return DiscountTypes.Select(Office); }
        public IDiscountType TryGetDiscountTypeById(Guid id) { return GetDiscountTypes().FirstOrDefault(t => t.Id == id); }
        public IProduct TryGetProductById(Guid id) { return Products.Values.FirstOrDefault(p => p.Id == id); }

        private static Product ProductNamed(string name)
        {
            if (!Products.TryGetValue(name, out var product))
                throw new ArgumentException("no product " + name + " (the catalogue has " + string.Join(", ", Products.Keys) + ")");
            return product;
        }
    }

    internal sealed record Terminal(Guid Id) : ITerminal;
    internal sealed record TerminalsGroup(Guid Id) : ITerminalsGroup;
    internal sealed record User(string Name) : IUser;
    internal sealed record Credentials(User User) : ICredentials;
    internal sealed record CashRegister(Guid Id) : ICashRegisterInfo;
    internal sealed record PointOfSale(Guid Id, ICashRegisterInfo CashRegister) : IPointOfSale;

    internal sealed record ProductGroup(Guid Id, ProductGroup Parent) : IProductGroup
    {
        public IProductGroup TryGetParent() { return Parent; }
    }

    internal sealed record Product(Guid Id, string Name, ProductGroup Group) : IProduct
    {
        public IProductGroup TryGetParent() { return Group; }
    }

    /// <summary>A discount type, active unless `office disable` turned it off; a manual one unless automatic.</summary>
    internal sealed record DiscountType(Guid Id, string Name, bool IsAutomatic, bool DiscountByFlexibleSum, bool CanApplySelectively) : IDiscountType
    {
        public bool Deleted => false;
        public bool IsActive { get; init; } = true;
        public bool CanApplyManually => !IsAutomatic;
        public bool IsCardLoyalty => false;
    }

    /// <summary>A payment type, enabled unless `office disable` turned it off; SystemKey is the key of its payment system (External types).</summary>
    internal sealed record PaymentType(Guid Id, string Name, PaymentTypeKind Kind, bool ProcessAsDiscount, IDiscountType DiscountType, string SystemKey) : IPaymentType
    {
        public bool IsEnabled { get; init; } = true;
        public bool FiscalizeAsDiscount { get; init; }
    }
}
