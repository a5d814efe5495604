// Stand-in of the host SDK Resto.Front.Api (fiscal devices, cheque tasks and their results), for
// building and running the plug-in here. Only the members src/ reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Devices
{
    /// <summary>Called by the front before and after each fiscal register action.</summary>
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask task, ICashRegisterInfo device, CashRegisterChequeExtensions extensions, IViewManager vm);
        void AfterDoChequeAction(ChequeTask task, PostResult result, ICashRegisterInfo device, IOperationService os, IViewManager vm);
        BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask task, ICashRegisterInfo device, IViewManager vm);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask task, PostResult result, ICashRegisterInfo device, IOperationService os, IViewManager vm);
        void BeforePayIn(ICashRegisterInfo device, decimal sum, bool closing, IUser user, IViewManager vm);
        void BeforePayOut(ICashRegisterInfo device, decimal available, ref decimal sum, bool closing, IUser user, IViewManager vm);
        void BeforeZReport(ICashRegisterInfo device, decimal cash, IUser user, IViewManager vm);
        void BeforeXReport(ICashRegisterInfo device, IUser user, IViewManager vm);
        void BeforeOpenSession(ICashRegisterInfo device, IUser user, IViewManager vm);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser user, IViewManager vm);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager vm);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager vm);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager vm);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager vm);
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface IReceiptPrinter { }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    // Values are those of fiscal tag 1054 (ChequeOperationKind reads the tag into this enum):
    // 1 income, 2 income return, 3 outgo, 4 outgo return. Callers use several names for the
    // refund of a sale: ChequeOperationKind.Buy accepts only IncomeReturn/OutgoReturn as refunds
    // and refund checks need Buy == false; PreviewReturnPolicy proves a refund cheque as Return,
    // RuleCheckoutCoordinator.ReturnOperation as Correction, and FiscalWitnessRecorder re-renders
    // a refund cheque as Sell and requires the fingerprint of the earlier proof. So Return,
    // Correction and Sell share IncomeReturn's value. Income is the fourth known operation that
    // ChequeOperationKind's checks speak of ("the other two", "the income kinds").
    public enum CorrectionDocumentType
    {
        Income = 1,
        IncomeReturn = 2,
        Return = IncomeReturn,
        Correction = IncomeReturn,
        Sell = IncomeReturn,
        Outgo = 3,
        OutgoReturn = 4,
    }

    public class CashRegisterTask
    {
        public Guid? Id { get; set; }
    }

    public class BillTask : CashRegisterTask
    {
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
        public decimal ResultSum { get; set; }
        public decimal PrepaymentSum { get; set; }
        public List<ChequeSale> Sales { get; set; }
    }

    /// <summary>A cheque to print on a fiscal register.</summary>
    public class ChequeTask : BillTask
    {
        public bool IsProductRefund { get; set; }
        public bool IsPaymentTypeFastReplacement { get; set; }
        public decimal CashPayment { get; set; }
        public decimal CreditSum { get; set; }
        public decimal ConsiderationSum { get; set; }
        public decimal? RoundSum { get; set; }
        public List<Guid> PrepaymentIds { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; }
        public List<FiscalTag> FiscalTags { get; set; }
    }

    public class Ffd11CorrectionTask : CashRegisterTask { }

    public sealed class ChequeSale
    {
        public Guid ProductId { get; set; }
        public List<Guid> OrderItemIds { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
    }

    public sealed class ChequeCardPayment
    {
        public decimal Sum { get; set; }
    }

    public sealed class FiscalTag
    {
        public int Code { get; set; }
        public string Value { get; set; }
    }

    /// <summary>What the front tells a cheque task processor with the cheque.</summary>
    public sealed class CashRegisterChequeExtensions
    {
        /// <summary>For the refund cheque of a past-order storno: the past order.</summary>
        public Guid? PastOrderId { get; set; }
    }

    /// <summary>A processor returns null to leave the cheque as it is.</summary>
    public sealed class BeforeDoChequeActionResult { }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
        public bool Success { get; set; }
    }

    public class OkResult : PostResult { }

    public class CashRegisterResult : PostResult
    {
        public int? DocumentNumber { get; set; }
        public string DocumentSign { get; set; }
        public string FnSerialNumber { get; set; }
        public int? Session { get; set; }
        public int? SaleNumber { get; set; }
    }
}
