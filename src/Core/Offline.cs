/*
 * Defines the persisted shapes of offline events, sales and refund deltas, and a file-backed
 * outbox that posts queued steps to the server. Add writes one file per key, and Flush drives
 * repeated passes that post each chain's steps front to back. Flush coordinates concurrent callers
 * with two interlocked flags, so only one thread drains at a time and requests made during a pass
 * cause another pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenraLor.Loyalty.Core {
/// <summary>
/// IsRequired members make a read fail when they are absent, while basket, payment and cumulative
/// are left out of the output when null.
/// </summary>
[DataContract] public sealed class OfflineEvent {
    [DataMember(Name = "key", IsRequired = true)] public string Key;
    [DataMember(Name = "lease_id", IsRequired = true)] public string Lease;
    [DataMember(Name = "event_id", IsRequired = true)] public string Id;
    [DataMember(Name = "sequence", IsRequired = true)] public int Sequence;
    [DataMember(Name = "kind", IsRequired = true)] public string Kind;
    [DataMember(Name = "order_id", IsRequired = true)] public string Order;
    [DataMember(Name = "occurred_at", IsRequired = true)] public string OccurredAt;
    [DataMember(Name = "basket", EmitDefaultValue = false)] public RuleBasket Basket;
    [DataMember(Name = "payment", EmitDefaultValue = false)] public RuleSettlementInput Payment;
    [DataMember(Name = "cumulative", EmitDefaultValue = false)] public RuleRefundInput Cumulative;
}

[DataContract] public sealed class OfflineSale {
    [DataMember(IsRequired = true)] public string Card;
    [DataMember(IsRequired = true)] public string Lease;
    [DataMember(IsRequired = true)] public RuleBasket Basket;
    [DataMember(IsRequired = true)] public OfflineCalculation Calculation;
    [DataMember] public bool Admitted;
    [DataMember] public bool Closed;
    [DataMember] public bool Cancelled;
    [DataMember] public OfflinePending SaleEvent;
    /// <summary>
    /// The initialiser applies only to objects built in code; on a read, IsRequired turns an absent
    /// list into an error rather than a silent null.
    /// </summary>
    [DataMember(IsRequired = true)] public List<OfflinePending> Refunds = new List<OfflinePending>();
}
[DataContract] public sealed class OfflinePending {
    [DataMember(IsRequired = true)] public OfflineEvent Event;
    [DataMember] public bool Completed;
    [DataMember] public bool Acknowledged;
    [DataMember] public string Reply;
}
[DataContract] public sealed class OfflineRefundDelta {
    [DataMember] public string Money;
    [DataMember] public string Bonus;
    [DataMember] public string Earned;
}

// Durable outbox of loyalty-server writes: each key holds a chain of steps,
// saved through a temp file and rename; a rejected step closes the chain,
// an unknown outcome stops the pass so the queue never replays out of order.
public sealed class Outbox {
    readonly string dir;
    readonly Func<string, string, string> post;  // (path, json) -> reply, or throws PosApiException
    readonly Action<string> log;
    readonly object gate = new object();
    /// <summary>
    /// flushing is 1 while a thread owns the drain loop; every Flush sets requested, and each loop
    /// iteration clears it before its pass.
    /// </summary>
    int flushing, requested;

    public Outbox(string dir, Func<string, string, string> post, Action<string> log) {
        this.dir = dir; this.post = post; this.log = log;
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// A second Add for a key that is already queued is dropped without merging, even if its steps
    /// differ.
    /// </summary>
    public void Add(string key, params Step[] steps) {
        var path = PathFor(key);
        lock (gate) {
            if (File.Exists(path)) return;  // the key is already queued
            Save(path, new Chain { Key = key, Steps = steps.ToList() });
        }
    }

    /// <summary>
    /// Counts queued chain files, not the steps left inside them.
    /// </summary>
    public int Pending { get { return Directory.GetFiles(dir, "*.json").Length; } }

    public int Flush() {
        Interlocked.Exchange(ref requested, 1);
        // When another thread already holds the loop, this call leaves its request flag for that
        // thread and returns at once without waiting.
        if (Interlocked.Exchange(ref flushing, 1) == 1) return Pending;
        try {
            // The loop repeats only while some call set requested during the last pass and that
            // pass was not stopped by an unresolved step.
            while (Interlocked.Exchange(ref requested, 0) == 1 && Pass()) { }
        } finally {
            Interlocked.Exchange(ref flushing, 0);
        }
        // A call that came after the loop's last check found flushing still set and returned; its
        // request is drained here.
        return Volatile.Read(ref requested) == 1 ? Flush() : Pending;
    }

    bool Pass() {
        // ToList snapshots the listing, so files deleted during the pass do not disturb
        // enumeration.
        foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(File.GetCreationTimeUtc).ToList())
            if (!Drain(path)) return false;  // the head of the queue stays in place
        return true;
    }

    bool Drain(string path) {
        // Reading the file fresh on each pass makes a restarted process resume at the first step
        // not yet removed.
        var chain = Json.Read<Chain>(File.ReadAllText(path));
        while (chain.Steps.Count > 0) {
            var step = chain.Steps[0];
            try {
                post(step.Path, step.Body);
            } catch (PosApiException e) when (e.IsUnknownOutcome || e.Status == 401) {
                return false;  // retry later
            } catch (PosApiException e) {
                log(string.Format("outbox {0}: {1} отклонён ({2} {3}), цепочка закрыта",
                    chain.Key, step.Path, e.Status, e.Code));
                File.Delete(path);
                return true;   // accounted: never replays
            }
            // The step is removed and the file rewritten only after the post returns, so a crash
            // in between resends that step on the next pass.
            chain.Steps.RemoveAt(0);
            Save(path, chain);
        }
        File.Delete(path);
        return true;
    }

    string PathFor(string key) {
        // Every character outside the allowed set becomes an underscore, so "a/b" and "a:b" both
        // map to a_b.json, and the second Add finds the file and is dropped.
        return Path.Combine(dir, Regex.Replace(key, "[^A-Za-z0-9_.-]", "_") + ".json");
    }

    static void Save(string path, Chain chain) {
        // Writing to a temp file first means the chain file is replaced whole. File.Replace needs
        // an existing target, so the first save uses Move instead.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Json.Write(chain));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// The body is serialised here, so later changes to the object do not alter the queued step.
    /// </summary>
    public static Step Post(string path, object body) {
        return new Step { Path = path, Body = Json.Write(body) };
    }
}

[DataContract] public sealed class Step {
    [DataMember(Name = "path")] public string Path;
    [DataMember(Name = "body")] public string Body;
}
[DataContract] internal sealed class Chain {
    [DataMember(Name = "key")] public string Key;
    [DataMember(Name = "steps")] public List<Step> Steps;
}
}
