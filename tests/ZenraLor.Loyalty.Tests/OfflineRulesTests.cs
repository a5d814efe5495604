/*
 * Quotes a one-line basket offline against a lease whose single rule gives a 10 percent order
 * discount when the basket holds a product of the drinks category.
 */
using System;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    public class OfflineRulesTests
    {
        // A category condition with no minimum quantity holds only when the basket has a line of
        // the category; its order-wide 10 % discount follows it.
        [Theory]
        [InlineData("coffee", "15.00")]
        [InlineData("soup", "0.00")]
        public void CategoryConditionNeedsALineOfTheCategory(string product, string discount)
        {
            var lease = new OfflineLease
            {
                Id = Guid.NewGuid().ToString(), Scope = Guid.NewGuid().ToString(), Pass = Guid.NewGuid().ToString(), Terminal = Guid.NewGuid().ToString(),
                Reserve = "0.00", IssuedAt = "2026-01-01T00:00:00Z", ExpiresAt = "2026-01-02T00:00:00Z", Revision = 1, Level = "silver", Venue = "venue-1",
                Products = new[] { new OfflineProduct { Id = "coffee", Categories = new[] { "drinks" } }, new OfflineProduct { Id = "soup", Categories = new[] { "food" } } },
                Rules = "{\"version\":\"1\",\"combination\":\"sum\",\"rounding\":\"cent\",\"rules\":[{\"enabled\":true,\"match\":\"all\","
                    + "\"conditions\":[{\"kind\":\"categories\",\"values\":[\"drinks\"]}],\"effects\":[{\"kind\":\"discount_percent\",\"target\":\"order\",\"value\":\"10\"}]}]}"
            };
            var basket = new RuleBasket
            {
                OrderId = "order-1", OrderTotal = "150.00", PlannedBonus = "0.00", PaymentMode = "money_only",
                Lines = new[] { new RuleBasketLine { LineId = "line-1", ProductId = product, Quantity = "1", PreDiscountSum = "150.00" } }
            };
            // Coffee lies in drinks, so 10 percent of the 150.00 order is 15.00; soup lies only in
            // food and gets 0.00. The quote time falls between the lease's issue and expiry.
            Assert.Equal(discount, OfflineRules.Quote(lease, basket, DateTimeOffset.Parse("2026-01-01T12:00:00Z")).Quote.Quote.Body.Discount);
        }
    }
}
