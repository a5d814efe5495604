/*
 * Builds cumulative per-line refund amounts for a settled sale and checks them before returning.
 * Build validates the sale, the requested quantities and any earlier refund, then calls Allocate
 * for each line. Allocate splits a proportional share of the line total into bonus and money,
 * using Quotient for truncating integer-cent division. Any failed check throws
 * InvalidOperationException with a reason code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenraLor.Loyalty.Core {
  public static class OwnedSubsetAllocation {
    public static RuleRefundInput Build(RuleSettlementInput sale, IDictionary<string, decimal> quantities, RuleRefundInput previous = null) {
      Need(sale != null && !string.IsNullOrEmpty(sale.OrderId) && sale.Lines != null && sale.Lines.Length > 0, "subset_allocation_settlement");
      var lines = sale.Lines;
      Need(lines.All(x => x != null && !string.IsNullOrEmpty(x.LineId)) &&
        lines.Select(x => x.LineId).Distinct().Count() == lines.Length, "subset_allocation_line_identity");
      Need(quantities != null && quantities.Count > 0 && quantities.All(x =>
        lines.Any(l => l.LineId == x.Key) && x.Value >= 0 && decimal.Round(x.Value, 3) == x.Value), "subset_allocation_selection");
      // A previous refund must cover every sale line exactly once, so it can be replayed line by
      // line.
      Need(previous == null || (previous.OrderId == sale.OrderId && previous.Lines != null &&
        previous.Lines.Length == lines.Length && lines.All(l => previous.Lines.Count(x => x != null && x.LineId == l.LineId) == 1)), "subset_allocation_history");
      decimal money = 0, bonus = 0, net = 0;
      var result = new RuleReturnedLine[lines.Length];
      for (int i = 0; i < lines.Length; i++) {
        var line = lines[i];
        decimal sold = RuleDecimal.Read(line.Quantity, 3), total = RuleDecimal.Read(line.NetSum, 2), allocatedBonus = RuleDecimal.Read(line.BonusPaid, 2), allocatedMoney = RuleDecimal.Read(line.MoneyPaid, 2);
        // Each line must balance: money plus bonus equals the net sum, and the net sum equals the
        // pre-discount sum minus the discount.
        Need(sold > 0 && sold <= 1000000 && allocatedMoney + allocatedBonus == total && RuleDecimal.Read(line.PreDiscountSum, 2) - RuleDecimal.Read(line.Discount, 2) == total, "subset_allocation_settlement");
        money += allocatedMoney; bonus += allocatedBonus; net += total;
        decimal prior = previous == null ? 0 : RuleDecimal.Read(previous.Lines.Single(x => x.LineId == line.LineId).ReturnedQuantity, 3);
        Need(prior <= sold, "subset_allocation_history");
        // Re-allocating the prior quantity must reproduce the stored amounts, so recorded history
        // cannot drift from the formula.
        var ownedPrior = Allocate(line.LineId, prior, sold, total, allocatedBonus);
        Need(previous == null || (RuleDecimal.Read(previous.Lines.Single(x => x.LineId == line.LineId).MoneyReturned, 2) == RuleDecimal.Read(ownedPrior.MoneyReturned, 2) &&
          RuleDecimal.Read(previous.Lines.Single(x => x.LineId == line.LineId).BonusReturned, 2) == RuleDecimal.Read(ownedPrior.BonusReturned, 2)), "subset_allocation_history");
        // A line missing from the selection keeps its prior quantity, and no line can go below
        // what was already returned.
        decimal requested; decimal quantity = quantities.TryGetValue(line.LineId, out requested) ? requested : prior;
        Need(quantity >= prior && quantity <= sold, "subset_allocation_quantity");
        // Results are cumulative totals for the whole returned quantity, not for this increment
        // alone.
        result[i] = Allocate(line.LineId, quantity, sold, total, allocatedBonus);
      }
      // Per-line sums must match the order-level money, bonus and total exactly.
      Need(money == RuleDecimal.Read(sale.MoneyPaid, 2) && bonus == RuleDecimal.Read(sale.BonusPaid, 2) && net == RuleDecimal.Read(sale.OrderTotal, 2), "subset_allocation_settlement");
      return new RuleRefundInput {OrderId = sale.OrderId, Lines = result};
    }
    private static RuleReturnedLine Allocate(string id, decimal quantity, decimal sold, decimal total, decimal bonus) {
      decimal lineCents = total * 100, scaledQuantity = quantity * 1000;
      // Worked example: a total of 10.00, 3 sold and 1 returned gives 1000*1000/3000 = 333.33,
      // truncated to 333 cents.
      decimal totalCents = Quotient(lineCents, scaledQuantity, sold * 1000);
      // Bonus takes its share of those cents, here 333*400/1000 = 133 with 4.00 bonus; money gets
      // the rest, 200 cents.
      decimal bonusCents = total == 0 ? 0 : Quotient(totalCents, bonus * 100, total * 100);
      return new RuleReturnedLine {LineId=id, ReturnedQuantity=quantity.ToString("0.###", CultureInfo.InvariantCulture), MoneyReturned=PosApi.Money((totalCents - bonusCents) / 100m), BonusReturned=PosApi.Money(bonusCents / 100m)};
    }
    private static decimal Quotient(decimal a, decimal b, decimal divisor) {
      decimal product = a * b;
      // Subtracting the remainder leaves an exact quotient, which truncates toward zero.
      return (product - product % divisor) / divisor;
    }
    private static void Need(bool valid, string reason) {
      if (!valid) throw new InvalidOperationException(reason);
    }
  }
}
