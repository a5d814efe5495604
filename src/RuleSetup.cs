/*
 * Adds a plugins-menu button that lets the cashier pick a manual discount type for rule checkout,
 * and posts a setup observation describing the current discount and payment setup. Install creates
 * the instance and registers Configure as the button action. Report can be called on its own, and
 * Configure also calls it after a saved change. Both claim the shared busy flag, so only one runs
 * at a time and a second caller returns without doing anything. Once a save succeeds,
 * requiresReload stays set, so Configure only shows the restart prompt and Report reads the saved
 * config from disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using PluginContext = Resto.Front.Api.PluginContext;

namespace ZenraLor.Loyalty {
/// <summary>
/// Stable cashier entry point for the already deployed plugin package.
/// </summary>
internal sealed class RuleSetup {
    private const string Caption = "Настроить ZenraLor";
    private readonly Bonuses bonuses;
    private readonly string stable;
    private readonly string legacy;
    /// <summary>
    /// 0 when idle and 1 while Report or Configure runs. Interlocked.Exchange swaps it so that
    /// checking it and claiming it are one step.
    /// </summary>
    private int busy;
    private bool requiresReload;
    /// <summary>
    /// Id and JSON body of an observation that has not been accepted yet. They are kept across
    /// failed posts so a retry resends the same id with the same body. They are cleared on success,
    /// on 404 or 409, and after a new save.
    /// </summary>
    private string pendingId;
    private string pendingBody;

    private RuleSetup(Bonuses bonuses) {
        this.bonuses = bonuses;
        stable = Core.PrivateStorage.DirectoryPath(
            PluginContext.Integration.GetConfigsDirectoryPath(), false);
        legacy = Path.GetDirectoryName(typeof(LoyaltyPlugin).Assembly.Location);
    }

    internal static RuleSetup Install(Bonuses bonuses, Disposables subscriptions) {
        var setup = new RuleSetup(bonuses);
        // The menu subscription goes into the caller's disposables, which ties the button's
        // lifetime to that collection.
        subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
            Caption, action => setup.Configure(action.Item1)));
        return setup;
    }

    internal void Report() {
        // Skipped while Configure or another Report holds busy; any pending observation stays
        // queued for the next call.
        if (Interlocked.Exchange(ref busy, 1) != 0) return;
        try {
            if (pendingId == null) {
                // After a save, the in-memory Config keeps the old values until restart, so the
                // saved configuration is loaded from the stable and legacy directories instead.
                var current = requiresReload ? Core.Config.Load(stable, legacy) : bonuses.Config;
                var observation = new Core.RuleSetupObservation {
                    PluginVersion = typeof(LoyaltyPlugin).Assembly.GetName().Version.ToString(),
                    RulesEnabled = current.RulesCheckoutEnabled,
                    RequiresReload = requiresReload,
                    SetupProblem = Bonuses.SetupProblem()
                };
                // Set before the discount checks, so a discount problem written below changes
                // SetupProblem but PaymentSetupOk still reflects only the payment setup.
                observation.PaymentSetupOk = observation.SetupProblem == null;
                if (current.RulesCheckoutEnabled && Guid.TryParse(
                    current.RulesDiscountTypeId, out var configuredDiscount)) {
                    try {
                        var discount = new RuleCheckoutAdapter(
                            PluginContext.Operations, configuredDiscount)
                            .ValidateDiscountType();
                        // Uses the same name limits as Supported: a blank name or one over 200
                        // characters is reported as a problem instead of being sent.
                        if (string.IsNullOrWhiteSpace(discount.Name) ||
                            discount.Name.Length > 200)
                            observation.SetupProblem =
                                "Задайте скидке понятное название в iikoOffice.";
                        else {
                            observation.DiscountId = discount.Id.ToString("D");
                            observation.DiscountName = discount.Name;
                        }
                    } catch (CheckoutAdapterException) {
                        observation.SetupProblem =
                            "Выберите подходящую скидку через «Настроить ZenraLor» на кассе.";
                    }
                } else if (observation.SetupProblem == null) {
                    observation.SetupProblem =
                        "Выберите скидку через «Настроить ZenraLor» на кассе.";
                }
                pendingBody = Core.Json.Write(observation);
                // A new id is made only together with a new body, so one id always names one body.
                pendingId = Guid.NewGuid().ToString("D");
            }
            bonuses.Quick.PostRaw("rules/setup-observation/" + pendingId, pendingBody);
            pendingId = null;
            pendingBody = null;
        } catch (Core.PosApiException exception) {
            // 404 and 409 drop the pending observation so the next call builds a fresh one. Other
            // statuses and other exceptions keep it for a retry.
            if (exception.Status == 404 || exception.Status == 409) {
                pendingId = null;
                pendingBody = null;
            }
            PluginContext.Log.Warn(
                "ZenraLor setup observation: " + exception.Status.ToString());
        } catch (Exception exception) {
            PluginContext.Log.Warn(
                "ZenraLor setup observation: " + exception.GetType().Name);
        } finally {
            Interlocked.Exchange(ref busy, 0);
        }
    }

    private void Configure(IViewManager view) {
        if (Interlocked.Exchange(ref busy, 1) != 0) return;
        var rosterChanged = false;
        try {
            if (requiresReload) {
                ShowReload(view);
                return;
            }
            var problem = Bonuses.SetupProblem();
            if (problem != null) {
                view.ShowErrorPopup(
                    problem + ". Настройте тип оплаты в iikoOffice и обновите справочники кассы.");
                return;
            }
            var discounts = PluginContext.Operations.GetDiscountTypes()
                .Where(Supported)
                .OrderBy(x => x.Name, StringComparer.CurrentCulture)
                .ToList();
            if (discounts.Count == 0) {
                view.ShowErrorPopup(
                    "В iikoOffice нужна отдельная активная ручная скидка: произвольная сумма, " +
                    "отдельные позиции, без карты лояльности и привязки к типу оплаты. " +
                    "После создания обновите справочники кассы.");
                return;
            }
            // The chooser shows names only, so names equal when case is ignored cannot be told
            // apart. For example, "Bonus" and "bonus" block the choice.
            if (discounts.GroupBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Any(group => group.Count() > 1)) {
                view.ShowErrorPopup(
                    "У подходящих скидок одинаковые названия. Задайте им разные названия в " +
                    "iikoOffice и повторите выбор.");
                return;
            }
            // Preselects the discount whose "D"-format id matches the configured one.
            // FirstOrDefault gives null when none matches.
            var chosen = view.ShowChooserPopup(
                "Скидка программы ZenraLor",
                discounts,
                x => x.Name,
                discounts.FirstOrDefault(
                    x => x.Id.ToString("D") == bonuses.Config.RulesDiscountTypeId),
                ButtonWidth.Wide);
            if (chosen == null || !view.ShowYesNoPopup(Caption,
                "Сохранить скидку «" + chosen.Name + "»? После сохранения потребуется " +
                "перезапуск iikoFront.", "Сохранить", "Отмена")) return;
            // Validated again just before saving. A CheckoutAdapterException here lands in the
            // catch below, and nothing is written.
            new RuleCheckoutAdapter(PluginContext.Operations, chosen.Id).ValidateDiscountType();
            // Changing the checkout contract must be the last local change: an
            // outbox failure while replacing the roster should not strand a
            // configuration the shift has not approved.
            var localStatus = bonuses.Rules?.ObserveLocalStatus()
                ?? Core.LocalTelemetry.Capture(bonuses.Outbox);
            // Saving is refused while the status is unavailable or any legacy, rules or
            // owned-unknown operation is still pending.
            if (!localStatus.Available || localStatus.LegacyPending != 0 ||
                localStatus.RulesPending != 0 || localStatus.OwnedUnknown != 0) {
                view.ShowErrorPopup(
                    "Сначала завершите доставку и проверку операций ZenraLor. Настройки не изменены.");
                return;
            }
            // requiresReload and rosterChanged are set only after the write returns, so a failed
            // write keeps the old state and no observation follows.
            Core.Config.ConfigureRules(stable, legacy, chosen.Id);
            requiresReload = true;
            rosterChanged = true;
            // Dropping the pending observation makes the following Report describe the new choice.
            pendingId = null;
            pendingBody = null;
            ShowReload(view);
        } catch (Exception exception) {
            PluginContext.Log.Warn("ZenraLor setup: " + exception.GetType().Name);
            view.ShowErrorPopup(
                "Не удалось сохранить настройку. Настройки подключения и операции сохранены. " +
                "Проверьте доступ к файлам и повторите.");
        } finally {
            Interlocked.Exchange(ref busy, 0);
        }
        // Runs after finally releases busy. Calling Report inside the try would find busy set and
        // return at once.
        if (rosterChanged) Report();
    }

    /// <summary>
    /// Rejects null, blank or over-long names, then lets the adapter decide. Only
    /// CheckoutAdapterException counts as unsupported; other exceptions reach Configure's catch.
    /// </summary>
    private static bool Supported(IDiscountType type) {
        if (type == null || string.IsNullOrWhiteSpace(type.Name) ||
            type.Name.Length > 200) return false;
        try {
            new RuleCheckoutAdapter(PluginContext.Operations, type.Id)
                .ValidateDiscountType();
            return true;
        } catch (CheckoutAdapterException) {
            return false;
        }
    }

    private static void ShowReload(IViewManager view) {
        view.ShowOkPopup(Caption,
            "Настройка сохранена. Перезапустите iikoFront, затем в кабинете ZenraLor " +
            "обновите список касс и сохраните настройки точки.");
    }
}
}
