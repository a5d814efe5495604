/*
 * Keeps a durable queue of checkout calls for each order and replays them in order. Each order is
 * one JSON file in a folder keyed by host database. Add appends a step under a file lock that can
 * be safely repeated. Flush and Deliver drain pending steps: they post each step through the
 * supplied delegate and record the reply. The file lock guards every read-modify-write of a
 * record, while the flushing flag lets only one drain run per instance. Network calls happen
 * outside the file lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace ZenraLor.Loyalty.Core
{
    public sealed class RuleCheckoutOutbox
    {
        private readonly string directory;
        /// <summary>
        /// Takes a relative path and a JSON body and returns the reply text; a PosApiException it
        /// throws decides whether a step is retried or blocked.
        /// </summary>
        private readonly Func<string, string, string> post;
        /// <summary>
        /// Nonzero while Flush or Deliver is draining; it is swapped with Interlocked so two
        /// callers can't both claim it.
        /// </summary>
        private int flushing;

        public RuleCheckoutOutbox(string outboxDirectory, Guid hostDatabaseId, Func<string, string, string> post)
        {
            if (hostDatabaseId == Guid.Empty) throw new ArgumentException("host_database_required");
            this.post = post ?? throw new ArgumentNullException(nameof(post));
            // Records live under outboxDirectory/rules-delivery/<host id as 32 hex digits>, so
            // each host database gets its own folder.
            directory = Path.Combine(outboxDirectory, "rules-delivery", hostDatabaseId.ToString("N"));
            Directory.CreateDirectory(directory);
        }

        public void Add(Guid orderId, string key, string action, object request)
        {
            // Resolved first, so an unsupported action throws before the key or request is checked
            // or anything is written.
            var state = ExpectedState(action);
            if (string.IsNullOrWhiteSpace(key) || key.Length > 200 || request == null) throw new ArgumentException("invalid_checkout_delivery");
            // Serialized before taking the lock; this text is both the stored body and what a
            // repeated Add with the same key is compared against.
            var text = Json.Write(request);
            using (Lock())
            {
                var record = Read(orderId);
                var existing = record.Steps.SingleOrDefault(x => x.Key == key);
                // Re-adding an existing key does nothing only when action and serialized body
                // match exactly, so a caller can repeat Add without queuing the call twice.
                if (existing != null)
                {
                    if (existing.Action != action || existing.Body != text) throw new InvalidOperationException("checkout_delivery_key_conflict");
                    return;
                }
                // Caps a single order at 10,000 steps.
                if (record.Steps.Count >= 10000) throw new InvalidOperationException("checkout_delivery_limit");
                record.Steps.Add(new Delivery { Key = key, Action = action, Body = text, ExpectedState = state });
                Save(record);
            }
        }

        public Record[] Inspect()
        {
            // Ordinal file-name ordering keeps the record order stable; each file name must be an
            // order id in 32-hex-digit form, or ParseExact throws FormatException.
            using (Lock()) return Directory.EnumerateFiles(directory, "*.delivery").OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => Read(Guid.ParseExact(Path.GetFileNameWithoutExtension(x), "N"))).ToArray();
        }

        public void Flush()
        {
            // If a drain is already running, Flush returns at once instead of waiting; pending
            // steps stay on disk for the next call.
            if (Interlocked.Exchange(ref flushing, 1) != 0) return;
            try
            {
                // Inspect takes and releases the lock, so this walks a snapshot of orders; each
                // order is drained until DrainOne reports no progress, then the next order is
                // tried.
                foreach (var record in Inspect()) while (DrainOne(record.OrderId)) { }
            }
            finally { Interlocked.Exchange(ref flushing, 0); }
        }

        public Delivery Deliver(Guid orderId, string key)
        {
            // Unlike Flush, a busy drain is reported as an exception here, since the caller is
            // asking for one step's outcome now.
            if (Interlocked.Exchange(ref flushing, 1) != 0) throw new InvalidOperationException("checkout_delivery_busy");
            try
            {
                while (DrainOne(orderId)) { }
                // Returns the step as stored after draining: Reply set on success, Blocked or
                // Rejected on refusal, or neither if still pending; Single throws if the key was
                // never added.
                using (Lock()) return Read(orderId).Steps.Single(x => x.Key == key);
            }
            finally { Interlocked.Exchange(ref flushing, 0); }
        }

        /// <summary>
        /// Tries the earliest step of the order with no reply and no rejection, returning true only
        /// when it was acknowledged and saved. A blocked step that isn't rejected stays the
        /// earliest unfinished one, so it halts all later steps of that order; a rejected redeem is
        /// skipped so later steps can proceed.
        /// </summary>
        private bool DrainOne(Guid orderId)
        {
            Delivery step;
            string reply;
            using (Lock())
            {
                step = Read(orderId).Steps.FirstOrDefault(x => x.Reply == null && !x.Rejected);
                if (step == null || step.Blocked != null) return false;
            }
            try
            {
                // The lock is released before posting so a slow call doesn't hold the record file;
                // the path ends with the action, e.g. rules/orders/<id>/settle.
                reply = post("rules/orders/" + PosApi.OrderId(orderId) + "/" + step.Action, step.Body);
                // A missing reply, one over 8,388,608 characters, or an acknowledged state other
                // than the expected one (settle expects settled) leaves the step pending for a
                // later attempt.
                if (reply == null || reply.Length > 8_388_608 || Json.Read<Acknowledgement>(reply).State != step.ExpectedState) return false;
            }
            catch (PosApiException e)
            {
                // Unknown outcomes, 401 and operation_pending are treated as transient: nothing is
                // recorded and the step is retried later.
                if (e.IsUnknownOutcome || e.Status == 401 || e.Code == "operation_pending") return false;
                using (Lock())
                {
                    var record = Read(orderId);
                    var row = record.Steps.Single(x => x.Key == step.Key);
                    // Any other API error is stored as status:code, e.g. status 400 with code bad
                    // gives 400:bad.
                    row.Blocked = e.Status + ":" + e.Code;
                    // Only a refused redeem is marked rejected and so skipped; any other refused
                    // action stays blocked and stops this order's queue.
                    row.Rejected = step.Action == "redeem";
                    Save(record);
                }
                return false;
            }
            catch (System.Runtime.Serialization.SerializationException) { return false; }
            catch (FormatException) { return false; }
            using (Lock())
            {
                // The record is read again under the lock and the step found by key, so changes
                // saved while the post was in flight are kept.
                var record = Read(orderId);
                record.Steps.Single(x => x.Key == step.Key).Reply = reply;
                Save(record);
            }
            return true;
        }

        private Record Read(Guid id)
        {
            var path = PathFor(id);
            // A missing file means an order with no steps yet, so Add creates records lazily.
            if (!File.Exists(path)) return new Record { OrderId = id, Steps = new List<Delivery>() };
            // Files over 32 MiB (33,554,432 bytes) are refused before being read into memory.
            if (new FileInfo(path).Length > 32L * 1024 * 1024) throw new InvalidOperationException("checkout_delivery_size");
            var record = Json.Read<Record>(File.ReadAllText(path));
            // A record whose stored id differs from its file name, or that has no step list, is
            // treated as corrupt.
            if (record == null || record.OrderId != id || record.Steps == null) throw new InvalidOperationException("checkout_delivery_corrupt");
            return record;
        }

        private void Save(Record record)
        {
            // Writes a uniquely named temp file and flushes it to disk, then swaps it in with
            // Replace or Move, so the record file is only replaced by a fully written one.
            var path = PathFor(record.OrderId); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var bytes = Encoding.UTF8.GetBytes(Json.Write(record));
                // Same 32 MiB cap as Read, so any record saved here can be read back.
                if (bytes.Length > 32 * 1024 * 1024) throw new InvalidOperationException("checkout_delivery_size");
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // If Replace or Move throws, the finally block removes the leftover temp file.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// The returned stream is the lock: opened with FileShare.None on one shared .lock file, it
        /// excludes other opens of that file until disposed, which is why every caller wraps it in
        /// using.
        /// </summary>
        private FileStream Lock() => new FileStream(Path.Combine(directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        private string PathFor(Guid id) => Path.Combine(directory, id.ToString("N") + ".delivery");
        /// <summary>
        /// Maps each supported action to the state its acknowledgement must report; any other
        /// action is rejected.
        /// </summary>
        private static string ExpectedState(string action)
        {
            switch (action)
            {
                case "redeem": return "redeemed";
                case "cancel": return "cancelled";
                case "settle": return "settled";
                case "refund": return "refunded";
                default: throw new ArgumentException("unsupported_checkout_delivery_action");
            }
        }

        /// <summary>
        /// One persisted file: an order id and its steps in the order they were added, which is
        /// also the delivery order.
        /// </summary>
        [DataContract] public sealed class Record
        {
            [DataMember(IsRequired = true)] public Guid OrderId;
            [DataMember(IsRequired = true)] public List<Delivery> Steps;
        }
        /// <summary>
        /// Key identifies the step within its order. A non-null Reply means delivered, Blocked
        /// holds the status:code of a refusal, and Rejected is set only for a refused redeem.
        /// </summary>
        [DataContract] public sealed class Delivery
        {
            [DataMember(IsRequired = true)] public string Key;
            [DataMember(IsRequired = true)] public string Action;
            [DataMember(IsRequired = true)] public string Body;
            [DataMember(IsRequired = true)] public string ExpectedState;
            [DataMember] public string Reply;
            [DataMember] public string Blocked;
            [DataMember] public bool Rejected;
        }
        /// <summary>
        /// Only the state member of a reply is read to confirm a step.
        /// </summary>
        [DataContract] private sealed class Acknowledgement
        {
            [DataMember(Name = "state", IsRequired = true)] public string State;
        }
    }

    /// <summary>
    /// These contracts map fields to the snake_case member names used in the JSON; those with
    /// IsRequired are marked as mandatory members.
    /// </summary>
    [DataContract] public sealed class PosProtocol
    {
        [DataMember(Name = "rules_engine", IsRequired = true)] public string RulesEngine;
        /// <summary>
        /// Nullable yet marked required, so the member has to be present but may hold null.
        /// </summary>
        [DataMember(Name = "current_revision", IsRequired = true)] public long? CurrentRevision;
    }
    [DataContract] public sealed class RuleQuoteRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "card")] public string Card;
        [DataMember(Name = "basket")] public RuleBasket Basket;
        [DataMember(Name = "expected_previous_quote_id")] public string PreviousQuoteId;
    }
    [DataContract] public sealed class RuleRedeemRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "card")] public string Card;
        [DataMember(Name = "quote_id")] public string QuoteId;
        [DataMember(Name = "payment_transaction_id")] public string TransactionId;
    }
    [DataContract] public sealed class RuleCancelRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "quote_id")] public string QuoteId;
    }
    [DataContract] public sealed class RuleSettleRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "quote_id")] public string QuoteId;
        [DataMember(Name = "payment_transaction_id")] public string TransactionId;
        [DataMember(Name = "payment")] public RuleSettlementInput Payment;
    }
    [DataContract] public sealed class RuleRefundRequest
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "source_refund_id")] public string SourceRefundId;
        [DataMember(Name = "cumulative")] public RuleRefundInput Cumulative;
    }
    [DataContract] public sealed class RuleStatusRequest
    {
        [DataMember(Name = "capability_version")] public string CapabilityVersion;
        [DataMember(Name = "plugin_version")] public string PluginVersion;
        [DataMember(Name = "setup_problem")] public string SetupProblem;
    }
    /// <summary>
    /// latest_quote is required here, while redemption, settlement and refunds are optional.
    /// </summary>
    [DataContract] public sealed class RuleOrderState
    {
        [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
        [DataMember(Name = "state", IsRequired = true)] public string State;
        [DataMember(Name = "latest_quote", IsRequired = true)] public RuleQuoteRecord Quote;
        [DataMember(Name = "redemption")] public RuleTransactionRecord Redemption;
        [DataMember(Name = "settlement")] public RuleTransactionRecord Settlement;
        [DataMember(Name = "refunds")] public RuleRefundRecord[] Refunds;
    }
    [DataContract] public sealed class RuleRefundRecord
    {
        [DataMember(Name = "id", IsRequired = true)] public string Id;
        [DataMember(Name = "body", IsRequired = true)] public RuleRefundBody Body;
    }
    [DataContract] public sealed class RuleRefundBody
    {
        [DataMember(Name = "cumulative", IsRequired = true)] public RuleRefundInput Cumulative;
    }
    [DataContract] public sealed class RuleTransactionRecord
    {
        [DataMember(Name = "id", IsRequired = true)] public string Id;
        [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
        [DataMember(Name = "quote_id", IsRequired = true)] public string QuoteId;
        [DataMember(Name = "payment_transaction_id")] public string TransactionId;
    }
    /// <summary>
    /// Only state and balance are required; the other members are optional.
    /// </summary>
    [DataContract] public sealed class RuleMutationReply
    {
        [DataMember(Name = "state", IsRequired = true)] public string State;
        [DataMember(Name = "balance", IsRequired = true)] public string Balance;
        [DataMember(Name = "redeemed")] public string Redeemed;
        [DataMember(Name = "redemption")] public RuleTransactionRecord Redemption;
        [DataMember(Name = "cancellation")] public RuleTransactionRecord Cancellation;
        [DataMember(Name = "settlement")] public RuleTransactionRecord Settlement;
        [DataMember(Name = "order_id")] public string OrderId;
        [DataMember(Name = "source_refund_id")] public string SourceRefundId;
    }
    [DataContract] public sealed class RuleSetupObservation
    {
        [DataMember(Name = "plugin_version")] public string PluginVersion;
        [DataMember(Name = "rules_enabled")] public bool RulesEnabled;
        [DataMember(Name = "requires_reload")] public bool RequiresReload;
        [DataMember(Name = "discount_id")] public string DiscountId;
        [DataMember(Name = "discount_name")] public string DiscountName;
        [DataMember(Name = "payment_setup_ok")] public bool PaymentSetupOk;
        [DataMember(Name = "setup_problem")] public string SetupProblem;
    }
}
