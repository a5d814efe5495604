/*
 * Records a checkout's stages as files in one directory, keyed by order id. A preparation file is
 * written first, then a CLAIM_PENDING intent before payment is authorised, and a NATIVE_RETURNED
 * record after the native payment returns. Every file is created with CreateNew and flushed to
 * disk, so each stage is written at most once per order. IsAdmitted treats an order as taken once
 * its intent or preparation file exists. Online runs authorise through ExecutionDispatch. Offline
 * runs first check the stored sale against the binding and then go through the offline wallet.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace ZenraLor.Loyalty.Core {

public sealed class OwnedCheckoutRuntime {
    private readonly PosApi api;
    private readonly string directory;

    public OwnedCheckoutRuntime(PosApi api, string directory) {
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
    }

    public bool IsAdmitted(Guid order) {
        return ExistsStrict(Path.Combine(directory, PosApi.OrderId(order) + ".intent.json")) ||
            ExistsStrict(Path.Combine(directory, PosApi.OrderId(order) + ".preparation.json"));
    }

    /// <summary>
    /// Opening the file rather than calling File.Exists lets errors other than not-found, such as
    /// access denied, propagate instead of reading as absent. FileShare.ReadWrite lets a file that
    /// is still being written count as present.
    /// </summary>
    private static bool ExistsStrict(string path) {
        try {
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return true;
        } catch (FileNotFoundException) {
            return false;
        } catch (DirectoryNotFoundException) {
            return false;
        }
    }

    public void BeginPreparation(Guid order, string quote, Guid[] paymentIds) {
        if (order == Guid.Empty || string.IsNullOrEmpty(quote) || paymentIds == null || paymentIds.Length == 0)
            throw new ArgumentException("owned_preparation_identity_missing");
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, PosApi.OrderId(order) + ".preparation.json");
        byte[] facts = Encoding.UTF8.GetBytes(Json.Write(new Preparation {
            Order = PosApi.OrderId(order), Quote = quote, Payments = paymentIds,
        }));
        // CreateNew throws if a preparation already exists for the order, and Flush(true) forces
        // the bytes to disk before the method returns.
        using (FileStream stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            stream.Write(facts, 0, facts.Length);
            stream.Flush(true);
        }
    }

    public void PreparationCleaned(Guid order) {
        File.Delete(Path.Combine(directory, PosApi.OrderId(order) + ".preparation.json"));
    }

    public Guid Run(ExecutionDispatch.Binding binding, IOwnedCheckoutNative native) {
        return RunCore(binding, native, pay => ExecutionDispatch.Run(api, binding, pay));
    }

    public Guid RunOffline(ExecutionDispatch.Binding binding, IOwnedCheckoutNative native, OfflineWallet offline,
        Func<bool> confirmedClosed) {
        OfflineSale sale = offline.Sale(PosApi.OrderId(binding.OrderId));
        OfflineLease lease = offline.LeaseFor(PosApi.OrderId(binding.OrderId));
        // The sale must exist and match the binding's quote id, lease terminal, generation and
        // fingerprint. The fingerprint is recomputed as CardKey over the serialised stored quote.
        if (sale == null || sale.Calculation.Quote.Quote.Id != binding.QuoteId ||
            Guid.Parse(lease.Terminal) != binding.TerminalId || sale.Calculation.Quote.Quote.Generation != binding.Generation ||
            OfflineWallet.CardKey(Json.Write(sale.Calculation.Quote)) != binding.Fingerprint)
            throw new InvalidOperationException("offline_execution_binding_invalid");
        return RunCore(binding, native, pay => offline.Dispatch(PosApi.OrderId(binding.OrderId), pay, confirmedClosed, null));
    }

    private Guid RunCore(ExecutionDispatch.Binding binding, IOwnedCheckoutNative native, Action<Action> authorize) {
        if (binding == null || native == null) throw new ArgumentNullException();
        // A fresh attempt id per run is stored in both stage files and returned to the caller.
        Guid attempt = Guid.NewGuid();
        native.WithLockedOrder(binding, attempt, locked => {
            locked.Verify(binding);
            Directory.CreateDirectory(directory);
            // The intent is persisted before payment is authorised, so a crash during payment
            // still leaves CLAIM_PENDING on disk. An existing intent makes Persist throw before
            // any payment starts.
            Persist(PosApi.OrderId(binding.OrderId) + ".intent.json", binding, attempt, "CLAIM_PENDING");
            authorize(() => locked.Pay(attempt));
            // This file is written only if authorisation returns without throwing.
            Persist(PosApi.OrderId(binding.OrderId) + ".returned.json", binding, attempt, "NATIVE_RETURNED");
        });
        return attempt;
    }

    [DataContract]
    private sealed class Preparation {
        [DataMember(IsRequired = true)] public string Order;
        [DataMember(IsRequired = true)] public string Quote;
        [DataMember(IsRequired = true)] public Guid[] Payments;
    }

    [DataContract]
    private sealed class Fact {
        [DataMember(IsRequired = true)] public int Version;
        [DataMember(IsRequired = true)] public string Order;
        [DataMember(IsRequired = true)] public string Terminal;
        [DataMember(IsRequired = true)] public ExecutionDispatch.Binding Binding;
        [DataMember(IsRequired = true)] public string Attempt;
        [DataMember(IsRequired = true)] public string Stage;
    }

    private void Persist(string name, ExecutionDispatch.Binding binding, Guid attempt, string stage) {
        string target = Path.Combine(directory, name);
        byte[] facts = Encoding.UTF8.GetBytes(Json.Write(new Fact {
            Version = 1, Order = binding.OrderId.ToString(), Terminal = binding.TerminalId.ToString(),
            Binding = binding, Attempt = attempt.ToString(), Stage = stage,
        }));
        FileStream stream;
        try {
            stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        } catch (IOException) when (File.Exists(target)) {
            throw new InvalidOperationException("owned_dispatch_already_admitted");
        }
        using (stream) {
            stream.Write(facts, 0, facts.Length);
            stream.Flush(true);
        }
    }
}
}
