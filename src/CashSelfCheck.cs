/*
 * Runs self-checks that the server requests. Each Tick asks the server for a command, captures a
 * readiness report, and posts that report under the command's run id. The run id and the
 * serialized report stay in fields until a post succeeds, so a failed post is retried on a later
 * Tick with the same report instead of a new capture. The busy flag keeps two ticks from running
 * at once.
 */
using System;
using System.Threading;
using Resto.Front.Api;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty
{
    /// <summary>Самопроверка кассы по команде сервера: забирает команду, собирает отчёт о готовности
    /// кассы к списанию бонусов и отправляет его.</summary>
    internal sealed class CashSelfCheck
    {
        private readonly Bonuses bonuses;
        private readonly bool registered;
        /// <summary>
        /// 0 means idle and 1 means a tick is running; it is switched only through Interlocked.
        /// </summary>
        private int busy;
        private string pendingRun;
        private string pendingReport;

        public CashSelfCheck(Bonuses bonuses, bool registered)
        {
            this.bonuses = bonuses;
            this.registered = registered;
        }

        public void Tick()
        {
            // A call that overlaps a running tick returns at once without waiting.
            if (Interlocked.Exchange(ref busy, 1) != 0) return;
            try
            {
                if (pendingRun == null)
                {
                    var poll = Json.Read<CashSelfCheckPoll>(bonuses.Quick.PostRaw("self-check/poll", "{}"));
                    if (poll.Command == null) return;
                    // The run id must parse as a GUID, and its normalized form is used in the
                    // report path, so differently formatted ids of the same GUID map to one path.
                    if (!Guid.TryParse(poll.Command.RunId, out var _))
                        throw new InvalidOperationException("invalid_self_check_run");
                    var report = Capture();
                    pendingRun = Guid.Parse(poll.Command.RunId).ToString();
                    pendingReport = Json.Write(report);
                }
                bonuses.Quick.PostRaw("self-check/" + pendingRun + "/report", pendingReport);
                pendingRun = null; pendingReport = null;
            }
            catch (PosApiException e)
            {
                // On 404 or 409 the pending report is dropped. Other transport statuses and other
                // exceptions keep it for the next tick.
                if (e.Status == 404 || e.Status == 409) { pendingRun = null; pendingReport = null; }
                PluginContext.Log.Warn("Wallet self-check transport: " + e.Status);
            }
            catch (Exception e) { PluginContext.Log.Warn("Wallet self-check: " + e.GetType().Name); }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        private CashSelfCheckReport Capture()
        {
            // A null SetupProblem means the payment setup is fine, and an exception counts as not
            // fine.
            bool paymentOk; try { paymentOk = Bonuses.SetupProblem() == null; } catch (Exception) { paymentOk = false; }
            // Stays null when the rules processor is off, so the report tells "not checked" apart
            // from "failed".
            bool? discountOk = null;
            var telemetry = LocalTelemetry.Capture(bonuses.Outbox);
            if (bonuses.Rules != null)
            {
                // With rules enabled, the rules processor's local status replaces the outbox
                // telemetry.
                telemetry = bonuses.Rules.ObserveLocalStatus();
                try
                {
                    // Any exception, including a discount type id in the config that cannot be
                    // parsed, marks the discount as not ok.
                    new RuleCheckoutAdapter(PluginContext.Operations, Guid.Parse(bonuses.Config.RulesDiscountTypeId)).ValidateDiscountType();
                    discountOk = true;
                }
                catch (Exception) { discountOk = false; }
            }
            return new CashSelfCheckReport
            {
                PluginVersion = typeof(CashSelfCheck).Assembly.GetName().Version.ToString(),
                PaymentRegistered = registered,
                PaymentSetupOk = paymentOk,
                RulesEnabled = bonuses.Config.RulesCheckoutEnabled,
                MarketingDiscountOk = discountOk,
                LocalStatus = telemetry,
                Identity = SelfCheckIdentity.Capture(bonuses.Config)
            };
        }
    }
}
