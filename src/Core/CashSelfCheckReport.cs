/*
 * Data-contract shapes for a self-check exchange. A poll may carry a command with a run id and a
 * mode. The report sent back gives plugin version, payment registration and setup flags, the rules
 * flag, an optional marketing-discount result, local status and an optional identity block. The
 * identity block pins the exact plugin and host SDK builds by SHA-256 and module version id, along
 * with front version, terminal, license module and configuration fingerprint.
 */
using System.Runtime.Serialization;

namespace ZenraLor.Loyalty.Core
{
    [DataContract]
    public sealed class CashSelfCheckPoll
    {
        [DataMember(Name = "command")] public CashSelfCheckCommand Command;
    }

    [DataContract]
    public sealed class CashSelfCheckCommand
    {
        [DataMember(Name = "run_id")] public string RunId;
        [DataMember(Name = "mode")] public string Mode;
    }

    [DataContract]
    public sealed class CashSelfCheckReport
    {
        [DataMember(Name = "plugin_version")] public string PluginVersion;
        [DataMember(Name = "payment_registered")] public bool PaymentRegistered;
        [DataMember(Name = "payment_setup_ok")] public bool PaymentSetupOk;
        [DataMember(Name = "rules_enabled")] public bool RulesEnabled;
        /// <summary>
        /// Nullable, so the report can carry null as a value distinct from false.
        /// </summary>
        [DataMember(Name = "marketing_discount_ok")] public bool? MarketingDiscountOk;
        [DataMember(Name = "local_status")] public LocalTelemetry LocalStatus;
        /// <summary>
        /// With EmitDefaultValue = false, a null identity is left out of the serialized report
        /// instead of being written as null.
        /// </summary>
        [DataMember(Name = "identity", EmitDefaultValue = false)] public CashSelfCheckIdentity Identity;
    }

    [DataContract]
    public sealed class CashSelfCheckIdentity
    {
        [DataMember(Name = "plugin_sha256")] public string PluginSha256;
        [DataMember(Name = "plugin_mvid")] public string PluginMvid;
        [DataMember(Name = "front_api")] public string FrontApi;
        [DataMember(Name = "host_sdk_version")] public string HostSdkVersion;
        [DataMember(Name = "host_sdk_sha256")] public string HostSdkSha256;
        [DataMember(Name = "host_sdk_mvid")] public string HostSdkMvid;
        /// <summary>
        /// Also omitted when null, unlike the other identity fields, which are written even when
        /// empty.
        /// </summary>
        [DataMember(Name = "host_sdk_contract_sha256", EmitDefaultValue = false)]
        public string HostSdkContractSha256;
        [DataMember(Name = "front_version")] public string FrontVersion;
        [DataMember(Name = "front_terminal_id")] public string FrontTerminalId;
        [DataMember(Name = "license")] public CashSelfCheckLicense License;
        [DataMember(Name = "configuration_fingerprint")] public string ConfigurationFingerprint;
    }

    [DataContract]
    public sealed class CashSelfCheckLicense
    {
        [DataMember(Name = "module_id")] public int ModuleId;
        /// <summary>
        /// Nullable, so null is serialized separately from an explicit false.
        /// </summary>
        [DataMember(Name = "enabled")] public bool? Enabled;
    }
}
