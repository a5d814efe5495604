/*
 * Stores one checkout quote plan per order as a JSON file under a per-host directory, and checks
 * that each plan agrees with its host snapshot and the server reply. RuleCheckoutLocalStore guards
 * every read and write with an exclusive lock file. SavePrepared writes or replaces a plan, and
 * SaveApplied later attaches a receipt to that same stored plan, so SaveApplied works only after a
 * matching SavePrepared. Each read re-runs RuleCheckoutPlan.Validate and re-checks host and order
 * identity. RuleCheckoutPlan keeps the basket and reply as JSON text and parses them again on
 * every property access; every failure throws CheckoutAdapterException with a short reason code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Json = ZenraLor.Loyalty.Core.Json;
using PosApi = ZenraLor.Loyalty.Core.PosApi;
using Rule = ZenraLor.Loyalty.Core;
using RuleDecimal = ZenraLor.Loyalty.Core.RuleDecimal;

namespace ZenraLor.Loyalty
{
    [Serializable]
    internal sealed class CheckoutAdapterException : InvalidOperationException
    {
        /// <summary>
        /// Reason is the exception Message, so the reason code passed to the constructor is all the
        /// exception carries.
        /// </summary>
        public string Reason { get { return Message; } }
        public CheckoutAdapterException(string reason) : base(reason) { }
        private CheckoutAdapterException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    internal sealed class RuleCheckoutLocalStore
    {
        private readonly string directory;
        private readonly Guid host;
        /// <summary>
        /// Files go under outboxDirectory/rules-checkout/&lt;host id as 32 hex digits&gt;, so each
        /// host database gets its own folder and lock file.
        /// </summary>
        public RuleCheckoutLocalStore(string outboxDirectory, Guid hostDatabaseId)
        {
            if (hostDatabaseId == Guid.Empty) throw new ArgumentException("host_database_required");
            host = hostDatabaseId; directory = Path.Combine(outboxDirectory, "rules-checkout", host.ToString("N"));
            Directory.CreateDirectory(directory);
        }
        /// <summary>
        /// Returns null when the order has no file, because Read returns null in that case.
        /// </summary>
        public Record Load(Guid orderId) { using (Lock()) return Read(orderId); }
        public Record[] Recover()
        {
            // Files are read in ordinal name order and each name is parsed back as an N-format
            // GUID. A misnamed file or a single invalid snapshot throws and stops the whole
            // recovery.
            using (Lock()) return Directory.EnumerateFiles(directory, "*.checkout").OrderBy(x => x, StringComparer.Ordinal)
                .Select(path => Read(Guid.ParseExact(Path.GetFileNameWithoutExtension(path), "N"))).ToArray();
        }
        /// <summary>
        /// Compare-and-swap on the quote id: the stored quote must equal expectedPreviousQuoteId,
        /// which is null when no record exists. For example, stored quote A with a new plan B and
        /// expected A saves, while expected null throws local_quote_changed.
        /// </summary>
        public void SavePrepared(RuleCheckoutPlan plan, string expectedPreviousQuoteId)
        {
            plan.Validate(); Require(plan.Baseline.HostDatabaseId == host, "host_database_changed");
            using (Lock())
            {
                var current = Read(plan.Baseline.OrderId);
                // Validate ensures plan.QuoteId parses as a non-empty GUID, so a missing record
                // never matches here and falls through to the expected-id check.
                if ((current == null ? null : current.Plan.QuoteId) == plan.QuoteId)
                {
                    // Saving the same quote id again is accepted as a no-op only if both plans
                    // serialize to identical JSON text.
                    Require(Json.Write(current.Plan) == Json.Write(plan), "local_quote_conflict");
                    return;
                }
                Require((current == null ? null : current.Plan.QuoteId) == expectedPreviousQuoteId, "local_quote_changed");
                // A new Record drops any Applied receipt kept for the earlier quote.
                Save(new Record { Version = 1, Plan = plan });
            }
        }
        /// <summary>
        /// The receipt is checked against the plan before the lock is taken. Its baseline
        /// fingerprint, its marker rebuilt from baseline, quote id and discounts, its net total at
        /// two places, and a per-line discount map with exactly the same keys and values must all
        /// match.
        /// </summary>
        public void SaveApplied(RuleCheckoutPlan plan, RuleCheckoutAdapter.Applied receipt)
        {
            plan.Validate();
            Require(receipt != null && receipt.Baseline.Fingerprint == plan.Baseline.Fingerprint, "local_receipt_baseline_mismatch");
            Require(receipt.Marker == RuleCheckoutAdapter.QuoteMarker(plan.Baseline, plan.QuoteId, plan.Discounts), "local_receipt_quote_mismatch");
            Require(receipt.NetTotal == RuleDecimal.Read(plan.Response.Quote.Body.NetTotal, 2)
                && receipt.DiscountByLine.Count == plan.Discounts.Count && plan.Discounts.All(x => { decimal d; return receipt.DiscountByLine.TryGetValue(x.Key, out d) && d == x.Value; }), "local_receipt_discount_mismatch");
            using (Lock())
            {
                var current = Read(plan.Baseline.OrderId);
                // The stored plan must be identical to the one passed in, which ties the receipt
                // to the plan written by SavePrepared.
                Require(current != null && Json.Write(current.Plan) == Json.Write(plan), "local_quote_changed");
                // A second call replaces the earlier receipt.
                current.Applied = receipt; Save(current);
            }
        }
        private Record Read(Guid orderId)
        {
            var path = PathFor(orderId); if (!File.Exists(path)) return null;
            // The 16 MiB cap matches the one in Save, so anything Save writes can be read back.
            Require(new FileInfo(path).Length <= 16 * 1024 * 1024, "local_snapshot_too_large");
            var @record = Json.Read<Record>(File.ReadAllText(path));
            Require(@record != null && @record.Version == 1 && @record.Plan != null, "local_snapshot_invalid");
            // The identity check rejects a file whose content belongs to another host or whose
            // order id differs from its file name.
            @record.Plan.Validate(); Require(@record.Plan.Baseline.HostDatabaseId == host && @record.Plan.Baseline.OrderId == orderId, "local_snapshot_identity_mismatch");
            return @record;
        }
        private void Save(Record @record)
        {
            // The temp name is unique per call and sits in the same directory as the target.
            // FileMode.CreateNew below fails rather than reusing an existing file.
            var path = PathFor(@record.Plan.Baseline.OrderId); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var bytes = Encoding.UTF8.GetBytes(Json.Write(@record));
                Require(bytes.Length <= 16 * 1024 * 1024, "local_snapshot_too_large");
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Replace swaps in an existing target without a backup, and File.Move covers
                // the first save. The finally block removes the temp file if either step failed.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private FileStream Lock()
        {
            // FileShare.None makes the lock exclusive. A second opener gets an IOException at
            // once, with no waiting or retry, and callers release the lock by disposing the
            // stream.
            return new FileStream(Path.Combine(directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        private string PathFor(Guid orderId) { return Path.Combine(directory, orderId.ToString("N") + ".checkout"); }
        private static void Require(bool ok, string reason) { if (!ok) throw new CheckoutAdapterException(reason); }
        /// <summary>
        /// Version and Plan must be present when deserializing; Applied stays null until
        /// SaveApplied runs.
        /// </summary>
        [DataContract] internal sealed class Record { [DataMember(IsRequired = true)] public int Version; [DataMember(IsRequired = true)] public RuleCheckoutPlan Plan; [DataMember] public RuleCheckoutAdapter.Applied Applied; }
    }

    /// <summary>Host snapshot, original basket JSON and byte-exact server reply.</summary>
    [DataContract]
    internal sealed class RuleCheckoutPlan
    {
        /// <summary>
        /// The reply is stored as the exact string received, and Response and Basket parse a fresh
        /// object on each access, so repeated use pays the parse cost each time.
        /// </summary>
        [DataMember(IsRequired = true)] public RuleCheckoutAdapter.Baseline Baseline { get; private set; }
        [DataMember(IsRequired = true)] private string basketJson;
        [DataMember(IsRequired = true)] private string replyJson;
        public Rule.RuleQuoteResponse Response { get { return Json.Read<Rule.RuleQuoteResponse>(replyJson); } }
        public string QuoteId { get { return Response.Quote.Id; } }
        public Rule.RuleBasket Basket { get { return Json.Read<Rule.RuleBasket>(basketJson); } }
        /// <summary>
        /// The constructor validates at once, so an inconsistent plan cannot be built.
        /// </summary>
        public RuleCheckoutPlan(RuleCheckoutAdapter.Baseline baseline, Rule.RuleBasket basket, string reply)
        { Baseline = baseline; basketJson = Json.Write(basket); replyJson = reply; Validate(); }

        /// <summary>
        /// Quantities use up to three decimals in invariant culture, for example 2.5000 gives "2.5"
        /// and 3 gives "3". The bonus goes through ExactMoney.
        /// </summary>
        public static Rule.RuleBasket MakeBasket(RuleCheckoutAdapter.Baseline baseline, decimal bonus, string mode)
        {
            return new Rule.RuleBasket { OrderId = PosApi.OrderId(baseline.OrderId), OrderTotal = PosApi.Money(baseline.OrderTotal), PlannedBonus = ExactMoney(bonus), PaymentMode = mode,
                Lines = baseline.Lines.Select(x => new Rule.RuleBasketLine { LineId = x.LineId.ToString(), ProductId = x.ProductId.ToString(),
                Quantity = x.Quantity.ToString("0.###", CultureInfo.InvariantCulture), PreDiscountSum = PosApi.Money(x.PreDiscountSum) }).ToArray() };
        }
        public void Validate()
        {
            // The fingerprint is recomputed, so a baseline whose fields no longer match its stored
            // fingerprint is rejected.
            Need(Baseline != null && Baseline.Version == 1 && Baseline.Fingerprint == Baseline.ComputeFingerprint(), "invalid_baseline");
            Need(basketJson != null && basketJson.Length <= 1024 * 1024 && replyJson != null && replyJson.Length <= 8 * 1024 * 1024, "quote_payload_size_invalid");
            var basket = Basket; var reply = Response;
            Need(reply.State == "quoted" && reply.Quote != null && Guid.TryParse(reply.Quote.Id, out var quoteId) && quoteId != Guid.Empty, "invalid_quote_response");
            // Generation 1 must have no previous quote id, and any later generation needs a
            // previous id that parses as a GUID.
            Need(reply.Quote.OrderId == basket.OrderId && reply.Quote.Generation > 0
                && (reply.Quote.Generation == 1 ? reply.Quote.PreviousQuoteId == null : Guid.TryParse(reply.Quote.PreviousQuoteId, out _)), "invalid_quote_generation");
            RuleDecimal.Read(reply.Balance, 2);
            var body = reply.Quote.Body;
            Need(body != null && body.SnapshotVersion == 1 && body.EngineVersion == "wallet-rules-1" && (body.RuleRevision ?? 0) > 0, "unsupported_quote_version");
            Need(body.Context != null && body.Context.OrderId == basket.OrderId && body.Context.PaymentMode == basket.PaymentMode
                && RuleDecimal.Read(body.Context.OrderTotal, 2) == RuleDecimal.Read(basket.OrderTotal, 2)
                && RuleDecimal.Read(body.Context.PlannedBonus, 2) == RuleDecimal.Read(basket.PlannedBonus, 2) && body.Context.Lines != null
                && body.Context.Lines.Length == Baseline.Lines.Count, "quote_context_mismatch");
            Need(basket.Lines != null && basket.Lines.Length == Baseline.Lines.Count && basket.OrderId == PosApi.OrderId(Baseline.OrderId)
                && RuleDecimal.Read(basket.OrderTotal, 2) == Baseline.OrderTotal, "quote_basket_mismatch");
            // ToDictionary throws ArgumentException on duplicate line ids, which is not a
            // CheckoutAdapterException.
            var lines = basket.Lines.ToDictionary(x => x.LineId);
            var contexts = body.Context.Lines.ToDictionary(x => x.LineId);
            foreach (var expected in Baseline.Lines)
            {
                Rule.RuleBasketLine actual;
                Need(lines.TryGetValue(expected.LineId.ToString(), out actual), "quote_line_missing");
                Need(actual.ProductId == expected.ProductId.ToString() && RuleDecimal.Read(actual.Quantity, 3) == expected.Quantity
                    && RuleDecimal.Read(actual.PreDiscountSum, 2) == expected.PreDiscountSum, "quote_line_mismatch");
                Need(contexts.TryGetValue(actual.LineId, out var context) && context.ProductId == actual.ProductId && RuleDecimal.Read(context.Quantity, 3) == expected.Quantity
                    && RuleDecimal.Read(context.PreDiscountSum, 2) == expected.PreDiscountSum, "quote_context_line_mismatch");
            }
            Need(body.Lines != null && body.Lines.Length == Baseline.Lines.Count, "quote_line_count_mismatch");
            var quotedLines = body.Lines.ToDictionary(x => x.LineId);
            foreach (var expected in Baseline.Lines)
            {
                Rule.RuleQuotedLine line;
                Need(quotedLines.TryGetValue(expected.LineId.ToString(), out line), "quote_line_missing");
                var pre = RuleDecimal.Read(line.PreDiscountSum, 2); var discount = RuleDecimal.Read(line.Discount, 2);
                var net = RuleDecimal.Read(line.NetSum, 2); var lineBonus = RuleDecimal.Read(line.BonusPlanned, 2); var lineMoney = RuleDecimal.Read(line.MoneyPlanned, 2);
                // Worked example: pre 100.00 with discount 15.00 gives net 85.00. Money 60.00 plus
                // bonus 25.00 must equal 85.00, and the bonus must not exceed the redeem limit,
                // say 30.00, which must not exceed 85.00.
                Need(pre == expected.PreDiscountSum && pre - discount == net && lineMoney + lineBonus == net && lineBonus <= RuleDecimal.Read(line.RedeemLimit, 2)
                    && RuleDecimal.Read(line.RedeemLimit, 2) <= net, "quote_line_amount_mismatch");
            }
            var total = RuleDecimal.Read(body.NetTotal, 2); var totalDiscount = RuleDecimal.Read(body.Discount, 2);
            var money = RuleDecimal.Read(body.MoneyPlanned, 2); var bonus = RuleDecimal.Read(body.BonusPlanned, 2);
            // Example: order total 200.00 with discount 15.00 requires a net total of 185.00. The
            // line sums of net, discount, money and bonus must each equal the body totals, and the
            // bonus must equal the basket's planned bonus.
            Need(total == Baseline.OrderTotal - totalDiscount && money + bonus == total && bonus == RuleDecimal.Read(basket.PlannedBonus, 2)
                && body.Lines.Sum(x => RuleDecimal.Read(x.NetSum, 2)) == total && body.Lines.Sum(x => RuleDecimal.Read(x.Discount, 2)) == totalDiscount
                && body.Lines.Sum(x => RuleDecimal.Read(x.MoneyPlanned, 2)) == money && body.Lines.Sum(x => RuleDecimal.Read(x.BonusPlanned, 2)) == bonus, "quote_totals_mismatch");
            // When both bonus and money are zero, the bonus check comes first, so the expected
            // mode is money_only.
            Need(basket.PaymentMode == (bonus == 0 ? "money_only" : money == 0 ? "bonuses_only" : "with_bonuses"), "quote_payment_mode_mismatch");
        }
        /// <summary>
        /// Keys are the quoted line ids parsed as GUIDs, and values are the discounts at two
        /// places.
        /// </summary>
        public IReadOnlyDictionary<Guid, decimal> Discounts
        { get { return Response.Quote.Body.Lines.ToDictionary(x => Guid.Parse(x.LineId), x => RuleDecimal.Read(x.Discount, 2)); } }
        internal Rule.RuleSettlementInput Settlement()
        {
            // Planned money and bonus become the paid amounts. Product and quantity come from the
            // original basket line with the same id.
            var body = Response.Quote.Body; var originals = Basket.Lines.ToDictionary(x => x.LineId);
            return new Rule.RuleSettlementInput { OrderId = Basket.OrderId, OrderTotal = body.NetTotal, MoneyPaid = body.MoneyPlanned, BonusPaid = body.BonusPlanned,
                Lines = body.Lines.Select(x => new Rule.RulePaymentLine { LineId = x.LineId, ProductId = originals[x.LineId].ProductId, Quantity = originals[x.LineId].Quantity,
                    PreDiscountSum = x.PreDiscountSum, Discount = x.Discount, NetSum = x.NetSum, MoneyPaid = x.MoneyPlanned, BonusPaid = x.BonusPlanned }).ToArray() };
        }
        private static string ExactMoney(decimal value)
        { Need(value >= 0 && decimal.Round(value, 2) == value, "invalid_planned_bonus"); return PosApi.Money(value); }
        private static void Need(bool ok, string reason) { if (!ok) throw new CheckoutAdapterException(reason); }
    }
}
