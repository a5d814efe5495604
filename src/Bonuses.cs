/*
 * Handles a loyalty card on a front order. It stores the card code as order external data, blocks
 * the legacy payment path for rule-based cards, redeems bonuses through PosApi, and queues refunds
 * or compensating requests in an Outbox that a background task flushes. The constructor builds two
 * PosApi clients, one with the configured timeout and a Quick one with a three-second timeout. It
 * also creates the outbox and the owned checkout runtime, and creates Rules only when rules
 * checkout is enabled, so Rules can be null. Redeem keys come from transaction ids and are checked
 * against a voided-keys file so that a voided key is never sent again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace ZenraLor.Loyalty
{
    // Плагин — интеграция, не источник истины в деньгах. Код карты живёт у заказа как external data.
    // Списание: оплата нашим типом как Discount — резидент суммирует Discounts в DiscountSum, чек и z-отчёт сходятся.
    internal sealed class Bonuses : IDisposable
    {
        /// <summary>
        /// IsOurs compares a payment type's payment system key against this value.
        /// </summary>
        public const string PaymentSystemKey = "zenralor_bonus";
        public const string CardKey = "zenralor.card";
        /// <summary>
        /// SilentData adds this prefix and FromSilent strips it.
        /// </summary>
        private const string Silent = "silent:";
        // Ключи списаний с неизвестным исходом: по ним в очередь поставлен void, повторно их не используем.
        private readonly string voided;
        /// <summary>
        /// Wraps the work done in Flush and is disposed in Dispose.
        /// </summary>
        private readonly CallbackLifetime callbacks;

        public Bonuses(Config config, string outboxDir)
        {
            callbacks = new CallbackLifetime(PluginContext.Log, "outbox flush");
            Config = config;
            Api = new PosApi(config.Api, config.Token, config.Timeout);
            Quick = new PosApi(config.Api, config.Token, TimeSpan.FromSeconds(3));
            // Queued requests are replayed through the full-timeout client, and delivery warnings
            // go to the plugin log.
            Outbox = new Outbox(outboxDir, Api.PostRaw, m => PluginContext.Log.Warn(m));
            voided = Path.Combine(outboxDir, "voided.txt");
            OwnedCheckout = new OwnedCheckoutRuntime(Quick, Path.Combine(outboxDir, "owned-checkout"));
            // When rules checkout is disabled, Rules stays null. ExecuteOwnedCheckout checks the
            // config before using it, and Flush uses a null-conditional call.
            if (config.RulesCheckoutEnabled) Rules = new RuleCheckoutCoordinator(this, outboxDir);
        }

        public Config Config { get; }
        public PosApi Api { get; }
        // Короткий таймаут: касса не должна надолго замирать в ожидании ответа.
        public PosApi Quick { get; }
        public Outbox Outbox { get; }
        private OwnedCheckoutRuntime OwnedCheckout { get; }
        internal bool CheckoutAdmitted(Guid order) { return OwnedCheckout.IsAdmitted(order); }
        internal void BeginCheckoutPreparation(Guid order, string quote, Guid[] payments)
        { OwnedCheckout.BeginPreparation(order, quote, payments); }
        internal void CheckoutPreparationCleaned(Guid order) { OwnedCheckout.PreparationCleaned(order); }
        internal Guid ExecuteOwnedCheckout(
            ExecutionDispatch.Binding binding, IOperationService os, int revision, ChequeAdditionalInfo cheque,
            Action<IOperationService, IOrder> finalVerification,
            Action<IOperationService, IOrder, Action> paymentScope,
            Func<IOperationService, IOrder, Action> preparePayments,
            Action<IOperationService, IOrder> uncertain)
        {
            // This guard also ensures that Rules is non-null before it is dereferenced below.
            if (!Config.RulesCheckoutEnabled) throw new InvalidOperationException("owned_checkout_not_configured");
            var checkout = new OwnedFrontCheckout(os, os.GetDefaultCredentials(), revision, cheque,
                finalVerification, paymentScope, preparePayments, uncertain);
            // Orders owned by the offline coordinator run through RunOffline with a callback that
            // confirms the offline close. All other orders use the online Run.
            if (Rules.Offline.Owns(PosApi.OrderId(binding.OrderId)))
                return OwnedCheckout.RunOffline(binding, checkout, Rules.Offline,
                    () => Rules.ConfirmOfflineClosed(binding.OrderId));
            return OwnedCheckout.Run(binding, checkout);
        }
        public string PublishedRulesEngine { get; set; }
        public RuleCheckoutCoordinator Rules { get; }

        public static string OutboxDir()
        {
            // Resolves to CommonApplicationData\ZenraLor\outbox.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZenraLor", "outbox");
        }

        /// <summary>Отказ движка: в локальном log (для поддержки), кассиру — мягко и понятно.</summary>
        public static string Refusal(PosApiException e)
        {
            // Status and message go only to the local log, and the cashier sees the text produced
            // by Messages.For.
            PluginContext.Log.Warn("ZenraLor: отказ " + e.Status + " " + e.Message);
            return Messages.For(e);
        }

        public static string CardOf(IOrder order) { return PluginContext.Operations.TryGetOrderExternalDataByKey(order, CardKey); }

        // Карта, работающая по правилам, не может идти старым платёжным путём.
        public void LegacyPaymentGate(IOrder order, IViewManager vm)
        {
            string code = CardOf(order);
            // An order without an attached card is left on the legacy path.
            if (code == null) return;
            try
            {
                var card = Api.IdentifyRules(code);
                // A card with a rules engine or a current revision throws here, and the catch
                // below treats it like a failed identification. Either way the cashier gets a
                // popup and the operation is cancelled.
                if (card.RulesEngine != null || card.CurrentRevision.HasValue)
                    throw new InvalidOperationException("rules_checkout_not_configured");
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn("checkout protocol: " + e.GetType().Name);
                vm.ShowErrorPopup("ZenraLor: расчёт не подтверждён. Проверьте подключение и настройку кассы.", null);
                // The original exception is kept as the inner exception for diagnostics.
                throw new OperationCanceledException("checkout_protocol_not_legacy", e);
            }
        }

        public static string SilentData(string code) { return Silent + code; }

        public static string FromSilent(string data)
        {
            // For example, SilentData("123") gives "silent:123" and FromSilent returns "123". Null
            // or text without the prefix returns null. The match is ordinal and case-sensitive.
            return data != null && data.StartsWith(Silent, StringComparison.Ordinal)
                ? data.Substring(Silent.Length) : null;
        }

        public static bool IsOurs(IPaymentType type)
        {
            // Requires both the External kind and a matching payment system key, and a null type
            // is never ours.
            return type != null && type.Kind == PaymentTypeKind.External &&
                PluginContext.Operations.GetPaymentSystemKey(type) == PaymentSystemKey;
        }

        /// <summary>Настройка кассы как константа: тип оплаты есть, он включён и проводит резидентную скидку. Иначе списание не сойдётся с z-отчётом — молча терпеть нельзя.</summary>
        public static string SetupProblem()
        {
            var enabled = PluginContext.Operations.GetPaymentTypes()
                .Where(t => IsOurs(t) && t.IsEnabled).ToList();
            // Returns a message when no enabled payment type of ours exists, and null when setup
            // is fine.
            if (enabled.Count == 0)
                return "в iikoOffice нет включённого типа оплаты с платёжной системой «Бонусы ZenraLor»";
            // Any enabled type that neither processes nor fiscalizes as a discount is listed by
            // name.
            var broken = enabled.Where(t => !t.ProcessAsDiscount && !t.FiscalizeAsDiscount).Select(t => t.Name).ToList();
            if (broken.Count > 0)
                return "тип оплаты «" + string.Join("», «", broken) +
                    "» не проводится на ФР как скидка: включите это в iikoOffice";
            return null;
        }

        /// <summary>Оплачено за вычетом наших бонусов.</summary>
        public static decimal PaidMoney(IOrder order)
        {
            // Only processed payments count, and donations are excluded.
            var paid = order.Payments.Where(p => p.Status == PaymentStatus.Processed && p.DonationType == null).ToList();
            decimal ours = paid.Where(p => IsOurs(p.Type)).Sum(p => p.Sum);
            // Non-bonus payments are capped at ResultSum minus our bonuses and floored at zero.
            // For example, with ResultSum 1000, 300 in bonuses and 800 in cash, the result is
            // min(800, 700) = 700.
            return Math.Max(0m, Math.Min(paid.Where(p => !IsOurs(p.Type)).Sum(p => p.Sum), order.ResultSum - ours));
        }

        public static AccrueItem[] Dishes(IOrder order)
        {
            // Deleted, zero-amount and productless items are skipped. Amounts are summed per
            // product, and at most 500 products are sent.
            return order.Items.OfType<IOrderProductItem>()
                .Where(i => !i.Deleted && i.Amount > 0 && i.Product != null)
                .GroupBy(i => i.Product.Id)
                .Select(g => PosApi.Item(g.Key, g.Sum(i => i.Amount)))
                .Take(500).ToArray();
        }

        public static string AskCard(IViewManager vm)
        {
            var dialog = new ExtendedInputDialogSettings
            {
                EnableBarcode = true, TabTitleBarcode = "QR / штрихкод",
                EnableCardSlider = true,
                EnablePhone = true, TabTitlePhone = "Телефон",
                NumericInputMode = NumericInputMode.Any, TabTitleNumericString = "Номер карты",
            };
            var r = vm.ShowExtendedInputDialog(
                "Карта ZenraLor", "Отсканируйте QR-код карты гостя или введите телефон", dialog, null, null);
            // Only the card result type has a fallback: Track2 is preferred over the full track.
            // Any other result, including a cancelled dialog, returns null.
            if (r is BarcodeInputDialogResult b) return b.Barcode;
            if (r is CardInputDialogResult c) return c.Track2 ?? c.FullCardTrack;
            if (r is PhoneInputDialogResult p) return p.PhoneNumber;
            if (r is StringInputDialogResult s) return s.Result;
            return null;
        }

        public void Attach(IOrder order, string code, IOperationService os)
        {
            os.AddOrderExternalData(CardKey, new ExternalDataItem(code, false), order, os.GetDefaultCredentials());
        }

        /// <summary>Списание. Неизвестный исход повторяется один раз, затем списание отменяется через outbox.</summary>
        public Operation Redeem(IOrder order, string code, decimal sum, Guid transactionId)
        {
            string orderId = PosApi.OrderId(order.Id);
            // The key and body are built once before the loop, so the retry and the queued replay
            // carry the same key.
            string key = PayKey(transactionId);
            var body = PosApi.RedeemBody(key, code, sum, order.ResultSum);
            // The first unknown outcome is logged and retried. A second one records the key as
            // voided and queues compensation. Any other API error is a plain refusal. Every
            // failure path ends in PaymentActionFailedException.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return Api.Redeem(orderId, key, code, sum, order.ResultSum);
                }
                catch (PosApiException e) when (e.IsUnknownOutcome && attempt < 2)
                {
                    PluginContext.Log.Warn("redeem " + key + ": " + e.Message + ", повтор");
                }
                catch (PosApiException e) when (e.IsUnknownOutcome)
                {
                    // Компенсационный refund ложится вместе с повтором списания в одном пакете —
                    // сбой записи не станет молчаливым списанием.
                    File.AppendAllLines(voided, new[] { key });
                    // The batch, keyed "void:" plus the pay key, first replays the redeem and then
                    // refunds the same sum under the void key.
                    Outbox.Add("void:" + key, new[] { Outbox.Post(PosApi.OrderPath(orderId, "redeem"), body), Outbox.Post(PosApi.OrderPath(orderId, "refund"), new RefundRequest { Key = "void:" + key, RedeemReturn = PosApi.Money(sum) }) });
                    // Starts delivery right away instead of waiting for the next cashier action.
                    FlushLater();
                    throw new PaymentActionFailedException(Refusal(e), false);
                }
                catch (PosApiException e)
                {
                    // A definite refusal queues nothing and does not mark the key as voided.
                    throw new PaymentActionFailedException(Refusal(e), false);
                }
            }
        }

        private string PayKey(Guid transactionId)
        {
            var key = "pay:" + transactionId.ToString("N");
            // Reads the file on every call, and a missing file means no voided keys.
            var voids = File.Exists(voided) ? File.ReadAllLines(voided) : new string[0];
            // If "pay:X" is voided, "pay:X:1" is tried next, then "pay:X:2", and so on until a key
            // not in the file is found.
            for (int i = 1; voids.Contains(key); i++) key = "pay:" + transactionId.ToString("N") + ":" + i;
            return key;
        }

        /// <summary>Возврат списанных бонусов: ретрайится через outbox/Flush.</summary>
        public void ReturnRedeemed(Guid? orderId, decimal sum, Guid transactionId)
        {
            // A missing order or a non-positive sum sends nothing.
            if (orderId == null || sum <= 0) return;
            var body = PosApi.LegacyBonusReturnBody(transactionId, sum);
            // The body's own key doubles as the outbox entry key.
            Queue(body.Key, PosApi.OrderPath(PosApi.OrderId(orderId.Value), "refund"), body);
        }

        public void Queue(string key, string path, object body)
        {
            // Wraps one request as a single-item batch.
            Outbox.Add(key, new[] { Outbox.Post(path, body) });
            FlushLater();
        }

        // Фоновый сброс: очередь гасится при появлении сети, а не только при следующем реальном действии кассира.
        public void FlushLater() { Task.Run(() => Flush()); }

        public void Flush()
        {
            // Оболочка не выходит наружу (падение задачи), но и не молчит в журнале.
            callbacks.Run(() =>
            {
                // Rules recovery runs before the generic outbox drain. Outbox.Flush returns the
                // count of entries still undelivered.
                Rules?.RecoverAndFlush();
                int rest = Outbox.Flush();
                if (rest > 0) PluginContext.Log.Warn("outbox: недослано " + rest);
            });
        }

        /// <summary>
        /// Only the callback wrapper is disposed here.
        /// </summary>
        public void Dispose() { callbacks.Dispose(); }
    }
}
