// Stand-in of the POS front (see Program.cs): the SDK members it does not support yet. Each throws
// NotSupportedException naming the member and the jobs that need it. An issue that implements one
// moves it from here into the file of its area.
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Orders.Preorders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Front
{
    public sealed partial class FrontHost
    {
        private static NotSupportedException Pending(string member, string jobs)
        {
            return new NotSupportedException("the front stand-in does not support " + member + " yet (" + jobs + ")");
        }

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) { throw Pending("TryGetCafeSessionByCashRegister", "cash register and cheque tasks"); }
        public PostResult GetCashRegisterData(ICashRegisterInfo cashRegister, ICredentials credentials) { throw Pending("GetCashRegisterData", "cash register and cheque tasks"); }
        public PastOrder GetPastOrder(Guid orderId) { throw Pending("GetPastOrder", "past orders"); }
        public void ChangePaymentItemSum(decimal sum, decimal discountSum, decimal sumToProcess, IPaymentItem paymentItem, IOrder order, ICredentials credentials) { throw Pending("ChangePaymentItemSum", "payments processing"); }
        public void PayOrder(IOrder order, bool option1, ICredentials credentials, ChequeAdditionalInfo chequeInfo) { throw Pending("PayOrder", "payments processing"); }
        public IOrder StornoOrder(IOrder order, ICredentials credentials) { throw Pending("StornoOrder", "storno"); }
        public void StornoPastOrder(PastOrder order, IPaymentType paymentType, IRemovalType removalType, IRestaurantSection section, IOrderType orderType, ICredentials credentials, object option1, TaxationSystem? taxationSystem, object option2) { throw Pending("StornoPastOrder", "past orders and storno"); }
        public IEnumerable<IRemovalType> GetActiveRemovalTypes() { throw Pending("GetActiveRemovalTypes", "deletions"); }
        public IEnumerable<IRemovalType> GetRemovalTypesToStornoPastOrderItems() { throw Pending("GetRemovalTypesToStornoPastOrderItems", "past orders and storno"); }
        public IEnumerable<IPaymentType> GetPaymentTypesToStornoPastOrderItems() { throw Pending("GetPaymentTypesToStornoPastOrderItems", "past orders and storno"); }
        public IEnumerable<TaxationSystem> GetTaxationSystemsToStornoPastOrderItems() { throw Pending("GetTaxationSystemsToStornoPastOrderItems", "past orders and storno"); }
    }
}
