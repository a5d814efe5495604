using System.IO;
using Xunit;

// PluginContext is static: the runs of the front stand-in must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenraLor.Loyalty.Tests
{
    public class StartupTests
    {
        private const string Rules = ",\"rules_checkout_enabled\":true,\"rules_discount_type_id\":\"7747e394-ccaa-4b0c-8d8f-b1394128e106\"";

        // J1 through the front stand-in: without a config only the connect button; with one the
        // payment system, subscriptions and buttons, the device binding and the start line; with
        // rules on also the rules runtime's cheque processor, screens and payment-screen button.
        [Theory]
        [InlineData(null, "plug-ins menu: Подключить ZenraLor", "order edit screen: (none)", "payment systems: (none)", "subscriptions: (none)")]
        [InlineData("", "plug-ins menu: Настроить ZenraLor", "order edit screen: Карта ZenraLor", "payment systems: zenralor_bonus (Бонусы ZenraLor)", "cheque task processors: (none)", "BillChequePrinting 1")]
        [InlineData(Rules, "payment screen: Оплатить ZenraLor", "cheque task processors: CashPartialChequeProcessor", "ScreenChanged 1, OrderBillCancelled 1")]
        public void StartupRegistersWhatTheConfigAsks(string config, params string[] shown)
        {
            using (var run = new FrontRun())
            {
                if (config != null) run.WithConfig(config);
                string output = run.Run("buttons", "wait 0.5");
                foreach (string line in shown) Assert.Contains(line, output);
                Assert.Equal(config != null, output.Contains("[log INFO] ZenraLor Loyalty запущен"));
                Assert.Equal(config != null, File.Exists(Path.Combine(run.Configs, ".connection", "device.json")));
                Assert.DoesNotContain("[log ERROR]", output);
            }
        }
    }
}
