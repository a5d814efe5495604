/*
 * Holds one marketing discount type on an order and proves, at each checkout stage, that the order
 * still matches a quoted snapshot. CaptureBeforeQuote or ResetBeforeQuote records a Baseline of
 * lines, totals and other discounts, sealed by a SHA-256 fingerprint. Apply re-reads that snapshot
 * and writes one flexible-sum discount split per line, together with an external-data marker that
 * binds the order to the quote. VerifyPrepared, VerifyBeforePayment and VerifyClosedOrder later
 * recompute the same checks against a plan. Every failed check throws CheckoutAdapterException
 * carrying a reason code, and the host database id is compared to the baseline at each step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace ZenraLor.Loyalty
{
    internal sealed class RuleCheckoutAdapter
    {
        private readonly IOperationService operations;
        private readonly Guid discountTypeId;
        /// <summary>
        /// Returns the id of the host database; a baseline captured under another id is rejected at
        /// every later step.
        /// </summary>
        private readonly Func<Guid> hostIdentity;
        /// <summary>
        /// The key includes the discount type id, so adapters bound to different types keep
        /// separate markers on the same order.
        /// </summary>
        private string MarkerKey => "zenralor.rules.discount." + discountTypeId.ToString("N");
        /// <summary>
        /// Throws on a null operations service or an empty type id. Without a supplied host
        /// identity, it asks SdkCompatibility for one on each call.
        /// </summary>
        public RuleCheckoutAdapter(IOperationService operations, Guid marketingDiscountTypeId, Func<Guid> hostIdentity = null)
        {
            this.operations = operations ?? throw new ArgumentNullException("operations");
            Require(marketingDiscountTypeId != Guid.Empty, "marketing_discount_type_required");
            discountTypeId = marketingDiscountTypeId;
            this.hostIdentity = hostIdentity ?? (() => SdkCompatibility.HostIdentity(operations));
        }

        /// <summary>
        /// Accepts only an active, manual, selective, flexible-sum type that is not a card discount
        /// and is not attached to any payment type, which keeps this type's discounts apart from
        /// payment-linked ones.
        /// </summary>
        public IDiscountType ValidateDiscountType()
        {
            IDiscountType type = operations.TryGetDiscountTypeById(discountTypeId);
            Require(type != null && !type.Deleted && type.IsActive && !type.IsAutomatic && type.CanApplyManually && type.DiscountByFlexibleSum && type.CanApplySelectively && !SdkCompatibility.CardDiscount(type), "marketing_discount_type_not_supported");
            Require(!operations.GetPaymentTypes().Any(p => p.DiscountType?.Id == discountTypeId), "marketing_discount_type_used_by_payment");
            return type;
        }

        /// <summary>
        /// Snapshots only an order that has neither this type's discount nor a marker. The revision
        /// is read again after the snapshot, so an edit made while lines were being read fails with
        /// order_revision_changed.
        /// </summary>
        public Baseline CaptureBeforeQuote(Guid orderId)
        {
            ValidateDiscountType();
            Guid host = hostIdentity();
            IOrder order = operations.GetOrderById(orderId);
            CheckEditable(order);
            Require(!Own(order).Any() && string.IsNullOrEmpty(Marker(order)), "own_discount_state_requires_explicit_reset");
            Baseline baseline = new Baseline(host, order.Id, order.Revision, discountTypeId, order.ResultSum, ReadLines(order), ForeignDiscounts(order));
            CheckRevision(host, order.Id, order.Revision);
            return baseline;
        }

        /// <summary>
        /// The fingerprint covers the revision, lines and other discounts, so any edit to the order
        /// since the quote makes the two fingerprints differ.
        /// </summary>
        public Baseline RereadBeforeApply(Baseline baseline)
        {
            CheckBaseline(baseline);
            Baseline current = CaptureBeforeQuote(baseline.OrderId);
            Require(current.Fingerprint == baseline.Fingerprint, "quote_baseline_changed");
            return current;
        }

        /// <summary>
        /// A repeated call whose marker is already on the order only verifies it, so retrying after
        /// a submit that did go through returns the same result without writing twice.
        /// </summary>
        public Applied Apply(Baseline baseline, string quoteId, IReadOnlyDictionary<Guid, decimal> discounts, ICredentials credentials)
        {
            CheckBaseline(baseline);
            Require(!string.IsNullOrWhiteSpace(quoteId) && quoteId.Length <= 200, "invalid_quote_id");
            // Equal counts plus the per-line lookup below mean the map keys are exactly the
            // baseline line ids; for example, 3 lines need exactly those 3 keys and nothing else.
            Require(discounts != null && discounts.Count == baseline.Lines.Count, "discount_map_requires_all_lines");
            Dictionary<Guid, decimal> map = discounts.ToDictionary(x => x.Key, x => x.Value);
            foreach (Line line in baseline.Lines)
            {
                // A line discount may be zero but never more than the line's sum before discount,
                // and it must be a whole number of cents.
                Require(map.TryGetValue(line.LineId, out decimal discount) && IsMoney(discount) && discount <= line.PreDiscountSum, "invalid_line_discount");
            }
            // The marker is built before any write, so a retry with the same quote and map yields
            // the same string.
            string marker = QuoteMarker(baseline, quoteId, map);
            IDiscountType type = ValidateDiscountType();
            IOrder order = operations.GetOrderById(baseline.OrderId);
            CheckEditable(order);
            Require(hostIdentity() == baseline.HostDatabaseId, "host_database_changed");
            if (Marker(order) == marker)
            {
                return VerifyApplied(baseline, map, marker, order);
            }
            // Any other own discount or marker means a different quote was applied, and it must be
            // cleared through ResetBeforeQuote first.
            Require(!Own(order).Any() && string.IsNullOrEmpty(Marker(order)), "own_discount_state_requires_explicit_reset");
            RereadBeforeApply(baseline);
            order = operations.GetOrderById(baseline.OrderId);
            // The order is read again just before the session opens, so any revision change after
            // the check above still stops the write.
            Require(order.Revision == baseline.Revision, "quote_baseline_changed");
            IEditSession session = operations.CreateEditSession();
            decimal sum = map.Values.Sum();
            // With a zero total, no discount item is added and only the marker is written;
            // VerifyApplied then expects no instance of this type at all.
            if (sum > 0)
            {
                session.AddFlexibleSumDiscount(sum, type, order);
                // The total goes on as one discount and is then split across lines in key order.
                // For example, 2.50 and 1.00 on two lines gives one 3.50 discount.
                session.ChangeSelectiveDiscount(map.OrderBy(x => x.Key).Select(x => (x.Key, x.Value)).ToList(), order, type);
            }
            // The marker goes in the same session as the discount, so both are submitted together.
            session.AddOrderExternalData(MarkerKey, new ExternalDataItem(marker, false), order);
            operations.SubmitChanges(session, credentials);
            // The order is re-read after submit, so the sums checked are the ones the host
            // actually computed.
            order = operations.GetOrderById(order.Id);
            return VerifyApplied(baseline, map, marker, order);
        }

        /// <summary>
        /// Removes this type's discounts and the marker only while the caller's expected host and
        /// revision still hold, then takes a new snapshot.
        /// </summary>
        public Baseline ResetBeforeQuote(Guid orderId, Guid expectedHostDatabaseId, int expectedRevision, ICredentials credentials)
        {
            ValidateDiscountType();
            CheckRevision(expectedHostDatabaseId, orderId, expectedRevision);
            IOrder order = operations.GetOrderById(orderId);
            Require(order.Revision == expectedRevision, "order_revision_changed");
            CheckEditable(order);
            List<IDiscountItem> own = Own(order).ToList();
            // An own discount tied to a payment stops the reset instead of being deleted.
            Require(own.All(d => d.DiscountPaymentItem == null), "own_discount_is_payment");
            string marker = Marker(order);
            // A clean order is not edited, so its revision stays as the caller expects.
            if (own.Count > 0 || !string.IsNullOrEmpty(marker))
            {
                IEditSession session = operations.CreateEditSession();
                foreach (IDiscountItem item in own)
                {
                    session.DeleteDiscount(item, order);
                }
                if (!string.IsNullOrEmpty(marker))
                {
                    session.DeleteOrderExternalData(MarkerKey, order);
                }
                operations.SubmitChanges(session, credentials);
            }
            Baseline result = CaptureBeforeQuote(orderId);
            // CaptureBeforeQuote re-checks the host against its own current read, so this compares
            // it to the caller's expectation as well.
            Require(result.HostDatabaseId == expectedHostDatabaseId, "host_database_changed");
            return result;
        }

        /// <summary>
        /// Takes the payments shown on screen, which may not yet be stored on the order.
        /// </summary>
        public RuleSettlementInput VerifyBeforePayment(RuleCheckoutPlan plan, IOrder order, IReadOnlyList<IPaymentItem> screenPayments)
        {
            return VerifyPayment(plan, order, screenPayments, closed: false);
        }

        /// <summary>
        /// Unlike CheckEditable, this also accepts Bill status. The zero bonus map skips the
        /// editable check and lets the snapshot comparison tolerate payment discounts, with no
        /// bonus amount expected per line.
        /// </summary>
        public Applied VerifyPrepared(RuleCheckoutPlan plan, IOrder order)
        {
            plan.Validate();
            CheckBaseline(plan.Baseline);
            Require(order.Id == plan.Baseline.OrderId && (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) && !order.Payments.Any() && !order.Donations.Any() && !order.WasPrepaid && !SdkCompatibility.FiscalizationStarted(order) && !order.Combos.Any(), "prepared_order_not_editable");
            Dictionary<Guid, decimal> map = plan.Discounts.ToDictionary(x => x.Key, x => x.Value);
            return VerifyApplied(plan.Baseline, map, QuoteMarker(plan.Baseline, plan.QuoteId, map), order, map.Keys.ToDictionary(x => x, x => 0m));
        }

        public RuleSettlementInput VerifyClosedOrder(RuleCheckoutPlan plan, IOrder order)
        {
            return VerifyPayment(plan, order, order.Payments, closed: true);
        }

        /// <summary>
        /// The tender is checked against the quote's planned bonus and money amounts, and only
        /// those checked payments may carry payment discounts.
        /// </summary>
        private RuleSettlementInput VerifyPayment(RuleCheckoutPlan plan, IOrder order, IReadOnlyList<IPaymentItem> payments, bool closed)
        {
            plan.Validate();
            CheckBaseline(plan.Baseline);
            Require(order.Id == plan.Baseline.OrderId && (closed ? order.Status == OrderStatus.Closed : (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) && !SdkCompatibility.FiscalizationStarted(order)), "payment_order_state_mismatch");
            Require(!order.WasPrepaid && !order.Donations.Any() && !order.Combos.Any(), "prepayment_donation_or_combo_not_supported");
            RuleQuoteBody body = plan.Response.Quote.Body;
            IReadOnlyList<IPaymentItem> verified;
            try
            {
                verified = RuleTenderProof.VerifySdk(payments, closed, RuleDecimal.Read(body.BonusPlanned, 2), RuleDecimal.Read(body.MoneyPlanned, 2), Bonuses.IsOurs);
            }
            catch (InvalidOperationException error)
            {
                // Rethrown with the same message, so callers see only CheckoutAdapterException.
                throw new CheckoutAdapterException(error.Message);
            }
            // Per-line totals of bonus paid as a discount start at zero for every baseline line.
            Dictionary<Guid, decimal> actual = plan.Baseline.Lines.ToDictionary(x => x.LineId, x => 0m);
            foreach (IAppliedDiscountItem applied in order.PaymentDiscounts)
            {
                IPaymentItem payment = applied.Discount.DiscountPaymentItem;
                Require(payment != null && verified.Any(p => p.Id == payment.Id), "unquoted_payment_discount");
                // Each payment discount's per-line split must add up to its own total.
                Require(applied.DiscountSumByOrderItemId.Values.Sum() == applied.DiscountSum, "bonus_discount_sum_mismatch");
                foreach (KeyValuePair<Guid, decimal> line in applied.DiscountSumByOrderItemId)
                {
                    Require(actual.ContainsKey(line.Key) && IsMoney(line.Value), "bonus_discount_unknown_line");
                    actual[line.Key] += line.Value;
                }
            }
            // When a checked payment acts as a discount, each quoted line must carry exactly its
            // planned bonus; for example, a planned 1.20 must read 1.20. Otherwise no line may
            // carry any.
            if (verified.Any(p => p.Type.ProcessAsDiscount || p.IsProcessedAsDiscount))
            {
                foreach (RuleQuotedLine line in body.Lines)
                {
                    Require(actual[Guid.Parse(line.LineId)] == RuleDecimal.Read(line.BonusPlanned, 2), "bonus_discount_allocation_differs_from_quote");
                }
            }
            else
            {
                Require(actual.Values.All(x => x == 0m), "unexpected_bonus_discount");
            }
            Dictionary<Guid, decimal> own = plan.Discounts.ToDictionary(x => x.Key, x => x.Value);
            // The own discount, marker and totals are checked net of the bonus discounts summed
            // above.
            VerifyApplied(plan.Baseline, own, QuoteMarker(plan.Baseline, plan.QuoteId, own), order, actual);
            return plan.Settlement();
        }

        /// <summary>
        /// A null bonus map means the order must still be editable. Any map means a payment stage,
        /// where bonus discounts are taken off the expected sums.
        /// </summary>
        private Applied VerifyApplied(Baseline baseline, Dictionary<Guid, decimal> expected, string marker, IOrder order, Dictionary<Guid, decimal> bonusDiscounts = null)
        {
            if (bonusDiscounts == null)
            {
                CheckEditable(order);
            }
            Require(hostIdentity() == baseline.HostDatabaseId && Marker(order) == marker, "applied_marker_or_host_mismatch");
            List<IDiscountItem> own = Own(order).ToList();
            List<IAppliedDiscountItem> appliedOwn = order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == discountTypeId).ToList();
            decimal sum = expected.Values.Sum();
            // Exactly one instance of this type when the quoted sum is non-zero, none when it is
            // zero, and none of them tied to a payment.
            Require(own.Count == (sum != 0m ? 1 : 0) && own.All(d => d.DiscountPaymentItem == null), "applied_discount_instance_mismatch");
            Require(appliedOwn.Sum(x => x.DiscountSum) == sum, "applied_discount_sum_mismatch");
            // Per-line sums from every applied instance of this type; a line outside the quote
            // fails.
            Dictionary<Guid, decimal> actual = expected.Keys.ToDictionary(id => id, _ => 0m);
            foreach (IAppliedDiscountItem appliedDiscount in appliedOwn)
            {
                foreach (KeyValuePair<Guid, decimal> item in appliedDiscount.DiscountSumByOrderItemId)
                {
                    Require(actual.ContainsKey(item.Key), "applied_discount_unknown_line");
                    actual[item.Key] += item.Value;
                }
            }
            Require(expected.All(x => actual[x.Key] == x.Value), "applied_discount_line_mismatch");
            // In payment stages, discounts from our own bonus payments are left out of this
            // fingerprint, so only other changes are detected.
            Require(ForeignDiscounts(order, bonusDiscounts != null) == baseline.ForeignDiscountFingerprint, "other_discounts_changed_reset_required");
            List<Line> lines = ReadLines(order);
            Require(lines.Count == baseline.Lines.Count, "applied_basket_changed");
            // Lines can be compared by position because ReadLines always sorts by line id.
            for (int i = 0; i < lines.Count; i++)
            {
                Line before = baseline.Lines[i];
                Line after = lines[i];
                // The line's result sum must have dropped by exactly its quoted discount and its
                // bonus paid as a discount. For example, 10.00 with a 2.50 discount must read
                // 7.50. Identity must also be unchanged, so product, quantity and category path
                // are still the quoted ones.
                Require(before.Identity() == after.Identity() && after.PreDiscountSum == before.PreDiscountSum - expected[before.LineId] - (bonusDiscounts == null ? 0m : bonusDiscounts[before.LineId]), "applied_line_net_mismatch_reset_required");
            }
            // The order total must fall by exactly the quoted sum and the bonus paid as a
            // discount, for example 50.00 with 7.50 of discounts gives 42.50.
            Require(order.ResultSum == baseline.OrderTotal - sum - (bonusDiscounts == null ? 0m : bonusDiscounts.Values.Sum()), "applied_order_net_mismatch");
            // The revision is re-read at the end, so the order must not have changed while it was
            // being checked.
            CheckRevision(baseline.HostDatabaseId, order.Id, order.Revision);
            // The net total subtracts only this type's discount, not any bonus.
            return new Applied(baseline, order.Revision, marker, baseline.OrderTotal - sum, actual);
        }

        private void CheckBaseline(Baseline baseline)
        {
            // Recomputing the fingerprint catches a baseline whose serialized fields no longer
            // match the stored hash.
            Require(baseline != null && baseline.Version == 1 && baseline.DiscountTypeId == discountTypeId && baseline.Fingerprint == baseline.ComputeFingerprint(), "invalid_baseline");
        }

        private void CheckRevision(Guid host, Guid orderId, int revision)
        {
            Require(hostIdentity() == host, "host_database_changed");
            Require(operations.GetOrderById(orderId).Revision == revision, "order_revision_changed");
        }

        /// <summary>
        /// Only New orders with no payment, donation, prepayment, fiscalization or combo can be
        /// changed.
        /// </summary>
        private static void CheckEditable(IOrder order)
        {
            Require(order.Status == OrderStatus.New, "order_not_new");
            Require(!order.Payments.Any() && !order.Donations.Any() && !order.WasPrepaid && !SdkCompatibility.FiscalizationStarted(order), "payment_or_fiscalization_already_started");
            Require(!order.Combos.Any(), "combos_not_supported");
        }

        private IEnumerable<IDiscountItem> Own(IOrder order)
        {
            return order.Discounts.Where(d => d.DiscountType.Id == discountTypeId);
        }

        private string Marker(IOrder order)
        {
            return operations.TryGetOrderExternalDataByKey(order, MarkerKey);
        }

        /// <summary>
        /// Hashes other discount type ids and their applied sums with per-line maps. Each part is
        /// sorted, so the hash does not depend on enumeration order. Unless payment discounts are
        /// allowed, any of them fails.
        /// </summary>
        private string ForeignDiscounts(IOrder order, bool allowBonusPaymentDiscounts = false)
        {
            Require(allowBonusPaymentDiscounts || !order.PaymentDiscounts.Any(), "payment_discounts_already_present");
            string foreignTypes = string.Join("|", order.Discounts.Where(d => d.DiscountType.Id != discountTypeId && (!allowBonusPaymentDiscounts || d.DiscountPaymentItem == null || !Bonuses.IsOurs(d.DiscountPaymentItem.Type))).Select(d => d.DiscountType.Id.ToString("N")).OrderBy(x => x));
            string foreignApplied = string.Join("|", order.AppliedDiscounts.Where(d => d.Discount.DiscountType.Id != discountTypeId && (!allowBonusPaymentDiscounts || d.Discount.DiscountPaymentItem == null || !Bonuses.IsOurs(d.Discount.DiscountPaymentItem.Type))).Select(d => d.Discount.DiscountType.Id.ToString("N") + ":" + Number(d.DiscountSum) + ":" + MapHash(d.DiscountSumByOrderItemId)).OrderBy(x => x));
            return Hash(foreignTypes + "/" + foreignApplied);
        }

        /// <summary>
        /// Flattens products, primary compound components and modifiers into lines. Their result
        /// sums must add up to the order total exactly, and the lines are sorted by id so that two
        /// reads line up by index.
        /// </summary>
        private List<Line> ReadLines(IOrder order)
        {
            List<Line> lines = new List<Line>();
            foreach (IOrderRootItem item in order.Items.Where(x => !x.Deleted))
            {
                if (item is IOrderProductItem product)
                {
                    Add(lines, product.Id, item.Id, "product", product.Product, product.Amount, product.ResultSum);
                    Modifiers(lines, product.AssignedModifiers, item.Id, product.Amount);
                }
                else if (item is IOrderCompoundItem compound)
                {
                    // A compound with a second component is rejected, so each compound maps to one
                    // component line.
                    Require(compound.SecondaryComponent == null, "split_compound_quantity_not_supported");
                    IOrderCompoundItemComponent primary = compound.PrimaryComponent;
                    Require(primary != null, "compound_primary_missing");
                    Add(lines, primary.Id, item.Id, "compound_component", primary.Product, compound.Amount, primary.ResultSum);
                    Modifiers(lines, primary.Modifiers, item.Id, compound.Amount);
                    Modifiers(lines, compound.CommonModifiers, item.Id, compound.Amount);
                }
                else
                {
                    throw new CheckoutAdapterException("unsupported_order_item_type");
                }
            }
            // Allows 1 to 500 lines; an empty order fails.
            Require(lines.Count > 0 && lines.Count <= 500, "line_count_out_of_range");
            Require(lines.Select(x => x.LineId).Distinct().Count() == lines.Count, "duplicate_line_id");
            Require(IsMoney(order.ResultSum) && lines.Sum(x => x.PreDiscountSum) == order.ResultSum, "line_totals_do_not_cover_order_exactly");
            return lines.OrderBy(x => x.LineId).ToList();
        }

        private void Modifiers(List<Line> lines, IEnumerable<IOrderModifierItem> modifiers, Guid rootId, decimal parentQuantity)
        {
            foreach (IOrderModifierItem modifier in modifiers.Where(x => !x.Deleted))
            {
                // A dependent modifier scales with its parent: 2 per item on 3 items gives 6,
                // while an independent one stays at 2.
                decimal quantity = modifier.AmountIndependentOfParentAmount ? modifier.Amount : modifier.Amount * parentQuantity;
                Add(lines, modifier.Id, rootId, "modifier", modifier.Product, quantity, modifier.ResultSum);
            }
        }

        private void Add(List<Line> lines, Guid id, Guid rootId, string kind, IProduct product, decimal quantity, decimal sum)
        {
            // Checked before adding, so the 500-line limit holds even in the middle of the loop.
            Require(lines.Count < 500, "line_count_out_of_range");
            Require(id != Guid.Empty && product != null && product.Id != Guid.Empty, "line_identity_missing");
            // Quantity must be above zero, at most a million and have no more than three decimals;
            // 0.125 passes, 0.1255 fails.
            Require(quantity > 0 && quantity <= 1000000 && decimal.Round(quantity, 3) == quantity, "line_quantity_not_supported");
            Require(IsMoney(sum), "line_money_not_supported");
            // The product is read from the menu again so its group chain can be walked.
            product = operations.TryGetProductById(product.Id);
            Require(product != null, "menu_product_context_missing");
            List<Guid> groups = new List<Guid>();
            for (IProductGroup group = product.TryGetParent(); group != null; group = group.TryGetParent())
            {
                // Walks upward from the nearest group; a repeated group or more than 64 levels
                // fails, which stops a cycle from looping forever.
                Require(group.Id != Guid.Empty && groups.Count < 64 && !groups.Contains(group.Id), "menu_group_hierarchy_invalid");
                groups.Add(group.Id);
            }
            lines.Add(new Line(id, rootId, kind, product.Id, quantity, sum, groups));
        }

        private static bool IsMoney(decimal value)
        {
            // Valid money runs from 0 to 999999999999.99 with at most two decimals; 1.005 fails.
            return value >= 0m && value <= 999999999999.99m && decimal.Round(value, 2) == value;
        }

        private static string Number(decimal value)
        {
            // Invariant culture keeps the hashed text the same whatever the host locale.
            return value.ToString("G29", CultureInfo.InvariantCulture);
        }

        private static string MapHash(IReadOnlyDictionary<Guid, decimal> map)
        {
            // Sorted by key, so equal maps hash equally whatever their insertion order.
            return Hash(string.Join("|", map.OrderBy(x => x.Key).Select(x => x.Key.ToString("N") + ":" + Number(x.Value))));
        }

        internal static string QuoteMarker(Baseline baseline, string quoteId, IReadOnlyDictionary<Guid, decimal> map)
        {
            // Binds the marker to the snapshot, the quote id and the exact per-line split; a
            // change to any of them gives a different marker.
            return "v1|" + baseline.Fingerprint + "|" + Hash(quoteId) + "|" + MapHash(map);
        }

        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Returns lowercase hex, 64 characters for SHA-256.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Every failed check ends here as a CheckoutAdapterException carrying the reason code.
        /// </summary>
        private static void Require(bool condition, string reason)
        {
            if (!condition)
            {
                throw new CheckoutAdapterException(reason);
            }
        }

        /// <summary>
        /// A serializable order line. Identity leaves out the sum, so a line can be discounted and
        /// still match its quoted identity.
        /// </summary>
        [DataContract]
        public sealed class Line
        {
            [DataMember] private Guid[] groups;
            [DataMember] public Guid LineId { get; private set; }
            [DataMember] public Guid RootId { get; private set; }
            [DataMember] public string Kind { get; private set; }
            [DataMember] public Guid ProductId { get; private set; }
            [DataMember] public decimal Quantity { get; private set; }
            [DataMember] public decimal PreDiscountSum { get; private set; }
            /// <summary>
            /// Ordered from the nearest parent group up to the root, as they were collected.
            /// </summary>
            public IReadOnlyList<Guid> CategoryIds => Array.AsReadOnly(groups);
            internal Line(Guid id, Guid rootId, string kind, Guid productId, decimal quantity, decimal sum, List<Guid> groups)
            {
                LineId = id;
                RootId = rootId;
                Kind = kind;
                ProductId = productId;
                Quantity = quantity;
                PreDiscountSum = sum;
                this.groups = groups.ToArray();
            }
            internal string Identity()
            {
                return LineId.ToString("N") + ":" + RootId.ToString("N") + ":" + Kind + ":" + ProductId.ToString("N") + ":" + Number(Quantity) + ":" + string.Join(",", groups.Select(x => x.ToString("N")));
            }
        }

        /// <summary>
        /// A serializable snapshot whose Fingerprint hashes every field and each line's identity
        /// and sum.
        /// </summary>
        [DataContract]
        public sealed class Baseline
        {
            [DataMember] private Line[] lines;
            [DataMember] public int Version { get; private set; }
            [DataMember] public Guid HostDatabaseId { get; private set; }
            [DataMember] public Guid OrderId { get; private set; }
            [DataMember] public int Revision { get; private set; }
            [DataMember] public Guid DiscountTypeId { get; private set; }
            [DataMember] public decimal OrderTotal { get; private set; }
            [DataMember] public string ForeignDiscountFingerprint { get; private set; }
            [DataMember] public string Fingerprint { get; private set; }
            public IReadOnlyList<Line> Lines => Array.AsReadOnly(lines);
            internal Baseline(Guid host, Guid order, int revision, Guid type, decimal total, List<Line> lines, string foreignDiscounts)
            {
                Version = 1;
                HostDatabaseId = host;
                OrderId = order;
                Revision = revision;
                DiscountTypeId = type;
                OrderTotal = total;
                this.lines = lines.ToArray();
                ForeignDiscountFingerprint = foreignDiscounts;
                Fingerprint = ComputeFingerprint();
            }
            internal string ComputeFingerprint()
            {
                // Any change to a field or a line sum changes the hash, which CheckBaseline
                // detects.
                return Hash(Version.ToString(CultureInfo.InvariantCulture) + ":" + HostDatabaseId.ToString("N") + ":" + OrderId.ToString("N") + ":" + Revision.ToString(CultureInfo.InvariantCulture) + ":" + DiscountTypeId.ToString("N") + ":" + Number(OrderTotal) + ":" + ForeignDiscountFingerprint + "|" + string.Join("|", lines.Select(x => x.Identity() + ":" + Number(x.PreDiscountSum))));
            }
        }

        /// <summary>
        /// The proven result of an application: the snapshot, the revision after applying, the
        /// marker, the net total and the per-line discounts.
        /// </summary>
        [DataContract]
        public sealed class Applied
        {
            [DataMember] private Dictionary<Guid, decimal> discounts;
            [DataMember] public Baseline Baseline { get; private set; }
            [DataMember] public int Revision { get; private set; }
            [DataMember] public string Marker { get; private set; }
            [DataMember] public decimal NetTotal { get; private set; }
            public IReadOnlyDictionary<Guid, decimal> DiscountByLine => new ReadOnlyDictionary<Guid, decimal>(discounts);
            internal Applied(Baseline baseline, int revision, string marker, decimal total, Dictionary<Guid, decimal> discounts)
            {
                Baseline = baseline;
                Revision = revision;
                Marker = marker;
                NetTotal = total;
                // Copied so later changes to the caller's dictionary do not alter the result.
                this.discounts = new Dictionary<Guid, decimal>(discounts);
            }
        }
    }
}
