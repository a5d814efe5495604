// Stand-in of the POS front (see Program.cs): the closed-orders screen, where the cashier presses a
// plug-in's button on a closed order, and the cash register's state as the front reads it back
// from the register (the last fiscal document of Cheques.cs).
//   closed <caption>               press a closed-order-screen button on the current (closed) order
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Front
{
    public sealed partial class FrontHost
    {
        [Command("closed", "<caption>  press a closed-order-screen button on the current closed order")]
        private void ClosedButton(string caption)
        {
            var order = CurrentOrder();
            if (order.Status != OrderStatus.Closed) throw new InvalidOperationException("order " + order.Number + " is " + order.Status + ", not Closed");
            var press = closedOrderButtons.Named(caption);
            ShowScreen(new ClosedOrdersScreen());
            press((this, order, Register));
        }

        /// <summary>The register's fiscal state: its storage, the session and the last document printed.</summary>
        public PostResult GetCashRegisterData(ICashRegisterInfo cashRegister, ICredentials credentials)
        {
            if (cashRegister?.Id != Register.Id) throw new EntityNotFoundException("cash register " + cashRegister?.Id);
            lock (chequeTaskProcessors) return new CashRegisterResult { Success = true, FnSerialNumber = FnSerial, Session = 1, DocumentNumber = documents };
        }
    }

    internal sealed record ClosedOrdersScreen : IClosedOrdersScreen;
}
