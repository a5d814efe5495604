/*
 * Hooks and cashier commands for ZenraLor returns. Before-cheque and past-order-storno callbacks
 * check that a fiscal cheque or storno clone matches the return currently being invoked. The
 * button handlers choose quantities and confirm with the cashier while holding sync, run
 * ExecuteItemReturnCore outside the lock, and then show the outcome. Bank refunds follow a fixed
 * order: BeforeManagedBankCheque stores a fingerprint in bankBefore, AfterManagedBankCheque
 * compares against it and sets bankResult, and CompleteBankReturn consumes that result.
 * BlockConcurrentReturn and CanReturnSilently decide whether the POS's own removal or
 * payment-return actions may touch an order that has a ZenraLor return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using ZenraLor.Loyalty.Core;
using PosData = Resto.Front.Api.Data;
using Device = Resto.Front.Api.Data.Device;
using Orders = Resto.Front.Api.Data.Orders;

namespace ZenraLor.Loyalty
{
    internal sealed partial class RuleCheckoutCoordinator
    {
        /// <summary>
        /// Checks a fiscal cheque task against the item return being invoked. It returns false when
        /// no item return is invoking and true when the cheque matches. Otherwise it fails through
        /// Need.
        /// </summary>
        private bool BeforeOwnedItemCheque(Device.Tasks.ChequeTask task, Guid device, Guid? original)
        {
            // An external item return must never produce a fiscal cheque; its return record is
            // recorded as a failed observation and rejected before the throw, so the durable record
            // reflects the failure even though the cheque is aborted.
            if (invokingExternalItems.HasValue)
            {
                var externalReturnId = invokingExternalItems.Value;
                externalObservationFailures.Add(externalReturnId);
                ItemReturns.RejectExternalObservation(externalReturnId);
                throw new CheckoutAdapterException("item_return_external_fiscal_task_unexpected");
            }

            if (!invokingItems.HasValue)
            {
                return false;
            }

            var record = ItemReturns.Read(invokingItems.Value);
            // The cheque must belong to a clone order, not the original. The record's original
            // must be bound and equal the hook's original, task.OrderId must differ from it, and
            // an empty device id is refused.
            Need(
                record.Stage == "invoking" && record.OriginalBound && original == record.Order && task.OrderId != record.Order && device != Guid.Empty,
                "item_return_original_binding_required");
            // A null Bank in the prepared spec means a cash refund. Otherwise the cheque must be a
            // bank task on the device named in the spec.
            var expectedBank = Json.Read<ReturnPrepare>(record.Prepare).Bank;
            var operation = ReturnOperation(task, device);
            if (expectedBank == null)
            {
                NativeCashReturn.RequireCashTask(task, operation);
            }
            else
            {
                NativeCashReturn.RequireBankTask(task, operation);
                Need(expectedBank.DeviceId == device.ToString(), "return_bank_device_mismatch");
            }
            // Totals must match exactly: rows with cash 100 and 50 require a ResultSum of 150.
            Need(
                task.ResultSum == record.Rows.Sum(x => x.Cash),
                "item_return_cheque_total_mismatch");
            // Each row must match exactly one sale by product, by its single order item id
            // (row.Line parsed as a Guid), by quantity and by sum. The sale count must equal the
            // row count, so extra or merged sales fail.
            Need(
                task.Sales.Count == record.Rows.Length &&
                record.Rows.All(row => task.Sales.Count(s =>
                    s.ProductId == row.Product &&
                    s.OrderItemIds != null && s.OrderItemIds.Count == 1 && s.OrderItemIds[0] == Guid.Parse(row.Line) && s.Amount == row.Quantity &&
                    s.Sum == row.Cash) == 1),
                "item_return_cheque_rows_mismatch");
            return true;
        }

        /// <summary>
        /// Decides whether a storno of a past order belongs to an item return. External returns are
        /// checked first, and orders without an item return give false, so the storno is not
        /// claimed here.
        /// </summary>
        private bool HandledItemPast(Orders.StornedPastOrderInfo info)
        {
            if (HandledExternalItemPast(info))
            {
                return true;
            }

            var original = info.PastOrderInfo?.OrderId;
            if (!original.HasValue || !HasItemReturn(original.Value))
            {
                return false;
            }

            Need(
                info.StornoOrderInfo != null &&
                    info.StornoOrderInfo.OrderId != Guid.Empty &&
                    info.StornoOrderInfo.OrderId != original,
                "item_return_original_binding_required");
            // SingleOrDefault throws if more than one record for this original is invoking, so
            // that case fails as well.
            var records = ItemReturns.All().Where(r => r.Order == original.Value).ToArray();
            // A return still invoking may already have written this clone's id into its proof, so
            // either an invoking record or a proof naming this clone accounts for it.
            Need(
                records.SingleOrDefault(r => r.Stage == "invoking") != null ||
                records.Any(r => r.Proof?.FrontOrderId == info.StornoOrderInfo.OrderId.ToString()),
                "item_return_unexpected_native_clone");
            return true;
        }

        /// <summary>
        /// Full return of what remains of a past order. Each settlement line id maps to its full
        /// settled quantity, read to 3 decimals, as the cumulative target handed to
        /// ExecuteItemReturnCore.
        /// </summary>
        public void ManagedPastFullReturn(Guid id, IViewManager vm)
        {
            // Wait(0) takes the shared returnCommand without blocking, so a second press during
            // any return command is refused rather than queued. The finally releases it on every
            // path after the take, early returns included.
            if (!returnCommand.Wait(0))
            {
                vm.ShowErrorPopup("ZenraLor: возврат уже выполняется.");
                return;
            }
            try
            {
                Dictionary<string, decimal> quantities;
                lock (sync)
                {
                    var (plan, _, _) = ItemReturnContext(id);
                    quantities = plan.Settlement().Lines.ToDictionary(
                        x => x.LineId,
                        x => RuleDecimal.Read(x.Quantity, 3),
                        StringComparer.Ordinal);
                    // The confirmation runs inside the lock, so cancelling leaves no state
                    // changed.
                    if (!vm.ShowYesNoPopup(
                            "Возврат ZenraLor",
                            "Вернуть оставшуюся оплату выбранного заказа?",
                            "Вернуть",
                            "Отмена"))
                    {
                        return;
                    }
                }

                // Execution runs outside sync; the result popup then reads the records under the
                // lock again.
                ExecuteItemReturnCore(id, quantities);
                lock (sync)
                {
                    ShowItemReturnResult(id, vm);
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged; the cashier is told to check the state
                // through this button instead of paying again.
                PluginContext.Log.Warn("past managed return: " + ex.GetType().Name);
                vm.ShowErrorPopup("ZenraLor: возврат не подтверждён. Проверьте состояние через эту кнопку; повторная выплата не требуется.");
            }
            finally
            {
                returnCommand.Release();
            }
        }

        /// <summary>
        /// Handler for the item return button. It resumes or recovers an unfinished return for the
        /// order if one exists; otherwise it asks for an amount per line and starts a new partial
        /// return.
        /// </summary>
        public void ItemReturnButton(Guid id, IViewManager vm)
        {
            if (!returnCommand.Wait(0))
            {
                vm.ShowErrorPopup("ZenraLor: возврат уже выполняется.");
                return;
            }
            try
            {
                OwnedItemReturn.Record active;
                lock (sync)
                {
                    // SingleOrDefault throws if two unfinished returns exist for the order, which
                    // ends in the catch below.
                    active = ItemReturns.All().SingleOrDefault(
                        x => x.Order == id && x.Stage != "completed" && x.Stage != "rejected");
                }
                if (active != null)
                {
                    // Preparing or prepared returns resume through ExecuteItemReturnCore with null
                    // quantities instead of a new selection. Any other unfinished stage goes to
                    // RecoverItemReturn.
                    if (active.Stage is "preparing" or "prepared")
                    {
                        if (!vm.ShowYesNoPopup("Возврат ZenraLor", "Продолжить подготовленный возврат?", "Продолжить", "Отмена"))
                        {
                            return;
                        }
                        ExecuteItemReturnCore(id, null);
                    }
                    else
                    {
                        lock (sync)
                        {
                            RecoverItemReturn(ItemReturns.Read(active.Id));
                        }
                    }
                    lock (sync)
                    {
                        ShowItemReturnResult(id, vm);
                    }
                    return;
                }
                (RuleCheckoutPlan Plan, RuleOrderState State, ItemReturnSource Source) context;
                Dictionary<string, decimal> quantities;
                lock (sync)
                {
                    context = ItemReturnContext(id);
                    // The last refund's cumulative body gives the quantity already returned per
                    // line. With no refunds yet, every line counts as nothing returned.
                    var cumulative = context.State.Refunds.LastOrDefault()?.Body.Cumulative;
                    quantities = new Dictionary<string, decimal>();
                    var selectedAny = false;
                    foreach (var row in context.Plan.Settlement().Lines)
                    {
                        var returned = cumulative == null ? decimal.Zero :
                            RuleDecimal.Read(cumulative.Lines.Single(x => x.LineId == row.LineId).ReturnedQuantity, 3);
                        // Example: settled 3 and returned 1 leave 2 remaining; entering 1 stores
                        // 2, because the values are cumulative totals, not deltas.
                        var remaining = RuleDecimal.Read(row.Quantity, 3) - returned;
                        if (remaining == decimal.Zero)
                        {
                            continue;
                        }
                        selectedAny = true;
                        var name = context.Source.Rows.Single(x => x.Id.ToString() == row.LineId).Name;
                        var result = vm.ShowExtendedInputDialog(
                            "Частичный возврат ZenraLor",
                            name + " · осталось " + remaining + "\nКоличество к возврату (0 — пропустить):",
                            new ExtendedInputDialogSettings
                            {
                                NumericInputMode = NumericInputMode.Decimal,
                                TabTitleNumericString = "Количество"
                            }) as PosData.View.StringInputDialogResult;
                        // A null result abandons the whole selection, including lines already
                        // answered.
                        if (result == null)
                        {
                            return;
                        }
                        // Zero or a negative entry skips the line; any entry above remaining fails
                        // Need.
                        var amount = RuleDecimal.Read(result.Result, 3);
                        Need(amount <= remaining, "item_return_quantity_exceeded");
                        if (amount > decimal.Zero)
                        {
                            quantities.Add(row.LineId, returned + amount);
                        }
                    }
                    // If selectedAny is false, every line is already fully returned, so only the
                    // status popup appears. If quantities is empty, the cashier skipped every line
                    // and nothing happens.
                    if (!selectedAny)
                    {
                        ShowItemReturnResult(id, vm);
                        return;
                    }
                    if (quantities.Count == 0)
                    {
                        return;
                    }
                    var checkedRecord = BuildItemReturn(id, quantities);
                    // The built record supplies the prompt's totals. External returns only restore
                    // bonuses; others say cash or bank card depending on whether the prepared spec
                    // has a Bank entry.
                    var prompt = OwnedItemReturn.IsExternal(checkedRecord)
                        ? "Восстановить " + PosApi.Money(checkedRecord.Rows.Sum(x => x.Bonus)) + " бонусов?\n" +
                            "Без списания продуктов."
                        : (Json.Read<ReturnPrepare>(checkedRecord.Prepare).Bank == null ? "Вернуть наличными " : "Вернуть на банковскую карту ") +
                            PosApi.Money(checkedRecord.Rows.Sum(x => x.Cash)) + " ₽ и восстановить " +
                            PosApi.Money(checkedRecord.Rows.Sum(x => x.Bonus)) + " бонусов?\n" +
                            "Без списания продуктов.";
                    if (!vm.ShowYesNoPopup(
                            "Подтвердить частичный возврат",
                            prompt,
                            "Вернуть",
                            "Отмена"))
                    {
                        return;
                    }
                }

                ExecuteItemReturnCore(id, quantities);
                lock (sync)
                {
                    ShowItemReturnResult(id, vm);
                }
            }
            catch (Exception ex)
            {
                // For CheckoutAdapterException the reason code is logged; for other exceptions,
                // the message.
                PluginContext.Log.Warn("item return: " + (ex is CheckoutAdapterException cx ? cx.Reason : ex.Message));
                vm.ShowErrorPopup("ZenraLor: возврат не подтверждён. Проверьте состояние через эту кнопку; не повторяйте выплату штатным возвратом кассы.");
            }
            finally
            {
                returnCommand.Release();
            }
        }

        /// <summary>
        /// Any record for the order that is neither completed nor rejected shows the pending text
        /// instead of the confirmed one.
        /// </summary>
        private void ShowItemReturnResult(Guid id, IViewManager vm)
        {
            var pending = ItemReturns.All().Any(x => x.Order == id && x.Stage != "completed" && x.Stage != "rejected");
            vm.ShowOkPopup(
                "ZenraLor",
                pending
                    ? "Результат возврата проверяется. Бонусы обновятся после подтверждения кассы. Повторная выплата не требуется."
                    : "Возврат подтверждён. Списанные бонусы восстановлены, начисление за возвращённые блюда отменено.");
        }

        private BankReturnIdentity BankIdentity(Orders.IOrder order, ManagedReturnPayments payments) =>
            BankIdentity(order.Id, payments);

        /// <summary>
        /// Builds the identity a bank refund is bound to, or returns null for non-bank payments.
        /// The bank point of sale must have a current session on its own cash register, and the
        /// original past order must exist and be neither storned nor deleted.
        /// </summary>
        private BankReturnIdentity BankIdentity(Guid original, ManagedReturnPayments payments)
        {
            if (!payments.IsBank)
            {
                return null;
            }
            var ops = PluginContext.Operations;
            // Single throws unless exactly one host point of sale has this id.
            var pos = ops.GetHostTerminalPointsOfSale().Single(p => p.Id == payments.Bank.PointOfSale);
            var session = ops.TryGetCafeSessionByCashRegister(pos.CashRegister);
            var past = ops.GetPastOrder(original);
            Need(session != null && session.Id != Guid.Empty && session.CashRegister?.Id == pos.CashRegister.Id && past != null && past.OrderId == original && !past.Storned && !past.Deleted, "return_bank_current_session_required");
            // Every frozen payment must be on that same point of sale.
            Need(payments.Frozen().All(p => p.PointOfSale == pos.Id.ToString()), "return_bank_pos_mismatch");
            return new BankReturnIdentity
            {
                OrderId = original.ToString(),
                TerminalId = ops.GetHostTerminal().Id.ToString(),
                DeviceId = pos.CashRegister.Id.ToString(),
                SessionId = session.Id.ToString(),
                Payments = payments.Frozen()
            };
        }

        /// <summary>
        /// Claims a refund cheque for the bank return being invoked; false means bankBinding did
        /// not match this task. A claimed cheque must be a plain card refund: exactly one card
        /// payment, no cash, prepayment, credit, consideration or rounding, and a total equal to
        /// the invoked bank amount.
        /// </summary>
        public bool BeforeManagedBankCheque(Device.Tasks.ChequeTask task, Guid device, Guid? pastOrder)
        {
            lock (sync)
            {
                if (invokingBank == null || task == null || !bankBinding.Before(task.OrderId, pastOrder, device, task.Id))
                {
                    return false;
                }
                Need(bankBinding.BeforeCount == 1 && device.ToString() == invokingBank.DeviceId && task != null && task.Id != null && task.Id != Guid.Empty && task.OrderId != Guid.Empty && task.IsRefund && !task.IsCancellation && ChequeOperationKind.Buy(task, ReturnOperation(task, device)) == false && !task.IsPaymentTypeFastReplacement && task.PrepaymentIds != null && task.PrepaymentIds.Count == 0 && task.PrepaymentSum == decimal.Zero && task.CreditSum == decimal.Zero && task.ConsiderationSum == decimal.Zero && (task.RoundSum == null || task.RoundSum == decimal.Zero) && task.Sales != null && task.Sales.Count > 0 && task.CardPayments != null && task.CardPayments.Count == 1 && task.CardPayments.All(p => p != null) && task.CashPayment == decimal.Zero && PosApi.Money(task.ResultSum) == invokingBank.Payments.Single(p => p.Kind == "bank").Amount && task.CardPayments.Sum(p => p.Sum) == task.ResultSum, "return_bank_cheque_mismatch");
                // The fingerprint plus the card sum is kept so AfterManagedBankCheque can confirm
                // the same cheque reached the device.
                bankBefore = NativeCashReturn.ReturnFingerprint(task, ReturnOperation(task, device)) + "|" + PosApi.Money(task.CardPayments.Single().Sum);
                return true;
            }
        }

        /// <summary>
        /// Counterpart of BeforeManagedBankCheque. It records the fiscal outcome only when the
        /// cheque is unchanged since the before hook.
        /// </summary>
        public void AfterManagedBankCheque(Device.Tasks.ChequeTask task, Device.Results.PostResult result, Guid device)
        {
            lock (sync)
            {
                if (invokingBank == null || task == null || !bankBinding.After(task.OrderId, device, task.Id))
                {
                    return;
                }
                // Any drift clears bankResult: a binding that is not exact, a different card
                // payment shape or device, or a changed fingerprint. CompleteBankReturn then fails
                // with return_bank_fiscal_result_missing.
                if (!bankBinding.Exact || task == null || task.CardPayments == null || task.CardPayments.Count != 1 || task.CardPayments[0] == null || device.ToString() != invokingBank.DeviceId || bankBefore != NativeCashReturn.ReturnFingerprint(task, ReturnOperation(task, device)) + "|" + PosApi.Money(task.CardPayments.Single().Sum))
                {
                    bankResult = null;
                    return;
                }
                // FiscalSuccess is true only for a successful CashRegisterResult; other result
                // types count as not fiscalised.
                bankResult = new BankReturnResult
                {
                    TaskId = task.Id.ToString(),
                    TaskOrderId = task.OrderId.ToString(), DeviceId = device.ToString(),
                    BankAmount = PosApi.Money(task.CardPayments.Single().Sum),
                    CashAmount = PosApi.Money(task.CashPayment),
                    FiscalSuccess = result is Device.Results.CashRegisterResult && result.Success
                };
            }
        }

        /// <summary>
        /// Returns null for cash specs. For bank specs it takes bankResult from
        /// AfterManagedBankCheque, marks it NormalReturn, validates it against the clone order id
        /// and returns that same object.
        /// </summary>
        private BankReturnResult CompleteBankReturn(Orders.IOrder original, Orders.IOrder clone, ReturnPrepare spec)
        {
            if (spec.Bank == null)
            {
                return null;
            }
            Need(bankBinding.Exact && bankResult != null, "return_bank_fiscal_result_missing");
            bankResult.NormalReturn = true;
            ManagedBankReturn.ValidateCompletion(
                spec, new ReturnComplete { FrontOrderId = clone.Id.ToString(), BankResult = bankResult });
            return bankResult;
        }

        /// <summary>
        /// Guard run before an order is removed or storned; every refusal throws to cancel the
        /// action.
        /// </summary>
        private void BlockConcurrentReturn(Guid orderId)
        {
            lock (sync)
            {
                // Staff-initiated removal or storno is blocked while any ZenraLor return for the
                // order is unreconciled or partial.
                Need(!PendingSubset(orderId), "subset_requires_reconciliation");
                Need(!HasItemReturn(orderId), "item_return_use_remaining_items");
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                // BlocksRemoval is told whether the order is still open, meaning it was found and
                // is not Closed.
                if (CashJournal.BlocksRemoval(orderId, order != null && order.Status != Orders.OrderStatus.Closed))
                {
                    throw new OperationCanceledException("ZenraLor: исход возврата требует сверки; удаление отменено.");
                }
                var managed = managedReturns.Read(orderId);
                // Closed orders and managed returns not yet compensated may only be reversed by
                // the ZenraLor return currently being invoked for that same order.
                if ((order != null && order.Status == Orders.OrderStatus.Closed || managed != null && managed.Stage != "compensated") &&
                    (invokingReturn != orderId))
                {
                    throw new OperationCanceledException("Для этого заказа используйте полный возврат ZenraLor; частичный возврат не поддерживается.");
                }
            }
        }

        /// <summary>
        /// True only for the bonus payment of the managed return being invoked for this order. The
        /// record must be at stage invoking with Bonus set, the payment type must equal the
        /// prepared one, and the sum must equal ClosedBonus exactly.
        /// </summary>
        public bool CanReturnSilently(Guid? orderId, decimal sum, Guid paymentTypeId)
        {
            lock (sync)
            {
                if (!orderId.HasValue || invokingReturn != orderId)
                {
                    return false;
                }
                var managed = managedReturns.Read(orderId.Value);
                return managed != null && managed.Bonus && managed.Stage == "invoking" &&
                    Json.Read<ReturnPrepare>(managed.Prepare).PaymentTypeId == paymentTypeId.ToString() &&
                    sum == ClosedBonus(orderId.Value);
            }
        }
    }
}
