/*
 * Run is the single entry point for the self-check and refuses to overlap with itself. Scenario
 * checks payment setup, identifies the configured self-test card, and requires the outbox to flush
 * completely. If optional ID files are present in the plugin directory, it also probes a return
 * order's source lines or a fiscal device's state. The probes only read and log. The resulting
 * text goes back to the popup or the log, and failures are reported as text rather than thrown.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty
{
    /// <summary>
    /// Runs the plugin self-check from the plugins menu or when a flag file appears in the plugin
    /// directory, and offers a read-only return-identity probe on the closed-order screen.
    /// </summary>
    internal sealed class SelfTest : IDisposable
    {
        /// <summary>
        /// The file name the watcher reacts to in the plugin directory.
        /// </summary>
        const string Flag = "selftest.flag";
        readonly Bonuses bonuses;
        readonly string directory;
        /// <summary>
        /// Set to 1 while a run is in progress and 0 otherwise; changed only through Interlocked.
        /// </summary>
        int running;
        readonly Disposables subscriptions = new Disposables();

        public SelfTest(Bonuses bonuses, string dir)
        {
            this.bonuses = bonuses;
            directory = dir;
            // The button runs the self-check synchronously and shows the returned OK or FAIL text
            // in a popup.
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("ZenraLor: самопроверка", x =>
                x.Item1.ShowOkPopup("ZenraLor", Run(), null)));
            subscriptions.Add(PluginContext.Operations.AddButtonToClosedOrderScreen(
                "ZenraLor: исходные строки (диагностика)",
                x => x.Item1.ShowOkPopup("ZenraLor", InspectReturnIdentity(x.Item2), null)));
            var watcher = new FileSystemWatcher(dir, Flag) { EnableRaisingEvents = true };
            // Runs on the thread pool and deletes the flag file before running. The result is only
            // logged, and a trigger that arrives during another run gets the "already running"
            // text, which is discarded.
            watcher.Created += (_, e) => Task.Run(() => { File.Delete(e.FullPath); Run(); });
            subscriptions.Add(watcher);
        }

        public void Dispose() => subscriptions.Dispose();

        /// <summary>
        /// Brackets the reads with before and after service traces. It reads the past order twice
        /// and logs both snapshots together, then logs the kitchen-order identity. The popup
        /// reports success only if both past reads resolved without a snapshot error.
        /// </summary>
        static string InspectReturnIdentity(Resto.Front.Api.Data.Orders.IOrder order)
        {
            var operations = PluginContext.Operations;
            ReturnBoundServiceTrace.Capture("ReturnIdentityProbeBefore", order.Id, operations, null, null, null, order);
            var past = ReturnSelectionTrace.ReadPast(order.Id, () => operations.GetPastOrder(order.Id));
            var pastReplay = ReturnSelectionTrace.ReadPast(order.Id, () => operations.GetPastOrder(order.Id));
            PluginContext.Log.Info("wallet-return-identity-probe " + Json.Write(
                new[] { past, pastReplay }));
            var kitchen = KitchenOrderIdentityTrace.Read(order.Id, () => operations.TryGetKitchenOrderByOrder(order));
            PluginContext.Log.Info("wallet-return-kitchen-identity-probe " + Json.Write(kitchen));
            ReturnBoundServiceTrace.Capture("ReturnIdentityProbeAfter", order.Id, operations, null, null, null, order);
            return past.LookupOutcome == "resolved" && pastReplay.LookupOutcome == "resolved" &&
                past.SnapshotErrorType == null && pastReplay.SnapshotErrorType == null
                ? "Два снимка исходных строк записаны в журнал. Кассовых операций не выполнялось."
                : "Не удалось прочитать исходные строки. Результат записан в журнал; кассовых операций не выполнялось.";
        }

        /// <summary>
        /// Reads register data with the default credentials and logs it before checking the result.
        /// Even a failed or non-CashRegisterResult reply is therefore recorded, and only afterwards
        /// does it throw.
        /// </summary>
        static void InspectFiscalDevice(Guid deviceId)
        {
            var operations = PluginContext.Operations;
            PostResult result = operations.GetCashRegisterData(
                operations.GetCashRegisterInfoById(deviceId), operations.GetDefaultCredentials());
            var fiscal = result as CashRegisterResult;
            PluginContext.Log.Info("wallet-fiscal-device-probe " + Json.Write(new FiscalView
            {
                DeviceId = deviceId,
                Utc = DateTime.UtcNow.ToString("O"),
                ResultType = result?.GetType().Name,
                Success = result?.Success,
                DocumentNumber = fiscal?.DocumentNumber?.ToString(),
                DocumentSign = fiscal?.DocumentSign,
                FnSerialNumber = fiscal?.FnSerialNumber,
                Session = fiscal?.Session?.ToString()
            }));
            if (fiscal == null || !fiscal.Success)
                throw new InvalidOperationException("ФР не подтвердил чтение фискального состояния");
        }

        public string Run()
        {
            // Exchange returns the previous value, so a second caller sees 1 and returns
            // immediately without touching the flag.
            if (Interlocked.Exchange(ref running, 1) == 1) return "SELFTEST уже идёт";
            try
            {
                var ok = "SELFTEST OK " + Scenario();
                PluginContext.Log.Info(ok);
                return ok;
            }
            catch (Exception error)
            {
                var fail = "SELFTEST FAIL " + error.Message;
                PluginContext.Log.Error(fail, error);
                return fail;
            }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        string Scenario()
        {
            // A non-null value describes a setup problem and fails the run with that text.
            var setup = Bonuses.SetupProblem();
            if (setup != null) throw new InvalidOperationException(setup);
            // The rules API is used when rules checkout is enabled, and the legacy identify call
            // otherwise; either way the card's balance appears in the result.
            var card = bonuses.Config.RulesCheckoutEnabled ? bonuses.Api.IdentifyRules(bonuses.Config.SelfTestCard) : bonuses.Api.Identify(bonuses.Config.SelfTestCard);
            // Flush returns how many outbox items are still unsent; any remaining item fails the
            // self-check.
            var remaining = bonuses.Outbox.Flush();
            if (remaining > 0) throw new InvalidOperationException($"очередь не досылается: недослано {remaining}");
            // The optional probe files each hold one GUID, and surrounding whitespace is trimmed.
            // A file that does not parse fails the whole run.
            var sourcePath = Path.Combine(directory, "selftest-return-order.txt");
            if (File.Exists(sourcePath))
            {
                if (!Guid.TryParse(File.ReadAllText(sourcePath).Trim(), out Guid sourceId))
                    throw new InvalidOperationException("некорректный ID заказа для чтения исходных строк");
                PluginContext.Log.Info(
                    InspectReturnIdentity(PluginContext.Operations.GetOrderById(sourceId)));
            }
            var devicePath = Path.Combine(directory, "selftest-fiscal-device.txt");
            if (File.Exists(devicePath))
            {
                if (!Guid.TryParse(File.ReadAllText(devicePath).Trim(), out Guid deviceId))
                    throw new InvalidOperationException("некорректный ID ФР для чтения состояния");
                InspectFiscalDevice(deviceId);
            }
            // Reached only when every check above passed.
            return $"тип оплаты настроен, карта найдена (баланс {card.Balance}), очередь пуста";
        }

        /// <summary>
        /// Logged shape of the fiscal probe. Numbers and session are kept as strings and Success is
        /// nullable, so values absent from the reply appear as null.
        /// </summary>
        [DataContract]
        sealed class FiscalView
        {
            [DataMember] public Guid DeviceId;
            [DataMember] public string Utc;
            [DataMember] public string ResultType;
            [DataMember] public bool? Success;
            [DataMember] public string DocumentNumber;
            [DataMember] public string DocumentSign;
            [DataMember] public string FnSerialNumber;
            [DataMember] public string Session;
        }
    }
}
