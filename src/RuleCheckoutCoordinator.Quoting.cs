/*
 * Decides whether the loyalty plugin owns an order's checkout, and prices it either through the
 * online quote API or through an offline wallet reservation. The resulting discounts are applied
 * to the order through a fresh RuleCheckoutAdapter on each call. Per-order runtime state and plans
 * are persisted, so an interrupted quote or reservation can be resumed or cancelled later. The
 * in-memory maps approved and screenPayments, plus paymentScreenOrder, are guarded by sync. A
 * recorded approval for the active quote id is what lets BeforePayment and most BeforePaymentAdded
 * calls pass. Re-preparing a plan or changing the observed tenders removes that approval.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty {
  internal sealed partial class RuleCheckoutCoordinator {
    /// <summary>
    /// Checks a closed order against the plan saved when it was priced offline. Returns false
    /// while the order is not closed; a missing or unmatched plan throws.
    /// </summary>
    internal bool ConfirmOfflineClosed(Guid id) {
      var order = PluginContext.Operations.TryGetOrderById(id);
      if (order == null || order.Status != OrderStatus.Closed) return false;
      // A closed order must still have its saved plan; the adapter then checks the closed order
      // against it.
      var plan = store.Load(id)?.Plan; Need(plan != null, "offline_closed_snapshot_missing");
      Adapter(PluginContext.Operations).VerifyClosedOrder(plan, order); return true;
    }

    /// <summary>
    /// Setup runs in a fixed order: validate the discount type, bind to the storage host, create
    /// the per-host runtime directory, check the terminal identity, then open the offline wallet,
    /// stores and outbox. Recovery comes last.
    /// </summary>
    public RuleCheckoutCoordinator(Bonuses bonuses, string outbox) {
      this.bonuses = bonuses;
      // The semaphore has a count of 1, so at most one holder runs at a time; returnTraceRun is a
      // fresh random id for each instance.
      sync = new object(); returnCommand = new System.Threading.SemaphoreSlim(1, 1); returnTraceRun = Guid.NewGuid().ToString("N");
      screenPayments = new Dictionary<Guid, IPaymentItem[]>(); approved = new Dictionary<Guid, string>(); externalObservationFailures = new HashSet<Guid>();
      // The configured discount type must parse as a Guid and must not be Guid.Empty, otherwise
      // construction fails.
      Need(Guid.TryParse(bonuses.Config.RulesDiscountTypeId, out discountType) && discountType != Guid.Empty, "rules_discount_type_id_required");
      // Identity is a hash of the API setting and the token joined by a newline, so changing
      // either one changes it.
      var identity = Hash(bonuses.Config.Api + "\n" + bonuses.Config.Token);
      hostBinding = CheckoutHostBinding.Open(outbox, PluginContext.Operations.GetHostTerminalsGroup().Id,
                                             SdkCompatibility.HostIdentity(PluginContext.Operations), true, identity);
      host = hostBinding.StorageHost;
      // Runtime files live under outbox/rules-runtime/<storage host id in N format>, one directory
      // per bound host.
      directory = Path.Combine(outbox, "rules-runtime", host.ToString("N"));
      Directory.CreateDirectory(this.directory);
      managedReturns = new ManagedReturnStore(Path.Combine(this.directory, "managed-returns"));
      var terminal = Path.Combine(this.directory, "terminal.identity");
      // The first run records the identity. Later runs refuse to start if the API or token now
      // hashes differently, so a different backend cannot read this host's saved runtime state.
      if (File.Exists(terminal)) Need(File.ReadAllText(terminal)==identity, "rules_terminal_identity_changed");
      else Write(terminal, identity);
      var offlineWalletDirectory = PrivateStorage.DirectoryPath(Path.Combine(PrivateStorage.DirectoryPath(
        Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "offline-wallet"), true), host.ToString("N")), true);
      Offline = new OfflineWallet(bonuses.Quick, Path.Combine(offlineWalletDirectory, identity), null);
      store = new RuleCheckoutLocalStore(outbox, host);
      delivery = new RuleCheckoutOutbox(outbox, host, PostDelivery);
      // Recovered plans count as interrupted payments when their runtime state holds a transaction
      // id that is neither queued for settlement nor marked for cancellation.
      interruptedPayments = new HashSet<Guid>(store.Recover().Select(x => x.Plan.Baseline.OrderId)
        .Where(id => { var state = Load(id); return state.TransactionId != null && !state.SettlementQueued && !state.CancelRequested; }));
    }

    /// <summary>
    /// Each adapter re-verifies the host binding against the terminals group and host identity of
    /// the operation service it was given.
    /// </summary>
    RuleCheckoutAdapter Adapter(IOperationService os) => new RuleCheckoutAdapter(os, discountType, () => hostBinding.Verify(os.GetHostTerminalsGroup().Id, SdkCompatibility.HostIdentity(os)));

    /// <summary>
    /// An order is owned once a plan is stored for it or a runtime file exists at its path.
    /// </summary>
    public bool Owns(Guid orderId) { lock (sync) return store.Load(orderId) != null || File.Exists(PathFor(orderId)); }

    /// <summary>
    /// An owned order always qualifies. Otherwise a card is required, and the offline wallet is
    /// tried first.
    /// </summary>
    public bool UseFor(IOrder order, string card = null) {
      if (Owns(order.Id)) return true;
      card = card ?? Bonuses.CardOf(order); if (card == null) return false;
      try { Offline.Warm(card); return true; }
      catch (PosApiException ex) when (ex.IsUnknownOutcome || ex.Code == "offline_disabled" || ex.Status == 404) { }
      if (Offline.HasCard(card)) return true;
      var preview = bonuses.Api.IdentifyRules(card);
      // A card whose publication has neither an engine nor a revision is not handled by rules
      // checkout.
      if (preview.RulesEngine == null && !preview.CurrentRevision.HasValue) return false;
      // Any publication that is present must be wallet-rules-1 with a positive revision; anything
      // else throws instead of returning false.
      Need(preview.RulesEngine == "wallet-rules-1" && preview.CurrentRevision > 0, "unsupported_rules_publication");
      return true;
    }

    public RuleQuoteResponse Precheck(IOrder order) {
      // Returns the stored quote response only after the adapter confirms that the live order
      // still matches the active plan.
      lock (sync) { var plan = Active(order.Id); Adapter(PluginContext.Operations).VerifyPrepared(plan, order); return plan.Response; }
    }

    public LocalTelemetry ObserveLocalStatus() {
      lock (sync) {
        try {
          // Runtime files are named by the order Guid in N format; a file with any other name
          // fails parsing and makes the whole result unavailable through the catch below.
          var pendingQuotes = Directory.EnumerateFiles(directory, "*.runtime")
            .Count(p => Load(Guid.ParseExact(Path.GetFileNameWithoutExtension(p), "N")).Pending != null);
          var result = LocalTelemetry.Capture(bonuses.Outbox, delivery, managedReturns, CashJournal,
            interruptedPayments.Count, pendingQuotes, () => Subsets.All(), () => ItemReturns.All());
          // The two owned bonus outboxes are independent. The existing backend
          // status endpoint reports one integer, so make the field cover both
          // without changing its JSON contract.
          if (result.Available) result.RulesPending = result.RulesPending + Offline.Pending();
          return result;
        } catch (Exception) { return new LocalTelemetry { Available = false }; }
      }
    }

    /// <summary>
    /// An adapter rejection of the discount type takes precedence over Bonuses.SetupProblem() as
    /// the reported setup problem. Errors from the post itself are not caught.
    /// </summary>
    public void ReportStatus(string version) {
      string setup;
      try { Adapter(PluginContext.Operations).ValidateDiscountType(); setup = Bonuses.SetupProblem(); }
      catch (CheckoutAdapterException ex) { setup = ex.Reason; }
      bonuses.Api.PostRaw("rules/status", Json.Write(new RuleStatusRequest {
        CapabilityVersion = "wallet-rules-1", PluginVersion = version, SetupProblem = setup }));
    }

    public void ObservePayments(Guid orderId, IEnumerable<IPaymentItem> payments) {
      lock (sync) {
        var next = payments.ToArray();
        // Approval is dropped both when the tenders differ from the last snapshot and when there
        // was no snapshot yet.
        if (!screenPayments.TryGetValue(orderId, out var previous) || TenderKey(previous) != TenderKey(next))
          approved.Remove(orderId);
        screenPayments[orderId] = next;
      }
    }

    /// <summary>
    /// Sorting by payment id makes the key independent of row order. Two rows A and B give
    /// "A:type:sum|B:type:sum", and a row without a type leaves the middle part empty.
    /// </summary>
    static string TenderKey(IEnumerable<IPaymentItem> payments) =>
      string.Join("|", payments.OrderBy(x => x.Id).Select(x => x.Id + ":" + x.Type?.Id + ":" + Core.PosApi.Money(x.Sum)));

    public void Navigate(IOrder order, IOperationService os, IViewManager vm, bool reserve = true) {
      Gate(vm, () => {
        var card = Bonuses.CardOf(order);
        if (card == null && !Owns(order.Id)) return;
        if (!UseFor(order, card)) return;
        lock (sync) {
          // Approval is removed first, so any failing check below leaves the order unapproved. It
          // is restored only after every check passes.
          if (!reserve && approved.TryGetValue(order.Id, out var id)) {
            approved.Remove(order.Id);
            var plan = Active(order.Id);
            // The approval must belong to the active quote, and the card attached now must hash
            // like the card the plan was priced for.
            Need(id == plan.QuoteId && Load(order.Id).CardHash == Hash(card), "bill_payment_approval_changed");
            Need(screenPayments.TryGetValue(order.Id, out var seen), "payment_screen_snapshot_missing");
            Need(TenderKey(order.Payments) == TenderKey(seen), "bill_payment_tenders_changed");
            // The reviewed revision may have changed since checkout. Validate
            // the exact rows being counted before the real tender rows exist.
            Adapter(os).VerifyBeforePayment(plan, order, seen);
            // The same plan is checked again against the tender rows actually on the order.
            Adapter(os).VerifyBeforePayment(plan, order, order.Payments);
            approved[order.Id] = plan.QuoteId;
            return;
          }
          // Without a prior approval, the plan is re-prepared with the previously planned bonus
          // amount read to 2 places, or 0 for a first plan.
          Need(!bonuses.CheckoutAdmitted(order.Id), "owned_checkout_requires_reconciliation");
          var prior = store.Load(order.Id)?.Plan;
          var prepared = Prepare(order.Id, card, prior == null ? 0 : RuleDecimal.Read(prior.Basket.PlannedBonus, 2), os);
          if (reserve) ReserveBeforePayments(prepared, card, os);
          // Clearing the snapshot forces a fresh ObservePayments before the approval path can
          // succeed, and that observation finds no previous snapshot.
          screenPayments.Remove(order.Id);
        }
      }, null);
    }

    /// <summary>
    /// The transaction id is "checkout:" plus the quote id. Retrying with the same quote and an
    /// existing payment reservation proceeds; any other recorded transaction throws.
    /// </summary>
    void ReserveBeforePayments(RuleCheckoutPlan plan, string card, IOperationService os) {
      var id = plan.Baseline.OrderId;
      var state = Load(id);
      var transaction = "checkout:" + plan.QuoteId;
      Need(state.TransactionId == null || (state.TransactionId == transaction && state.PaymentReservation), "payment_reservation_transaction_changed");
      state.TransactionId = transaction; state.PaymentReservation = true;
      // A money reservation is flagged when the plan redeems 0 bonuses, for example a money_only
      // quote.
      state.MoneyReservation = RuleDecimal.Read(plan.Basket.PlannedBonus, 2) == 0;
      // State is saved before the redemption is sent, so a restart sees the reservation. Any
      // failure afterwards cancels the plan and rethrows.
      Save(id, state);
      try {
        SendRedemption(id, plan, state, card);
        Adapter(os).VerifyPrepared(plan, os.GetOrderById(id));
      } catch { CancelCore(id, state, plan, false); throw; }
    }

    public void ScreenChanged(IScreen screen) {
      lock (sync) {
        // Entering the pay screen only remembers its order; nothing is aborted yet.
        if (screen is IOrderPayScreen payScreen) { paymentScreenOrder = payScreen.Order.Id; return; }
        // Other screens are ignored and keep the remembered pay-screen order.
        if (!(screen is IOrderEditScreen) && !(screen is IOpenOrdersScreen) &&
            !(screen is IClosedOrdersScreen) && !(screen is IAdditionalOperationsScreen)) return;
        var payment = paymentScreenOrder; paymentScreenOrder = null;
        // Leaving the pay screen for one of these screens aborts the remembered order. Otherwise
        // opening an order edit screen aborts that order.
        if (payment.HasValue) { AbortUnprocessedPayment(payment.Value); return; }
        if (screen is IOrderEditScreen edit) AbortUnprocessedPayment(edit.Order.Id);
      }
    }

    public void AbortUnprocessedPayment(Guid id) {
      lock (sync) {
        var state = Load(id);
        // Nothing happens unless a payment or money reservation exists that is neither queued for
        // settlement nor already cancelled.
        if ((!state.PaymentReservation && !state.MoneyReservation) || state.SettlementQueued || state.CancelRequested) return;
        var order = PluginContext.Operations.TryGetOrderById(id);
        // A closed order is handed to Closed instead of being cancelled, and a checkout already
        // admitted by bonuses is left alone.
        if (order?.Status == OrderStatus.Closed) { Closed(order); return; }
        if (bonuses.CheckoutAdmitted(id)) return;
        if (order == null || !CanCancelUnprocessed(order)) return;
        var plan = store.Load(id)?.Plan; Need(plan != null, "payment_reservation_snapshot_missing");
        CancelCore(id, state, plan, false);
      }
    }

    /// <summary>
    /// Cancellation is allowed only for New or Bill orders that were not prepaid, have not started
    /// fiscalization and have no processed or fiscalized payment.
    /// </summary>
    static bool CanCancelUnprocessed(IOrder order) => (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) && !order.WasPrepaid &&
      !SdkCompatibility.FiscalizationStarted(order) && !order.Payments.Any(SdkCompatibility.ProcessedOrFiscalized);

    public void ChooseBonus(IOrder order, string card, IOperationService os, IViewManager vm) {
      Gate(vm, () => {
        lock (sync) {
          // Bonuses can be chosen only while the order is New and has no payment rows.
          Need(!order.Payments.Any() && order.Status == OrderStatus.New, "choose_bonus_before_payment_rows");
          if (Bonuses.CardOf(order) != card) bonuses.Attach(order, card, os);
          // A zero-bonus plan is prepared first, only to show the balance. If the dialog is
          // dismissed, that zero-bonus plan stays applied.
          var preview = Prepare(order.Id, card, 0, os);
          // The prompt says "available at the register" when the offline wallet owns the order,
          // and shows the plain balance otherwise.
          var dialog = vm.ShowExtendedInputDialog("Бонусы ZenraLor", (Offline.Owns(Core.PosApi.OrderId(order.Id)) ? "Доступно бонусов на кассе: "
            : "Баланс: ") + preview.Response.Balance + ". Введите сумму бонусов (0 — без списания).",
            new ExtendedInputDialogSettings { NumericInputMode = NumericInputMode.Float, TabTitleNumericString = "Бонусы" },
            null, null) as StringInputDialogResult;
          if (dialog == null) return;
          var amount = RuleDecimal.Read(dialog.Result, 2);
          // The entered amount is read to 2 places and priced again; the popup shows that quote's
          // discount, bonus and money split.
          preview = Prepare(order.Id, card, amount, os);
          vm.ShowOkPopup("ZenraLor", "Скидка: " + preview.Response.Quote.Body.Discount +
            "\nБонусами: " + preview.Response.Quote.Body.BonusPlanned + "\nДеньгами: " + preview.Response.Quote.Body.MoneyPlanned, null);
        }
      }, null);
    }

    RuleCheckoutPlan Prepare(Guid id, string card, decimal amount, IOperationService os) {
      // The card must be non-blank and no longer than MaxCardLength.
      Need(!string.IsNullOrWhiteSpace(card) && card.Length <= MaxCardLength, "rules_card_required");
      approved.Remove(id);
      var state = Load(id); var adapter = Adapter(os);
      // A quote left pending by an earlier interrupted call is finished before anything else.
      if (state.Pending != null) CompleteQuote(id, state, os);
      var old = store.Load(id)?.Plan;
      // An old plan whose offline quote snapshot was cancelled is marked for cancellation, which
      // blocks reuse below.
      if (old != null && Offline.QuoteSnapshot(old.QuoteId)?.Cancelled == true) {
        state.CancelRequested = true; Save(id, state);
      }
      // The old plan is reused when the card hash and bonus amount are unchanged. It is applied if
      // it was never applied, and verified otherwise.
      if (old != null && !state.CancelRequested && state.CardHash == Hash(card) && RuleDecimal.Read(old.Basket.PlannedBonus, 2) == amount) {
        try { var saved = store.Load(id); store.SaveApplied(old, saved.Applied == null ? adapter.Apply(old.Baseline, old.QuoteId, old.Discounts, os.GetDefaultCredentials()) : adapter.VerifyPrepared(old, os.GetOrderById(id))); return old; }
        catch (CheckoutAdapterException) {
          // An adapter failure falls through to a requote only while the order is still New
          // without payments.
          var order = os.GetOrderById(id); Need(order.Status == OrderStatus.New && order.Payments.Count() == 0, "return_to_order_before_requote");
        }
      }
      var current = os.GetOrderById(id);
      if (old != null && Offline.QuoteSnapshot(old.QuoteId)?.Cancelled == true) Offline.Warm(card);
      var offlineCard = Offline.HasCard(card);
      if (!offlineCard) { var preview = bonuses.Api.IdentifyRules(card); Need(preview.RulesEngine == "wallet-rules-1" && preview.CurrentRevision > 0, "rules_publication_required"); }
      Need(current.Status == OrderStatus.New && !current.Payments.Any(), "return_to_order_before_requote");
      Need(!state.SettlementQueued, "settled_order_cannot_requote");
      // The old plan is cancelled before a new baseline is taken. The first quote captures the
      // order; later quotes reset it to its pre-quote state at the current revision.
      if (old != null) CancelCore(id, state, old, true);
      var baseline = old == null ? adapter.CaptureBeforeQuote(id) : adapter.ResetBeforeQuote(id, host, current.Revision, os.GetDefaultCredentials());
      // With a 500 total: an amount of 0 gives money_only, 500 gives bonuses_only, and 200 gives
      // with_bonuses.
      var intent = amount == 0 ? "money_only" : amount == baseline.OrderTotal ? "bonuses_only" : "with_bonuses";
      // An offline card is priced by a wallet reservation. The new plan and state are saved
      // together with the previous quote id, then applied at once.
      if (offlineCard) {
        Offline.Warm(card);
        var basket = RuleCheckoutPlan.MakeBasket(baseline, amount, intent);
        var calculated = Offline.Reserve(card, basket);
        var plan = new RuleCheckoutPlan(baseline, basket, Json.Write(calculated.Calculation.Quote));
        state = new RuntimeState { CardHash = Hash(card), QuoteId = plan.QuoteId };
        Save(id, state); store.SavePrepared(plan, old?.QuoteId);
        store.SaveApplied(plan, adapter.Apply(baseline, plan.QuoteId, plan.Discounts, os.GetDefaultCredentials()));
        return plan;
      }
      // The online request gets a fresh "rq:" key and is saved before posting. A retry through
      // CompleteQuote therefore resends the same request with the same key.
      state = new RuntimeState {
        CardHash = Hash(card), Baseline = baseline,
        Pending = new RuleQuoteRequest { Key = "rq:" + Guid.NewGuid().ToString("N"), Card = card,
          Basket = RuleCheckoutPlan.MakeBasket(baseline, amount, intent), PreviousQuoteId = old?.QuoteId }
      };
      Save(id, state);
      return CompleteQuote(id, state, os);
    }

    RuleCheckoutPlan CompleteQuote(Guid id, RuntimeState state, IOperationService os, bool apply = true) {
      var request = state.Pending;
      string raw;
      try { raw = bonuses.Api.PostRaw(PathForApi(id, "quote"), Json.Write(request)); }
      catch (PosApiException ex) when (!ex.IsUnknownOutcome && ex.Code != "operation_pending") {
        state.Pending = null; state.Baseline = null; state.CancelRequested = true; Save(id, state); throw;
      }
      var plan = new RuleCheckoutPlan(state.Baseline, request.Basket, raw);
      // The server must echo the expected previous quote, and a replacement must advance the
      // generation by exactly one, for example 3 to 4.
      Need(plan.Response.Quote.PreviousQuoteId == request.PreviousQuoteId, "quote_generation_mismatch");
      var old = store.Load(id)?.Plan; if (old != null && old.QuoteId != plan.QuoteId) Need(plan.Response.Quote.Generation == old.Response.Quote.Generation + 1, "quote_generation_mismatch");
      // The plan is stored before the state drops its pending request, so a crash between the two
      // steps leaves a retryable request, not a lost quote.
      store.SavePrepared(plan, request.PreviousQuoteId);
      state.Pending = null; state.Baseline = null; state.QuoteId = plan.QuoteId; Save(id, state);
      // Retain the copied quote byte-for-byte even if validation rejects the selected SDK context.
      if (apply) store.SaveApplied(plan, Adapter(os).Apply(plan.Baseline, plan.QuoteId, plan.Discounts, os.GetDefaultCredentials()));
      return plan;
    }

    public void BeforePaymentAdded(IPaymentItem payment, IOrder order, IViewManager vm) {
      // A payment row is blocked only when this order qualifies for rules checkout and none of the
      // checks below permit it.
      bool required = false, permitted = false;
      Gate(vm, () => {
        if (Bonuses.CardOf(order) == null && !Owns(order.Id)) return;
        if (!UseFor(order)) return;
        required = true;
        lock (sync) {
          var plan = Active(order.Id);
          if (approved.TryGetValue(order.Id, out var id) && id == plan.QuoteId) { permitted = true; return; }
          // While MaterializePayments adds the selected tenders missing from the order, each row
          // it adds passes when it matches its selected row and is new, not a prepayment and not
          // a donation.
          if (preparingPayments?.Order == order.Id && preparingPayments.Quote == plan.QuoteId &&
              preparingPayments.Rows.TryGetValue(payment.Id, out var row) && row.Matches(payment) &&
              payment.Status == PaymentStatus.Init && !payment.IsPrepay && payment.DonationType == null) {
            permitted = true; return;
          }
          // Any other row requires an unadmitted checkout and the card the plan was priced for.
          Need(!bonuses.CheckoutAdmitted(order.Id), "owned_checkout_requires_reconciliation");
          Need(Load(order.Id).CardHash == Hash(Bonuses.CardOf(order) ?? ""), "attached_card_changed");
          // Only one bonus row of this plugin's type is allowed: new, not a prepayment or
          // donation, and exactly the selected bonus sum.
          permitted = payment.Type != null && Bonuses.IsOurs(payment.Type) && payment.Status == PaymentStatus.Init &&
            !payment.IsPrepay && payment.DonationType == null && payment.Sum == SelectedBonus(order.Id) && !order.Payments.Any(p => Bonuses.IsOurs(p.Type));
        }
      }, null);
      if (!required || permitted) return;
      vm.ShowErrorPopup("ZenraLor: для оплаты этого заказа нажмите «Оплатить ZenraLor».", null);
      throw new OperationCanceledException("rules_owned_checkout_button_required");
    }

    public void BeforePayment(IOrder order, IOperationService os, IViewManager vm) {
      // Orders not handled by rules checkout pass without checks; handled orders also need an
      // approval for the active quote.
      if (!VerifyPaymentScreen(order, os, vm)) return;
      lock (sync) {
        if (approved.TryGetValue(order.Id, out var id) && id == Active(order.Id).QuoteId) return;
      }
      vm.ShowErrorPopup("ZenraLor: для оплаты этого заказа нажмите «Оплатить ZenraLor».", null);
      throw new OperationCanceledException("rules_owned_checkout_button_required");
    }

    bool VerifyPaymentScreen(IOrder order, IOperationService os, IViewManager vm) {
      bool required = false;
      Gate(vm, () => {
        if (Bonuses.CardOf(order) == null && !Owns(order.Id)) return;
        if (!UseFor(order)) return;
        lock (sync) {
          var plan = Active(order.Id);
          Need(Load(order.Id).CardHash == Hash(Bonuses.CardOf(order) ?? ""), "attached_card_changed");
          var state = ServerState(order.Id, plan);
          var live = Load(order.Id);
          // The server must report the quote as redeemed, under this quote id and the locally
          // recorded transaction, while a payment reservation is held.
          Need(live.PaymentReservation && state.State == "redeemed" && state.Redemption?.QuoteId == plan.QuoteId && state.Redemption?.TransactionId == live.TransactionId, "server_quote_not_payable");
          Need(screenPayments.TryGetValue(order.Id, out var payments), "payment_screen_snapshot_missing");
          // The plan is checked against the tender rows last observed on the pay screen.
          Adapter(os).VerifyBeforePayment(plan, order, payments);
          required = true;
        }
      }, () => AbortUnprocessedPayment(order.Id));
      return required;
    }
  }
}
