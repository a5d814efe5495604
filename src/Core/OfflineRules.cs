/*
 * Turns a leased rule set, carried as JSON, and a POS basket into an offline quote, a planned
 * money and bonus split, and per-line bonus earnings. Quote parses the rules into an XML tree that
 * the small reader helpers query. It checks the basket, then runs each enabled rule's conditions
 * and effects to build candidates. Amounts are settled in a fixed order: discounts first, then
 * redemption limits bounded by what discounts leave, then earnings recomputed on the post-discount
 * lines. Choose picks between rules within a family, Cap scales a family down to a limit, and
 * Allocate spreads every amount over lines in whole cents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZenraLor.Loyalty.Core
{
    public static class OfflineRules
    {
        /// <summary>
        /// Missing keys read as an empty string, so callers can test for absence with == "".
        /// </summary>
        private static string S(XElement e, string key) { return e.Element(key)?.Value ?? ""; }
        /// <summary>
        /// An absent or empty value counts as 0, so a missing cap or minimum never throws here.
        /// </summary>
        private static decimal D(XElement e, string key) { return S(e, key) == "" ? 0 : RuleDecimal.Read(S(e, key), 2); }
        /// <summary>
        /// Only the exact text "true" is true; any other value or a missing key is false.
        /// </summary>
        private static bool B(XElement e, string key) { return S(e, key) == "true"; }
        /// <summary>
        /// Returns the child elements of an array-valued key, or an empty array when the key is
        /// absent.
        /// </summary>
        private static XElement[] A(XElement e, string key) { return e.Element(key)?.Elements().ToArray() ?? new XElement[0]; }
        private static HashSet<string> Values(XElement e, string key) { return new HashSet<string>(A(e, key).Select(x => x.Value), StringComparer.Ordinal); }
        /// <summary>
        /// Rounds down to a multiple of quantum. For example, 6.1725 gives 6 with quantum 1 and
        /// 6.17 with the default 0.01. Math.Floor moves negatives further down, so -0.015 gives
        /// -0.02.
        /// </summary>
        private static decimal Floor(decimal d, decimal quantum = .01M) { return Math.Floor(d / quantum) * quantum; }
        private static decimal Sum(Dictionary<string, decimal> d) { return d.Values.Sum(); }
        /// <summary>
        /// Splits total into cents in proportion to the positive weights using the
        /// largest-remainder method. Weights are scaled by 1000 and truncated, so weights are read
        /// to three decimals. Non-positive weights get 0. Leftover cents go to the largest
        /// remainders, with ties broken by ordinal key. Example: 0.10 over weights {a:1, b:2}
        /// floors to a=0.03 and b=0.06. The remainders are 1000 and 2000, so the spare cent goes to
        /// b, giving 0.03 and 0.07.
        /// </summary>
        internal static Dictionary<string, decimal> Allocate(decimal total, IDictionary<string, decimal> weights) {
            // Every key of weights gets an entry, so lines with zero or negative weight still come
            // back with 0.
            var result = weights.ToDictionary(x => x.Key, x => 0M, StringComparer.Ordinal);
            var positive = weights.Where(x => x.Value > 0).ToArray();
            // The BigInteger conversion truncates, so each weight counts only to 0.001.
            var scale = positive.Aggregate(BigInteger.Zero, (n, x) => n + new BigInteger(x.Value * 1000));
            // With no positive weight, nothing can carry a nonzero total. A zero total then yields
            // all zeros.
            if (scale == 0) { if (total != 0) throw new InvalidOperationException("offline_allocation_invalid"); return result; }
            // The total is also truncated to whole cents before splitting.
            var cents = new BigInteger(total * 100);
            var remainders = new Dictionary<string, BigInteger>();
            foreach (var x in positive) {
                var p = cents * new BigInteger(x.Value * 1000);
                // Integer division floors each share to a cent, and the remainder is kept to rank
                // who gets the leftover cents.
                result[x.Key] = (decimal)(p / scale) / 100; remainders[x.Key] = p % scale;
            }
            // The flooring loses less than one cent per positive weight, so extra is at most the
            // number of positive weights.
            int extra = (int)((total - result.Values.Sum()) * 100);
            foreach (var k in remainders.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal).Take(extra).Select(x => x.Key)) result[k] += .01M;
            return result;
        }
        /// <summary>
        /// selected is filled only by products and categories conditions; it is empty for every
        /// other kind.
        /// </summary>
        private static bool Condition(XElement c, Line[] lines, OfflineLease lease, RuleBasket basket, DateTimeOffset time, decimal money, decimal bonus, out HashSet<string> selected) {
            selected = new HashSet<string>(StringComparer.Ordinal);
            var kind = S(c, "kind"); var values = Values(c, "values");
            switch (kind) {
                case "locations": return values.Contains(lease.Venue);
                case "level": return values.Contains(lease.Level);
                // Times compare as HH:mm strings in the lease's local time. When start is before
                // end, the window is [start, end). Otherwise it wraps midnight, so with start
                // 22:00 and end 06:00 both 23:30 and 05:59 match, but 06:00 does not.
                case "hours": var v = time.ToString("HH:mm", CultureInfo.InvariantCulture); var start = string.CompareOrdinal(v, S(c, "start")); var end = string.CompareOrdinal(v, S(c, "end")); return string.CompareOrdinal(S(c, "start"), S(c, "end")) < 0 ? start >= 0 && end < 0 : (start >= 0 || end < 0);
                // Both bounds are inclusive and compared as yyyy-MM-dd strings.
                case "dates": var ds = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); return string.CompareOrdinal(ds, S(c, "start")) >= 0 && string.CompareOrdinal(ds, S(c, "end")) <= 0;
                // Maps DayOfWeek so that Monday is "0" and Sunday is "6".
                case "weekdays": return values.Contains((((int)time.DayOfWeek + 6) % 7).ToString(CultureInfo.InvariantCulture));
                // Either bound may be omitted, and both are inclusive.
                case "order_sum": return (S(c, "min") == "" || RuleDecimal.Read(basket.OrderTotal, 2) >= D(c, "min")) && (S(c, "max") == "" || RuleDecimal.Read(basket.OrderTotal, 2) <= D(c, "max"));
                case "products": case "categories":
                    // The captured copy lets the lambda below read selected, because an out
                    // parameter cannot be used inside a lambda. No listed product or category on
                    // the basket fails the condition, even without a minimum quantity.
                    selected = new HashSet<string>(lines.Where(x => kind == "products" ? values.Contains(x.Product) : x.Categories.Any(values.Contains)).Select(x => x.Id), StringComparer.Ordinal);
                    var chosen = selected;
                    return chosen.Count > 0 && lines.Where(x => chosen.Contains(x.Id)).Sum(x => x.Quantity) >= D(c, "minimum_quantity");
                // Any value other than money_only or bonuses_only, including a missing one, passes
                // whenever some bonus is paid.
                case "payment": return S(c, "value") == "money_only" ? money > 0 && bonus == 0 : S(c, "value") == "bonuses_only" ? bonus > 0 && money == 0 : bonus > 0;
            }
            // Unknown condition kinds fail the whole quote instead of being ignored.
            throw new InvalidOperationException("offline_condition_unsupported");
        }
        /// <summary>
        /// Computes one effect's total over its target lines, rounds and caps it, then splits it
        /// over the lines with Allocate.
        /// </summary>
        private static Dictionary<string, decimal> Effect(XElement effect, Line[] lines, XElement rules) {
            var kind = S(effect, "kind"); var earn = kind.StartsWith("earn_", StringComparison.Ordinal);
            // Earn effects may weigh lines by the money planned for them when earning_base is
            // money_paid; other effects use the net sum.
            var bases = lines.ToDictionary(x => x.Id, x => earn && S(rules, "earning_base") == "money_paid" ? x.Paid : x.Net, StringComparer.Ordinal);
            decimal total;
            // Per-item earning multiplies value by total quantity and splits by quantity. Percent
            // kinds take value percent of the summed bases. Any other kind is a fixed value split
            // by net, and it is 0 when there are no lines.
            if (kind == "earn_per_item") { bases = lines.ToDictionary(x => x.Id, x => x.Quantity, StringComparer.Ordinal); total = D(effect, "value") * bases.Values.Sum(); }
            else if (kind.EndsWith("_percent", StringComparison.Ordinal)) total = bases.Values.Sum() * D(effect, "value") / 100;
            else { total = lines.Length == 0 ? 0 : D(effect, "value"); bases = lines.ToDictionary(x => x.Id, x => x.Net, StringComparer.Ordinal); }
            // Earnings round to whole units unless rounding is "cent"; discounts and redemptions
            // always use cents.
            var quantum = earn && S(rules, "rounding") != "cent" ? 1M : .01M;
            // For 5% earning on 130.00 the raw 6.5 becomes 7 with "nearest", 6.50 with "cent", and
            // 6 otherwise.
            total = earn && S(rules, "rounding") == "nearest" ? Math.Round(total, 0, MidpointRounding.AwayFromZero) : Floor(total, quantum);
            // The cap is floored to the same quantum, so a cap of 9.99 on whole-unit earning
            // allows at most 9.
            if (S(effect, "cap") != "") total = Math.Min(total, Floor(D(effect, "cap"), quantum));
            // A discount or redemption can never exceed the net sum of the lines it targets.
            if (!earn) total = Math.Min(total, lines.Sum(x => x.Net));
            return Allocate(total, bases);
        }
        private static List<Candidate> Choose(List<Candidate> candidates, string family, XElement rules, Line[] lines, Dictionary<string, decimal> discounts, decimal total) {
            // Candidates of one family are grouped by rule index, in ascending order, so each
            // rule's effects compete as one unit.
            var groups = candidates.Where(x => x.Family == family).GroupBy(x => x.Rule).OrderBy(x => x.Key).ToArray();
            if (groups.Length == 0) return new List<Candidate>();
            // A group's score sums its per-line amounts. For discounts and redemptions each line's
            // gain is limited to what the line can still absorb; redemptions subtract the
            // discounts already chosen.
            var scored = groups.Select(g => new { Group = g, Score = lines.Sum(line => { var gain = g.Sum(x => x.Amounts.TryGetValue(line.Id, out var a) ? a : 0); return family == "earn" ? gain : Math.Min(gain, line.Net - (family == "redeem" ? discounts[line.Id] : 0)); }) })
                .Select(x => new { x.Group, Score = family == "redeem" ? Math.Min(x.Score, Math.Max(0, total - discounts.Values.Sum() - D(rules, "minimum_cash"))) : family == "earn" && S(rules, "max_earn") != "" ? Math.Min(x.Score, Floor(D(rules, "max_earn"), S(rules, "rounding") == "cent" ? .01M : 1M)) : x.Score }).ToArray();
            // "first" takes the lowest rule index that produced candidates. The default takes the
            // highest score, and because the sort is stable, a tie goes to the lower rule index.
            if (S(rules, "combination") != "sum") return (S(rules, "combination") == "first" ? scored[0] : scored.OrderByDescending(x => x.Score).First()).Group.ToList();
            // With "sum", every rule's candidates are kept and stacked.
            return scored.SelectMany(x => x.Group).ToList();
        }
        /// <summary>
        /// Sums all candidates' amounts per line; a line no candidate touches gets 0.
        /// </summary>
        private static Dictionary<string, decimal> Totals(Line[] lines, IEnumerable<Candidate> candidates) { return lines.ToDictionary(x => x.Id, x => candidates.Sum(c => c.Amounts.TryGetValue(x.Id, out var a) ? a : 0), StringComparer.Ordinal); }
        /// <summary>
        /// Shrinks the candidates in place so their combined amount equals limit; it does nothing
        /// when they already fit.
        /// </summary>
        private static void Cap(List<Candidate> candidates, decimal limit) {
            if (candidates.Sum(x => Sum(x.Amounts)) <= limit) return;
            // Keys like "007:02" (rule 7, effect 2) sort in rule then effect order, which sets the
            // Allocate tie-break when rules number under 1000 and effects under 100.
            var scaled = Allocate(limit, candidates.ToDictionary(x => x.Rule.ToString("D3") + ":" + x.Index.ToString("D2"), x => Sum(x.Amounts), StringComparer.Ordinal));
            // Each candidate's reduced total is then split across its own lines in proportion to
            // their previous amounts.
            foreach (var candidate in candidates) candidate.Amounts = Allocate(scaled[candidate.Rule.ToString("D3") + ":" + candidate.Index.ToString("D2")], candidate.Amounts);
        }
        public static OfflineCalculation Quote(OfflineLease lease, RuleBasket basket, DateTimeOffset utc, string quoteId = null, int generation = 1, string previous = null, decimal? remaining = null) {
            XElement rules;
            // JsonReaderWriterFactory turns each JSON property into a child element and each array
            // into an element whose children are the items, which is the shape the reader helpers
            // expect.
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(lease.Rules), XmlDictionaryReaderQuotas.Max)) rules = XElement.Load(reader);
            if (S(rules, "version") != "1") throw new InvalidOperationException("offline_engine_unsupported");
            // A basket must have between 1 and 500 lines.
            if (basket?.Lines == null || basket.Lines.Length == 0 || basket.Lines.Length > 500) throw new InvalidOperationException("offline_basket_invalid");
            // Line ids must be unique; ToDictionary throws on a duplicate.
            var source = basket.Lines.ToDictionary(x => x.LineId, StringComparer.Ordinal);
            var orderTotal = RuleDecimal.Read(basket.OrderTotal, 2);
            var plannedBonus = RuleDecimal.Read(basket.PlannedBonus, 2);
            // The line sums must add up exactly to the order total, and the planned bonus cannot
            // exceed it.
            if (basket.Lines.Sum(x => RuleDecimal.Read(x.PreDiscountSum, 2)) != orderTotal || plannedBonus > orderTotal) throw new InvalidOperationException("offline_basket_invalid");
            // In bonuses_only mode no money is planned, whatever plannedBonus says.
            var paidTotal = orderTotal - (basket.PaymentMode == "bonuses_only" ? orderTotal : plannedBonus);
            // Spreads the planned money over lines by pre-discount sum; it becomes each line's
            // Paid.
            var planned = Allocate(paidTotal, source.ToDictionary(x => x.Key, x => RuleDecimal.Read(x.Value.PreDiscountSum, 2), StringComparer.Ordinal));
            var products = lease.Products.ToDictionary(x => x.Id, x => x.Categories, StringComparer.Ordinal);
            // Lines are sorted by id with ordinal order, so every later Allocate and loop sees
            // them in a stable order. Categories stay null for products the lease does not list.
            var all = basket.Lines.Select(x => new Line { Id = x.LineId, Product = x.ProductId, Quantity = RuleDecimal.Read(x.Quantity, 3), Categories = products.TryGetValue(x.ProductId, out var cat) ? cat : null, Net = RuleDecimal.Read(x.PreDiscountSum, 2), Paid = planned[x.LineId] }).OrderBy(x => x.Id, StringComparer.Ordinal).ToArray();
            // Each quantity must lie in (0, 1000000].
            if (all.Any(x => x.Quantity <= 0 || x.Quantity > 1000000)) throw new InvalidOperationException("offline_basket_invalid");
            var enabled = A(rules, "rules").Where(x => B(x, "enabled")).ToArray();
            // Unknown categories would make exclusions or category conditions silently miss, so
            // the quote is refused instead.
            if ((Values(rules, "excluded_categories").Count > 0 || enabled.Any(r => A(r, "conditions").Any(c => S(c, "kind") == "categories"))) && all.Any(x => x.Categories == null)) throw new InvalidOperationException("quote_context_incomplete");
            var excludedProducts = Values(rules, "excluded_products"); var excludedCategories = Values(rules, "excluded_categories");
            // Excluded and zero-net lines are invisible to rules but still appear in the quoted
            // output with nothing applied.
            var lines = all.Where(x => x.Net > 0 && !excludedProducts.Contains(x.Product) && !(x.Categories ?? new string[0]).Any(excludedCategories.Contains)).ToArray();
            var raw = new List<Candidate>(); var earnRaw = new List<Candidate>();
            // bonusBase is the bonus amount the payment conditions and the early earn check see.
            var bonusBase = basket.PaymentMode == "bonuses_only" ? orderTotal : plannedBonus;
            // This decides up front whether earning is suppressed by bonus payment. It is checked
            // again after discounts, through earnSuppressed.
            var earnSuppressedBeforeDiscount = bonusBase > 0 && (orderTotal == bonusBase ? S(rules, "fully_paid_with_bonuses") == "no_earn" : !B(rules, "earn_with_redemption"));
            var ruleItems = A(rules, "rules");
            for (int r = 0; r < ruleItems.Length; r++) {
                var rule = ruleItems[r]; if (!B(rule, "enabled")) continue;
                var sets = new List<HashSet<string>>(); var flags = new List<bool>();
                foreach (var condition in A(rule, "conditions")) {
                    // Conditions are checked in the lease's local time, using an offset in
                    // minutes. The money seen is the order total minus bonusBase.
                    var ok = Condition(condition, lines, lease, basket, utc.ToOffset(TimeSpan.FromMinutes(lease.Offset)), orderTotal - bonusBase, bonusBase, out var selected);
                    flags.Add(ok); if (ok && (S(condition, "kind") == "products" || S(condition, "kind") == "categories")) sets.Add(selected);
                }
                // A rule with no conditions always applies. Any match value other than "all" means
                // one passing condition is enough.
                if (flags.Count > 0 && !(S(rule, "match") == "all" ? flags.All(x => x) : flags.Any(x => x))) continue;
                // The product sets intersect under "all" and unite otherwise. If no product or
                // category condition passed, chosen stays empty.
                var chosen = new HashSet<string>(sets.FirstOrDefault() ?? new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
                foreach (var set in sets.Skip(1)) { if (S(rule, "match") == "all") chosen.IntersectWith(set); else chosen.UnionWith(set); }
                var effects = A(rule, "effects");
                for (int e = 0; e < effects.Length; e++) {
                    // The family is the effect kind up to its first underscore, such as "earn",
                    // "discount" or "redeem".
                    var effect = effects[e]; var family = S(effect, "kind").Split('_')[0];
                    // Effects that target no line are dropped, so without a product or category
                    // condition only order-wide effects apply.
                    var targets = lines.Where(x => S(effect, "target") == "order" || chosen.Contains(x.Id)).ToArray(); if (targets.Length == 0) continue;
                    var candidate = new Candidate { Rule = r, Index = e, Family = family, Effect = effect, Targets = targets.Select(x => x.Id).ToArray() };
                    // Earn effects are always kept in earnRaw, so they can be recomputed after
                    // discounts even when early suppression skips them here.
                    if (family == "earn") earnRaw.Add(candidate); if (family == "earn" && earnSuppressedBeforeDiscount) continue;
                    candidate.Amounts = Effect(effect, targets, rules); raw.Add(candidate);
                }
            }
            var zeros = lines.ToDictionary(x => x.Id, x => 0M, StringComparer.Ordinal);
            // Discounts are chosen first, against zero prior discounts.
            var discounts = Totals(lines, Choose(raw, "discount", rules, lines, zeros, orderTotal));
            // With "sum" stacking, one line could collect more than its net, so each line is
            // clamped.
            foreach (var line in lines) discounts[line.Id] = Math.Min(discounts[line.Id], line.Net);
            var redeemCandidates = Choose(raw, "redeem", rules, lines, discounts, orderTotal);
            foreach (var line in lines) {
                // For each line, this gathers every chosen redemption that touches it, keyed the
                // same way Cap keys them.
                var raws = redeemCandidates.Where(x => x.Amounts.ContainsKey(line.Id)).ToArray(); var values = raws.ToDictionary(x => x.Rule.ToString("D3") + ":" + x.Index.ToString("D2"), x => x.Amounts[line.Id], StringComparer.Ordinal);
                // When redemptions on a line exceed what discounts leave, they are scaled down
                // proportionally to fit exactly.
                if (values.Values.Sum() > line.Net - discounts[line.Id]) { var fit = Allocate(line.Net - discounts[line.Id], values); foreach (var x in raws) x.Amounts[line.Id] = fit[x.Rule.ToString("D3") + ":" + x.Index.ToString("D2")]; }
            }
            // minimum_cash keeps that much payable in money. With order 100, discounts 10 and
            // minimum_cash 20, redemptions are capped at 70.
            Cap(redeemCandidates, Math.Max(0, orderTotal - discounts.Values.Sum() - D(rules, "minimum_cash")));
            var redeem = Totals(lines, redeemCandidates); var redeemLimit = redeem.Values.Sum();
            var net = orderTotal - discounts.Values.Sum(); var money = net - plannedBonus;
            // The requested bonus must fit inside the redeemable amount, and the discounts must
            // not push the money due below zero.
            if (plannedBonus > redeemLimit || money < 0) throw new InvalidOperationException("planned_bonus_exceeds_quote_limit");
            // The mode is derived again from post-discount amounts. A 50 bonus on a 60 order with
            // 10 discount leaves money 0, so only bonuses_only is accepted.
            if (basket.PaymentMode != (plannedBonus == 0 ? "money_only" : money == 0 ? "bonuses_only" : "with_bonuses")) throw new InvalidOperationException("payment_mode_changed_after_discount");
            // The planned bonus is spread over lines in proportion to each line's redemption
            // limit.
            var bonuses = Allocate(plannedBonus, redeem);
            // Output covers every basket line, including excluded ones, which show no discount,
            // bonus or limit.
            var quoted = all.Select(x => new RuleQuotedLine { LineId = x.Id, PreDiscountSum = PosApi.Money(x.Net), Discount = PosApi.Money(discounts.TryGetValue(x.Id, out var d) ? d : 0), NetSum = PosApi.Money(x.Net - (discounts.TryGetValue(x.Id, out d) ? d : 0)), MoneyPlanned = PosApi.Money(x.Net - (discounts.TryGetValue(x.Id, out d) ? d : 0) - (bonuses.TryGetValue(x.Id, out var b) ? b : 0)), BonusPlanned = PosApi.Money(bonuses.TryGetValue(x.Id, out b) ? b : 0), RedeemLimit = PosApi.Money(redeem.TryGetValue(x.Id, out var m) ? m : 0) }).ToArray();
            var actual = quoted.ToDictionary(x => x.LineId, StringComparer.Ordinal);
            // Earnings are computed on post-discount amounts, and lines fully covered by discount
            // drop out.
            lines = lines.Select(x => new Line { Id = x.Id, Product = x.Product, Categories = x.Categories, Quantity = x.Quantity, Net = RuleDecimal.Read(actual[x.Id].NetSum, 2), Paid = RuleDecimal.Read(actual[x.Id].MoneyPlanned, 2) }).Where(x => x.Net > 0).ToArray();
            // This repeats the earlier suppression test on post-discount money, so a discount that
            // makes a bonus payment cover the whole order can change the outcome.
            var earnSuppressed = plannedBonus > 0 && (money == 0 ? S(rules, "fully_paid_with_bonuses") == "no_earn" : !B(rules, "earn_with_redemption"));
            var earnCandidates = new List<Candidate>();
            // Each earn effect keeps its original targets, minus any that no longer have a
            // positive net.
            if (!earnSuppressed) foreach (var candidate in earnRaw) { var targets = lines.Where(x => candidate.Targets.Contains(x.Id)).ToArray(); if (targets.Length > 0) earnCandidates.Add(new Candidate { Rule = candidate.Rule, Index = candidate.Index, Family = "earn", Amounts = Effect(candidate.Effect, targets, rules) }); }
            var earned = Choose(earnCandidates, "earn", rules, lines, lines.ToDictionary(x => x.Id, x => 0M, StringComparer.Ordinal), net);
            // max_earn is floored with the same quantum as earnings, then applied to the chosen
            // earnings together.
            if (S(rules, "max_earn") != "") Cap(earned, Floor(D(rules, "max_earn"), S(rules, "rounding") == "cent" ? .01M : 1M));
            // Totals over all lines, so excluded lines report 0. The grand total must stay within
            // 999999999999.99.
            var earnedLines = Totals(all, earned); if (earnedLines.Values.Sum() > 999999999999.99M) throw new InvalidOperationException("offline_reward_limit_exceeded");
            var result = new OfflineCalculation { OccurredAt = utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), Earned = PosApi.Money(earnedLines.Values.Sum()), RefundMode = S(rules, "refunds"), Earnings = all.Select(x => new OfflineEarning { Line = x.Id, Amount = PosApi.Money(earnedLines[x.Id]) }).ToArray() };
            // The balance shown is remaining when given, otherwise the lease reserve. A new GUID
            // is used when no quote id is passed.
            result.Quote = new RuleQuoteResponse { State = "quoted", Balance = PosApi.Money(remaining ?? RuleDecimal.Read(lease.Reserve, 2)), Quote = new RuleQuoteRecord { Id = quoteId ?? Guid.NewGuid().ToString(), OrderId = basket.OrderId, Generation = generation, PreviousQuoteId = previous, Body = new RuleQuoteBody { SnapshotVersion = 1, EngineVersion = "wallet-rules-1", RuleRevision = lease.Revision, Context = basket, Lines = quoted, Discount = PosApi.Money(discounts.Values.Sum()), NetTotal = PosApi.Money(net), MoneyPlanned = PosApi.Money(money), BonusPlanned = PosApi.Money(plannedBonus) } } };
            // The settlement input charges the post-discount total and reuses the quoted per-line
            // split.
            result.Payment = new RuleSettlementInput { OrderId = basket.OrderId, OrderTotal = PosApi.Money(net), MoneyPaid = PosApi.Money(money), BonusPaid = PosApi.Money(plannedBonus), Lines = quoted.Select(x => new RulePaymentLine { LineId = x.LineId, ProductId = source[x.LineId].ProductId, Quantity = source[x.LineId].Quantity, PreDiscountSum = x.PreDiscountSum, Discount = x.Discount, NetSum = x.NetSum, MoneyPaid = x.MoneyPlanned, BonusPaid = x.BonusPlanned }).ToArray() };
            return result;
        }
        /// <summary>
        /// Net and Paid start as pre-discount and planned-money sums, and are rebuilt with
        /// post-discount values before earning.
        /// </summary>
        private sealed class Line { internal string Id, Product; internal string[] Categories; internal decimal Quantity, Net, Paid; }
        /// <summary>
        /// Rule and Index are positions in the rules and effects arrays. Targets records the line
        /// ids an effect first applied to, and Amounts maps line id to value.
        /// </summary>
        private sealed class Candidate { internal int Rule, Index; internal string Family; internal XElement Effect; internal string[] Targets; internal Dictionary<string, decimal> Amounts; }
    }
}
