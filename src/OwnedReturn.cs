/*
 * Checks a past order against a stored return record and trims it down to the selected lines, then
 * storno-s it through the front API. It also holds one checkout on a live order under a lock stamp
 * before payment. For returns, ExecuteCandidate fetches the past order, ValidateSource checks
 * tenders and metadata, and Project clips item quantities and sums before StornoPastOrder runs.
 * For checkout, WithLockedOrder writes the attempt id under LockKey and hands a Locked to the
 * caller. The caller must call Verify before Pay.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace ZenraLor.Loyalty
{
public static class OriginalPastOrderSelection
{
/// <summary>
/// Id names a source item line. Quantity and Cash are the amounts to return from it. The Source*
/// fields are carried from the record and are not read by Project.
/// </summary>
public sealed class Row { public Guid Id, Product; public Guid? Size; public decimal Quantity, Cash; public string Kind; public decimal SourceQuantity, SourceGross, SourceNet; public decimal? SourcePrice; }
/// <summary>
/// Every check runs before any item is changed, because ToArray forces all lookups first. A failed
/// Need therefore leaves source untouched. On success, source itself is changed and returned.
/// </summary>
public static PastOrder Project(PastOrder source, Guid original, Row[] wanted)
{
Need(source != null && original != Guid.Empty && source.OrderId == original && !source.Deleted && !source.Storned, "original_return_source_invalid");
Need(source.Items != null && source.Items.Count > 0 && source.Items.Count <= 1000 && source.Items.All(x => x != null && x.Id != Guid.Empty) && source.Items.Select(x => x.Id).Distinct().Count() == source.Items.Count, "original_return_rows_ambiguous");
// Quantities may have at most three decimals and cash at most two, so 1.2345 or 0.005 is rejected.
Need(wanted != null && wanted.Length > 0 && wanted.Length <= 1000 && wanted.All(x => x != null && x.Id != Guid.Empty && x.Quantity > 0 && x.Cash > 0 && decimal.Round(x.Quantity, 3) == x.Quantity && decimal.Round(x.Cash, 2) == x.Cash) && wanted.Select(x => x.Id).Distinct().Count() == wanted.Length, "original_return_selection_invalid");
var selected = wanted.Select(row => {
var live = source.Items.SingleOrDefault(x => x.Id == row.Id);
Need(live != null && live.Amount >= row.Quantity && live.SumWithDiscounts >= row.Cash, "original_return_selection_out_of_bounds");
Need(live.PayableAmount >= 0 && live.PayableAmount <= live.Amount, "original_return_payable_out_of_bounds");
// A partial return is allowed only when the whole line is payable. Otherwise there is no rule for
// how to split PayableAmount.
Need(live.Amount == row.Quantity || live.PayableAmount == live.Amount, "original_return_payable_allocation_ambiguous");
return (live, row);
}).ToArray();
// Example: Amount 3, PayableAmount 3, returning 1 gives Amount 1 and PayableAmount 1. Example:
// Amount 3, PayableAmount 2, returning all 3 keeps PayableAmount 2.
foreach (var pair in selected) { if (pair.live.PayableAmount == pair.live.Amount) pair.live.PayableAmount = pair.row.Quantity; pair.live.Amount = pair.row.Quantity; pair.live.SumWithDiscounts = pair.row.Cash; }
// Items are kept by reference, so only the exact objects matched above survive, in their original
// order.
source.Items = source.Items.Where(item => selected.Any(pair => object.ReferenceEquals(item, pair.live))).ToList();
return source;
}
/// <summary>
/// Returns the projected order only if tenders, section, order type and line identities still match
/// what the record captured.
/// </summary>
internal static PastOrder ValidateSource(PastOrder source, ZenraLor.Loyalty.Core.OwnedItemReturn.Record record)
{
	var external = ZenraLor.Loyalty.Core.Json.Read<ZenraLor.Loyalty.Core.ReturnPrepare>(record.Prepare).External;
	if (external != null)
	{
		// For an external return, there must be one or two distinct tenders. Exactly one must be
		// External, and any other must be Cash with a zero sum.
		Need(source != null && source.Payments != null && source.Payments.Count >= 1 && source.Payments.Count <= 2 && source.Payments.All(p => p != null && !p.IsPrepay && !p.IsDonation && p.PaymentType != null && p.PaymentType.Id != Guid.Empty) && source.Payments.Select(p => p.PaymentType.Id).Distinct().Count() == source.Payments.Count && source.Payments.Count(p => p.PaymentType.Kind == PaymentTypeKind.External) == 1 && source.Payments.All(p => p.PaymentType.Kind == PaymentTypeKind.External || (p.PaymentType.Kind == PaymentTypeKind.Cash && p.Sum == 0)), "original_return_external_tender_changed");
		var tender = source.Payments.Single(p => p.PaymentType.Kind == PaymentTypeKind.External);
		// The external tender must be the same payment type as the prepared one, and its sum must
		// equal the prepared bonus amount exactly.
		Need(tender != null && !tender.IsPrepay && !tender.IsDonation && tender.PaymentType != null && tender.PaymentType.Kind == PaymentTypeKind.External && tender.PaymentType.Id.ToString() == external.PaymentTypeId && tender.PaymentType.FiscalizeAsDiscount && !tender.PaymentType.ProcessAsDiscount && tender.Sum == ZenraLor.Loyalty.Core.PosApi.ParseMoney(external.OriginalBonusAmount), "original_return_external_tender_changed");
	}
	// Cash per row comes from NativeAmount, not from the row as stored.
	var rows = record.Rows.Select(x => new Row { Id = Guid.Parse(x.Line), Product = x.Product, Size = x.Size, Kind = x.Kind, SourceQuantity = x.SourceQuantity, SourceGross = x.SourceGross, SourceNet = x.SourceNet, SourcePrice = x.SourcePrice, Quantity = x.Quantity, Cash = ZenraLor.Loyalty.Core.OwnedItemReturn.NativeAmount(record, x) }).ToArray();
	var filtered = Project(source, record.Order, rows);
	// Each remaining item needs exactly one record row with the same line id, product, size and
	// main/modifier kind. The first item must be a main dish.
	Need(filtered.RestaurantSection?.Id == record.Section && filtered.OrderType?.Id == record.OrderType && filtered.Items[0].IsMainDish && filtered.Items.All(x => x.Product != null && record.Rows.Count(r => r.Product == x.Product.Id && r.Size == x.ProductSize?.Id && x.IsMainDish == (r.Kind != "modifier") && r.Line == x.Id.ToString()) == 1), "original_return_metadata_changed");
		return filtered;
}
internal static void ExecuteCandidate(IOperationService operations, ZenraLor.Loyalty.Core.OwnedItemReturn.Record record)
{
	// Runs only for a record at the "invoking" stage with an acknowledged prepare.
	Need(record != null && record.Stage == "invoking" && record.PrepareAck != null && record.Order != Guid.Empty && record.Id != Guid.Empty && record.Rows != null, "original_return_reservation_required");
	var source = ValidateSource(operations.GetPastOrder(record.Order), record);
	var bank = ZenraLor.Loyalty.Core.Json.Read<ZenraLor.Loyalty.Core.ReturnPrepare>(record.Prepare).Bank != null;
	var external = ZenraLor.Loyalty.Core.OwnedItemReturn.IsExternal(record);
	// Single throws when no storno payment type, or more than one, matches the record's id and
	// kind. The kind required is a bonus type for external returns, a card or credit type for bank
	// returns, and cash otherwise.
	var tender = operations.GetPaymentTypesToStornoPastOrderItems().Single(x => x.Id == record.PaymentType && (external ? Bonuses.IsOurs(x) && x.FiscalizeAsDiscount && !x.ProcessAsDiscount : bank ? x.Kind == PaymentTypeKind.Card || x.Kind == PaymentTypeKind.CreditAccount || x.Kind == PaymentTypeKind.CreditCard : x.Kind == PaymentTypeKind.Cash));
	var removalType = operations.GetRemovalTypesToStornoPastOrderItems().Single(x => x.Id == record.RemovalType && x.WriteoffType == WriteoffType.None);
	var taxation = operations.GetTaxationSystemsToStornoPastOrderItems().ToArray();
	// Zero taxation systems passes null. One is passed through. More than one fails rather than
	// guessing.
	Need(taxation.Length <= 1, "original_return_taxation_ambiguous");
	operations.StornoPastOrder(source, tender, removalType, source.RestaurantSection, source.OrderType, operations.GetDefaultCredentials(), null, taxation.Length == 1 ? taxation[0] : (TaxationSystem?)null, null);
}
/// <summary>
/// Every failure surfaces as InvalidOperationException whose message is the code.
/// </summary>
static void Need(bool ready, string code) { if (!ready) throw new InvalidOperationException(code); }
}
sealed class OwnedFrontCheckout : ZenraLor.Loyalty.Core.IOwnedCheckoutNative
{
/// <summary>
/// The order external-data key that carries the attempt id while the order is held.
/// </summary>
const string LockKey = "zenralor.rules.owned-lock";
/// <summary>
/// revision is the order revision this checkout was built for. WithLockedOrder refuses any other
/// revision.
/// </summary>
readonly IOperationService operations; readonly ICredentials credentials; readonly ChequeAdditionalInfo cheque; readonly int revision; readonly Action<IOperationService, IOrder> finalVerification;
readonly Action<IOperationService, IOrder, Action> paymentScope;
/// <summary>
/// Optional. When given, it is called before the caller's operation, and the Action it returns
/// undoes that preparation on failure.
/// </summary>
readonly Func<IOperationService, IOrder, Action> preparePayments;
/// <summary>
/// Optional. It is called on any failure with the verified order, or else a fresh read of the
/// order.
/// </summary>
readonly Action<IOperationService, IOrder> uncertain;
public OwnedFrontCheckout(IOperationService operations, ICredentials credentials, int revision, ChequeAdditionalInfo cheque, Action<IOperationService, IOrder> finalVerification, Action<IOperationService, IOrder, Action> paymentScope = null, Func<IOperationService, IOrder, Action> preparePayments = null, Action<IOperationService, IOrder> uncertain = null)
{ this.operations = operations ?? throw new ArgumentNullException("operations"); this.credentials = credentials ?? throw new ArgumentNullException("credentials"); this.finalVerification = finalVerification ?? throw new ArgumentNullException("finalVerification"); this.revision = revision; this.cheque = cheque; this.paymentScope = paymentScope; this.preparePayments = preparePayments; this.uncertain = uncertain; }
/// <summary>
/// Everything runs inside one continuous operation. If the order's revision, status, prepayment or
/// donations changed, it throws before writing the lock. On failure, release runs only while
/// PayOrder has not been entered. After PayOrder is entered, the payment outcome is unknown, so
/// only uncertain is called. The exception is always rethrown.
/// </summary>
public void WithLockedOrder(ZenraLor.Loyalty.Core.ExecutionDispatch.Binding binding, Guid attempt, Action<ZenraLor.Loyalty.Core.IOwnedCheckoutLock> operation)
{ operations.ExecuteContinuousOperation(delegate (IOperationService bound) { var source = bound.GetOrderById(binding.OrderId); if ((source.Revision != revision) || (source.Status != OrderStatus.New && source.Status != OrderStatus.Bill) || source.WasPrepaid || source.Donations.Any()) throw new InvalidOperationException("owned_checkout_state_changed"); var edit = bound.CreateEditSession(); edit.AddOrderExternalData(LockKey, new ExternalDataItem(attempt.ToString("N"), false), source); bound.SubmitChanges(edit, credentials); var locked = new Locked(bound, credentials, cheque, binding.OrderId, attempt, finalVerification, paymentScope); Action release = null; try { release = preparePayments == null ? null : preparePayments(bound, bound.GetOrderById(binding.OrderId)); operation(locked); } catch { try { if (!locked.NativeEntered && release != null) release(); } finally { if (uncertain != null) uncertain(bound, locked.Order ?? bound.GetOrderById(binding.OrderId)); } throw; } }); }
sealed class Locked : ZenraLor.Loyalty.Core.IOwnedCheckoutLock
{
readonly IOperationService bound; readonly ICredentials credentials; readonly ChequeAdditionalInfo cheque; readonly Guid orderId, attempt; readonly Action<IOperationService, IOrder> verifier; readonly Action<IOperationService, IOrder, Action> paymentScope;
/// <summary>
/// paid is set on the first Pay call. NativeEntered is set just before PayOrder.
/// </summary>
IOrder verified; bool paid; public bool NativeEntered { get; private set; }
public IOrder Order { get { return verified; } }
internal Locked(IOperationService bound, ICredentials credentials, ChequeAdditionalInfo cheque, Guid orderId, Guid attempt, Action<IOperationService, IOrder> verifier, Action<IOperationService, IOrder, Action> paymentScope) { this.bound = bound; this.credentials = credentials; this.cheque = cheque; this.orderId = orderId; this.attempt = attempt; this.verifier = verifier; this.paymentScope = paymentScope; }
/// <summary>
/// Re-reads the order and checks that the lock still holds this attempt before the verifier runs.
/// The revision is not checked again here.
/// </summary>
public void Verify(ZenraLor.Loyalty.Core.ExecutionDispatch.Binding binding)
{
if (binding.OrderId != orderId) throw new InvalidOperationException("owned_checkout_binding_changed");
var live = bound.GetOrderById(orderId);
if ((live.Status != OrderStatus.New && live.Status != OrderStatus.Bill) || live.WasPrepaid || live.Donations.Any()) throw new InvalidOperationException("owned_checkout_state_changed");
if (bound.TryGetOrderExternalDataByKey(live, LockKey) != attempt.ToString("N")) throw new InvalidOperationException("owned_checkout_lock_binding_changed");
verifier(bound, live);
// Order is stored only after the verifier returns without throwing, and Pay requires it.
verified = live;
}
/// <summary>
/// paid is set before the call, so a second Pay throws even if the first one failed. NativeEntered
/// is set inside the callback, so a paymentScope that never invokes it leaves the flag false.
/// </summary>
public void Pay(Guid attempt) { if (verified == null || paid || attempt != this.attempt || attempt == Guid.Empty) throw new InvalidOperationException("owned_checkout_final_verification_required"); paid = true; Action call = () => { NativeEntered = true; bound.PayOrder(verified, true, credentials, cheque); }; if (paymentScope == null) call(); else paymentScope(bound, verified, call); }
}
}
}
