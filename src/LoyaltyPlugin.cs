/*
 * Starts a loyalty/bonus plugin inside the point-of-sale front API and keeps it running. The
 * constructor loads the config and builds one shared Bonuses runtime. It then registers the bonus
 * payment type, periodic timers, order notifications and screen buttons, and adds each
 * registration to one Disposables so that Dispose releases them together. When the runtime has a
 * rules engine (Rules non-null) it hooks payment, deletion and return events; otherwise only a
 * legacy payment gate runs. Timers go through CallbackLifetime, which runs one tick at a time
 * under a lock, logs exceptions and stops running ticks once disposed.
 */
namespace ZenraLor.Loyalty
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Resto.Front.Api;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.OperationContexts;
    using Resto.Front.Api.UI;
    using ZenraLor.Loyalty.Core;

    [PluginLicenseModuleId(21133418)]
    public sealed class LoyaltyPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the registrations made in the constructor, plus those ConnectionStartup.Load adds,
        /// so Dispose can release them.
        /// </summary>
        private readonly Disposables subscriptions = new Disposables();

        public LoyaltyPlugin()
        {
            string directory = Path.GetDirectoryName(typeof(LoyaltyPlugin).Assembly.Location);
            // A null config means the terminal is not connected yet. Only the connect button has
            // been added; the rest starts after connecting and a restart.
            Config config = ConnectionStartup.Load(directory, subscriptions);

            // With no config, the constructor stops here and only what Load registered stays
            // active.
            if (config == null)
                return;

            // A blank OutboxDir in the config falls back to the directory Bonuses.OutboxDir()
            // returns.
            Bonuses runtime = new Bonuses(config, string.IsNullOrWhiteSpace(config.OutboxDir)
                ? Bonuses.OutboxDir() : config.OutboxDir);
            this.subscriptions.Add(runtime);
            RuleSetup runtimeSetup = RuleSetup.Install(runtime, this.subscriptions);
            OrderEvents events = new OrderEvents(runtime);
            IOperationService operations = PluginContext.Operations;

            INotificationService notifications = PluginContext.Notifications;
            // Tells CashSelfCheck whether the bonus payment type actually exists, since
            // registration below can fail without stopping startup.
            bool paymentRegistered = false;
            try
            {
                this.subscriptions.Add(operations.RegisterPaymentSystem(
                    new BonusPaymentProcessor(runtime), runtime.Rules != null,
                    FiscalPaymentTypeGroup.Cash));
                paymentRegistered = true;
            }
            catch (Exception ex) when (ex is LicenseRestrictionException || ex is PaymentSystemRegistrationException)
            {
                PluginContext.Log.Error("ZenraLor: тип оплаты не зарегистрирован", ex);
            }
            CashSelfCheck cashSelfCheck = new CashSelfCheck(runtime, paymentRegistered);
            // The cash self-check runs at once and then every 15 seconds; its exceptions are
            // logged by the timer's CallbackLifetime.
            this.subscriptions.Add(Observable.Timer(TimeSpan.Zero,
                TimeSpan.FromSeconds(15), cashSelfCheck.Tick));
            string pluginVersion = typeof(LoyaltyPlugin).Assembly.GetName().Version.ToString();
            // Captured by the status closure so a setup problem is warned about only when it
            // changes: null then "X" logs once, a second "X" does not, and "X" after a null logs
            // again.
            string lastReported = "";
            this.subscriptions.Add(Observable.Timer(TimeSpan.Zero, TimeSpan.FromMinutes(10), () => Safe(
                delegate
                {
                    string problem = Bonuses.SetupProblem();
                    if (problem != lastReported && problem != null)
                        PluginContext.Log.Warn("ZenraLor: " + problem);
                    lastReported = problem;
                    // Outbox-based telemetry is the default; when the rules engine exists, its own
                    // observed status replaces it.
                    LocalTelemetry localStatus = LocalTelemetry.Capture(runtime.Outbox);
                    if (runtime.Rules != null)
                        localStatus = runtime.Rules.ObserveLocalStatus();
                    // The rules-engine value returned by each ten-minute status report replaces
                    // PublishedRulesEngine on the shared runtime.
                    runtime.PublishedRulesEngine = runtime.Api.Status(problem,
                        pluginVersion, localStatus).RulesEngine;
                    runtimeSetup.Report();
                    runtime.Rules?.ReportStatus(pluginVersion);
                })));

            // Safe makes handler exceptions get logged rather than escape into the notification
            // source.
            this.subscriptions.Add(notifications.OrderChanged.Subscribe(Safe<EntityChangedEventArgs<IOrder>>(
                events.OnOrderChanged)));
            this.subscriptions.Add(notifications.OrderStorned.Subscribe(x => Safe(() => events.OnOrderStorned(x))));
            this.subscriptions.Add(notifications.PastOrderStorned.Subscribe(Safe<StornedPastOrderInfo>(
                events.OnPastOrderStorned)));
            this.subscriptions.Add(notifications.OrderEditBarcodeScanned.Subscribe(x =>
                events.OnBarcode(x.Item1, x.Item2, x.Item3, x.Item4)));
            // The returned ChequeExtensions puts the text from PrecheckFooter before the footer of
            // the printed bill cheque.
            this.subscriptions.Add(notifications.BillChequePrinting.Subscribe(id =>
                new ChequeExtensions { BeforeFooter = events.PrecheckFooter(id) }));
            this.subscriptions.Add(operations.AddButtonToOrderEditScreen("Карта ZenraLor",
                Safe<ValueTuple<IOrder, IOperationService, IViewManager>>(events.OnCardButton)));

            // Everything in this branch dereferences runtime.Rules, so it must stay inside the
            // non-null check.
            if (runtime.Rules != null)
            {
                this.subscriptions.Add(operations.RegisterChequeTaskProcessor(
                    new CashPartialChequeProcessor(runtime.Rules)));
                this.subscriptions.Add(notifications.BeforeDoCheque.Subscribe(
                    delegate(ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager> x)
                    {
                        // Tracing failures are ignored so that capturing the trace cannot
                        // interrupt the cheque operation.
                        ReturnBoundServiceTrace.IgnoreFailure(delegate
                        {
                            ReturnBoundServiceTrace.Capture("BeforeDoCheque", x.Item1.Id,
                                x.Item3, null, null, null, x.Item1);
                        });
                    }));
                this.subscriptions.Add(operations.AddButtonToClosedOrderScreen(
                    "Частичный возврат ZenraLor",
                    delegate(ValueTuple<IViewManager, IOrder, ICashRegisterInfo> x)
                    {
                        runtime.Rules.ItemReturnButton(x.Item2.Id, x.Item1);
                    }));
                this.subscriptions.Add(operations.AddButtonToPastOrderScreen(
                    "Частичный возврат ZenraLor",
                    delegate(ValueTuple<IViewManager, PastOrder, OrganizationDetailsInfo> x)
                    {
                        runtime.Rules.ItemReturnButton(x.Item2.OrderId, x.Item1);
                    }));
                this.subscriptions.Add(operations.AddButtonToPastOrderScreen(
                    "Полный возврат ZenraLor",
                    delegate(ValueTuple<IViewManager, PastOrder, OrganizationDetailsInfo> x)
                    {
                        runtime.Rules.ManagedPastFullReturn(x.Item2.OrderId, x.Item1);
                    }));
                this.subscriptions.Add(operations.AddButtonToClosedOrderScreen(
                    "Полный возврат ZenraLor",
                    delegate(ValueTuple<IViewManager, IOrder, ICashRegisterInfo> x)
                    {
                        runtime.Rules.ManagedFullReturn(x.Item2, x.Item1);
                    }));
                // The button registration returns a tuple; only its Item2 is kept for disposal.
                this.subscriptions.Add(operations.AddButtonToPaymentScreen(
                    "Оплатить ZenraLor", false, true,
                    delegate(ValueTuple<IOrder, IOperationService, IViewManager,
                            ValueTuple<Guid, string, bool, string>> x)
                    {
                        runtime.Rules.Checkout(x.Item1, x.Item2, x.Item3);
                    }).Item2);
                // Navigate receives true when the payment screen is being opened and false for the
                // bill path below, so both entry points reach the same rules logic.
                this.subscriptions.Add(notifications.NavigatingToPaymentScreen.Subscribe(delegate(
                    ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager,
                        INavigatingToPaymentScreenOperationContext> x)
                {
                    runtime.Rules.Navigate(x.Item1, x.Item3, x.Item4, true);
                }));
                this.subscriptions.Add(notifications.BeforeOrderBill.Subscribe(delegate(
                    ValueTuple<IOrder, IUser, IOperationService, IViewManager> x)
                {
                    runtime.Rules.Navigate(x.Item1, x.Item3, x.Item4, false);
                }));
                this.subscriptions.Add(notifications.ScreenChanged.Subscribe(Safe<IScreen>(
                    runtime.Rules.ScreenChanged)));
                this.subscriptions.Add(notifications.OrderBillCancelled.Subscribe(
                    (ValueTuple<IOrder, IUser> x) => Safe(() =>
                        runtime.Rules.AbortUnprocessedPayment(x.Item1.Id))));
                // Printed-item, non-printed-item and whole-order deletions all go to
                // BeforeDeletion with only the order.
                this.subscriptions.Add(notifications.BeforeDeletePrintedItems.Subscribe(delegate(
                    ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>,
                        IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser,
                        IViewManager> x)
                {
                    runtime.Rules.BeforeDeletion(x.Item1);
                }));
                this.subscriptions.Add(notifications.BeforeDeleteNonPrintedItems.Subscribe(delegate(
                    ValueTuple<IOrder, IReadOnlyCollection<IOrderRootItem>,
                        IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager> x)
                {
                    runtime.Rules.BeforeDeletion(x.Item1);
                }));
                this.subscriptions.Add(notifications.BeforeDeleteOrder.Subscribe(delegate(
                    ValueTuple<IOrder, IUser, IViewManager> x)
                {
                    runtime.Rules.BeforeDeletion(x.Item1);
                }));
                this.subscriptions.Add(notifications.PartialOrderItemsRemovalTypeSelected.Subscribe(delegate(
                    ValueTuple<IOrder, IReadOnlyCollection<ValueTuple<Guid, decimal>>, IRemovalType, IUser,
                        IViewManager> x)
                {
                    runtime.Rules.PartialReturnSelected(x.Item1.Id, x.Item2, x.Item3.Id);
                }));
                this.subscriptions.Add(notifications.RemovalTypeSelected.Subscribe(delegate(
                    ValueTuple<IOrder, IRemovalType, IUser, IViewManager> x)
                {
                    runtime.Rules.RemovalSelected(x.Item1.Id, x.Item2.Id);
                }));
                this.subscriptions.Add(notifications.PaymentScreenUpdated.Subscribe(delegate(
                    ValueTuple<IPaymentScreenUpdatedContext, IViewManager> x)
                {
                    runtime.Rules.ObservePayments(x.Item1.OrderId, x.Item1.Payments);
                }));
                this.subscriptions.Add(notifications.BeforeProceedOrderPayment.Subscribe(
                    delegate(ValueTuple<IOrder, IViewManager, IOperationService> x)
                {
                    runtime.Rules.BeforePayment(x.Item1, x.Item3, x.Item2);
                }));
                this.subscriptions.Add(notifications.BeforePaymentAdded.Subscribe(
                    delegate(ValueTuple<IPaymentItem, IOrder, IViewManager> x)
                {
                    runtime.Rules.BeforePaymentAdded(x.Item1, x.Item2, x.Item3);
                }));
            }
            else
            {
                // Without a rules engine, LegacyPaymentGate is the only payment hook registered.
                this.subscriptions.Add(notifications.BeforeProceedOrderPayment.Subscribe(
                    delegate(ValueTuple<IOrder, IViewManager, IOperationService> x)
                {
                    runtime.LegacyPaymentGate(x.Item1, x.Item2);
                }));
            }
            // The self test is created only when a self-test card is configured.
            if (!string.IsNullOrEmpty(runtime.Config.SelfTestCard))
                this.subscriptions.Add(new SelfTest(runtime, directory));
            // The runtime is flushed at once and then every minute.
            this.subscriptions.Add(Observable.Timer(TimeSpan.Zero, TimeSpan.FromMinutes(1), runtime.Flush));

            PluginContext.Log.Info("ZenraLor Loyalty запущен");
        }

        public void Dispose()
        {
            this.subscriptions.Dispose();
        }

        /// <summary>
        /// Wraps a typed handler so each call goes through the logging Safe below.
        /// </summary>
        private static Action<T> Safe<T>(Action<T> action)
        {
            return x => Safe(() => action(x));
        }

        /// <summary>
        /// Logs any exception under the "ZenraLor" context and swallows it, so the caller
        /// continues.
        /// </summary>
        private static void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex) { PluginContext.Log.Error("ZenraLor", ex); }
        }

    }

    /// <summary>
    /// A small timer helper that returns an IDisposable subscription, used by the plugin for its
    /// periodic work.
    /// </summary>
    internal static class Observable
    {
        public static IDisposable Timer(TimeSpan due, TimeSpan period, Action tick)
        {
            return new TimerSubscription(due, period, tick, PluginContext.Log);
        }

        private sealed class TimerSubscription : IDisposable
        {
            private readonly CallbackLifetime lifetime;
            private readonly System.Threading.Timer timer;

            public TimerSubscription(TimeSpan due, TimeSpan period, Action tick, ILog log)
            {
                this.lifetime = new CallbackLifetime(log, "ZenraLor: таймер");
                // The timer is created stopped so that both fields are assigned before any tick
                // can fire; Change then starts it with the requested due time and period.
                this.timer = new System.Threading.Timer(_ => this.lifetime.Run(tick), null,
                    Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                // If starting the timer fails, the timer is disposed before the exception is
                // rethrown.
                try { this.timer.Change(due, period); }
                catch { this.timer.Dispose(); throw; }
            }

            /// <summary>
            /// The lifetime is disposed first: that waits for a running tick to finish and makes
            /// later ticks return at once. Only then is the timer itself stopped.
            /// </summary>
            public void Dispose()
            {
                this.lifetime.Dispose();
                this.timer.Dispose();
            }
        }
    }

    /// <summary>
    /// Guards callbacks run from background threads: runs them one at a time, logs their failures
    /// under a fixed context, and ignores them after disposal.
    /// </summary>
    internal sealed class CallbackLifetime : IDisposable
    {
        private readonly ILog log;
        private readonly string context;
        private readonly object gate = new object();
        private bool disposed;

        public CallbackLifetime(ILog log, string context)
        {
            this.log = log;
            this.context = context;
        }

        public void Run(Action callback)
        {
            // The lock makes ticks wait for each other, so a tick that outlasts the period does
            // not run at the same time as the next one.
            lock (this.gate)
            {
                // Ticks still queued after disposal reach this check and do nothing.
                if (this.disposed) return;
                try { callback(); }
                catch (Exception ex)
                {
                    // A failure while logging is swallowed too, because an exception that escaped
                    // a thread-pool timer callback would end the process.
                    try { this.log.Error(this.context, ex); }
                    catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            // Taking the same lock makes Dispose wait until an in-progress callback returns.
            lock (this.gate) this.disposed = true;
        }
    }
}
