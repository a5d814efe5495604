/*
 * Adapts the cheque task processor interface so that a subclass only supplies the Before and After
 * hooks for ordinary cheque actions. Every other callback, including the correction, pay-in,
 * pay-out, report and session hooks, has an empty body or returns null, and IsPrimary reports
 * false.
 */
using Resto.Front.Api;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty {
    /// <summary>
    /// Базовый процессор чековых задач. Наследник обрабатывает только печать чека,
    /// остальные вызовы пустые. Процессор не основной (IsPrimary=false).
    /// </summary>
    internal abstract class ChequeTaskProcessorCompatibility : IChequeTaskProcessor
    {
        protected const string BeforeCallback = "BeforeDoChequeAction";
        protected const string AfterCallback = "AfterDoChequeAction";

        /// <summary>
        /// Before runs synchronously inside BeforeDoChequeAction with no exception handling here,
        /// so anything it throws reaches the caller of that interface method.
        /// </summary>
        protected abstract void Before(ChequeTask task, ICashRegisterInfo device, CashRegisterChequeExtensions extensions, IViewManager vm);
        /// <summary>
        /// After also receives the PostResult of the finished cheque action and the operation
        /// service, which the Before hook does not get.
        /// </summary>
        protected abstract void After(ChequeTask task, PostResult result, ICashRegisterInfo device, IOperationService os, IViewManager vm);

        public bool IsPrimary { get { return false; } }

        /// <summary>
        /// The result is always null whatever Before does, so a subclass cannot return a
        /// BeforeDoChequeActionResult through this path.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask task, ICashRegisterInfo device, CashRegisterChequeExtensions extensions, IViewManager vm) { Before(task, device, extensions, vm); return null; }
        public void AfterDoChequeAction(ChequeTask task, PostResult result, ICashRegisterInfo device, IOperationService os, IViewManager vm) { After(task, result, device, os, vm); }
        /// <summary>
        /// FFD 1.1 correction tasks are not forwarded to Before or After, so they bypass the
        /// subclass entirely.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask task, ICashRegisterInfo device, IViewManager vm) { return null; }
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask task, PostResult result, ICashRegisterInfo device, IOperationService os, IViewManager vm) { }
        public void BeforePayIn(ICashRegisterInfo device, decimal sum, bool closing, IUser user, IViewManager vm) { }
        /// <summary>
        /// sum is passed by reference but never assigned, so the requested pay-out amount passes
        /// through unchanged.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal available, ref decimal sum, bool closing, IUser user, IViewManager vm) { }
        public void BeforeZReport(ICashRegisterInfo device, decimal cash, IUser user, IViewManager vm) { }
        public void BeforeXReport(ICashRegisterInfo device, IUser user, IViewManager vm) { }
        public void BeforeOpenSession(ICashRegisterInfo device, IUser user, IViewManager vm) { }
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser user, IViewManager vm) { }
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager vm) { }
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager vm) { }
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager vm) { }
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager vm) { }
    }
}
