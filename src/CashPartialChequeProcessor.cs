/*
 * Hooks into each cheque task before and after printing. Before printing, the rules coordinator
 * first checks managed bank cheques and runs the cash partial checks only when that step returns
 * false; the fiscal witness records the cheque once those checks pass. After printing, the witness
 * records the result first, and the two confirmations follow. An error before printing is
 * rethrown. An error after printing is logged and shown in a popup instead. Refund cheques are
 * traced at enter, exit and rejection.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty
{
    /// <summary>
    /// Обработка кассовых чеков: до печати — проверки банковских чеков и частичных возвратов
    /// наличными по правилам, после печати — их подтверждение; каждый чек пишется в фискальный журнал.</summary>
    internal sealed class CashPartialChequeProcessor : ChequeTaskProcessorCompatibility
    {
        private readonly RuleCheckoutCoordinator rules;
        private readonly FiscalWitnessRecorder witness;

        public CashPartialChequeProcessor(RuleCheckoutCoordinator rules)
        {
            this.rules = rules;
            // Witness files go to a "fiscal-witness" folder under the outbox directory.
            var dir = System.IO.Path.Combine(Bonuses.OutboxDir(), "fiscal-witness");
            System.Action<string> warn = (message) => Resto.Front.Api.PluginContext.Log.Warn(message);
            // The witness gets the coordinator's ReturnOperation only when a coordinator was
            // given, and null otherwise.
            witness = new FiscalWitnessRecorder(dir, warn, rules == null ? null : rules.ReturnOperation);
        }

        protected override void Before(ChequeTask task, ICashRegisterInfo device, CashRegisterChequeExtensions extensions, IViewManager vm)
        {
            if (task.IsRefund)
            {
                rules.TraceReturn(BeforeCallback, "enter", task.OrderId, default, task, device.Id, default, default, extensions?.PastOrderId);
            }
            try
            {
                // A check that throws stops the witness record for that cheque, and the exception
                // is rethrown after tracing.
                if (!rules.BeforeManagedBankCheque(task, device.Id, extensions?.PastOrderId)) rules.BeforeCashPartial(task, device.Id, extensions?.PastOrderId);
                witness.Before(task, device?.Id, extensions?.PastOrderId);
            }
            catch (System.Exception reason)
            {
                rules.TraceReturn(BeforeCallback, "rejected", task.OrderId, default, task, device.Id, default, reason, extensions?.PastOrderId);
                throw;
            }
            finally
            {
                if (task.IsRefund)
                {
                    rules.TraceReturn(BeforeCallback, "exit", task.OrderId, default, task, device.Id, default, default, extensions?.PastOrderId);
                }
            }
        }

        protected override void After(ChequeTask task, Resto.Front.Api.Data.Device.Results.PostResult result,
                                      ICashRegisterInfo device, Resto.Front.Api.IOperationService os, IViewManager vm)
        {
            // The witness is written before any confirmation, so the result is recorded even when
            // a confirmation fails.
            witness.After(task, result, device?.Id);
            if (task.IsRefund)
            {
                ReturnBoundServiceTrace.Capture(AfterCallback, task.OrderId, os, task.Id, device.Id, result?.Success);
            }
            if (task.IsRefund) rules.TraceReturn(AfterCallback, "enter", task.OrderId, default, task, device.Id, result?.Success, null);
            try
            {
                rules.AfterManagedBankCheque(task, result, device.Id);
                // The print counts as successful only when a result exists and its Success is
                // true.
                rules.AfterCashPartial(task, device.Id, result != null && result.Success);
            }
            catch (System.Exception reason)
            {
                rules.TraceReturn(AfterCallback, "rejected", task.OrderId, default, task, device.Id, result?.Success, reason);
                Resto.Front.Api.PluginContext.Log.Warn("cash partial confirmation requires reconciliation: " + reason.GetType().Name);
                // The error is not rethrown. The cashier is warned not to repeat the return,
                // because its outcome has to be reconciled.
                vm.ShowErrorPopup("ZenraLor: результат возврата требует сверки. Не повторяйте возврат через кассу.", null);
            }
            finally
            {
                if (task.IsRefund) rules.TraceReturn(AfterCallback, "exit", task.OrderId, default, task, device.Id, result?.Success);
            }
        }
    }
}
