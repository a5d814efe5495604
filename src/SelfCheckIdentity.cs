/*
 * Builds the identity a cash self-check reports. It holds the terminal id, values from
 * ConnectionStartup, the plugin assembly's SHA-256 and module version id, the SDK module version
 * id, the license flag and a configuration fingerprint. Any failure in Capture is logged and
 * yields null, except the license query, whose failure only leaves Enabled null. The fingerprint
 * is a SHA-256 hex digest of a small JSON object, so equal settings give equal fingerprints.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty {
/// <summary>Real bytes, build identities, SDK identity and local Front license state.</summary>
internal static class SelfCheckIdentity {
    private const int LicenseModule = 21133418;

    /// <summary>
    /// Holds the only values the fingerprint depends on. The DataMember names and Order values set
    /// each key and its position in the serialized JSON.
    /// </summary>
    [DataContract]
    private sealed class ConfigurationObservation {
        [DataMember(Name = "rules_checkout_enabled", Order = 1)] public bool Rules;
        [DataMember(Name = "rules_discount_type_id", Order = 2)] public string Discount;
        [DataMember(Name = "card_pattern", Order = 3)] public string CardPattern;
        [DataMember(Name = "outbox_location_sha256", Order = 4)] public string Outbox;
    }

    internal static CashSelfCheckIdentity Capture(Config config) {
        try {
            var terminalId = PluginContext.Operations.GetHostTerminal().Id;
            // An empty terminal id throws into the catch below, so Capture returns null.
            if (terminalId == Guid.Empty)
                throw new InvalidOperationException("self_check_terminal_unavailable");
            var connection = ConnectionStartup.Identity(terminalId);
            var sdk = typeof(PluginContext).Assembly;
            var plugin = typeof(CashSelfCheck).Assembly;
            bool? licenseEnabled = null;
            try { licenseEnabled = PluginContext.Licensing.IsEnabled(LicenseModule); }
            catch (Exception) {}
            return new CashSelfCheckIdentity {
                PluginSha256 = AssemblyHash(plugin),
                PluginMvid = plugin.ManifestModule.ModuleVersionId.ToString("D"),
                FrontApi = connection.FrontApi,
                HostSdkVersion = connection.HostSdkVersion,
                HostSdkSha256 = connection.HostSdkSha256,
                HostSdkMvid = sdk.ManifestModule.ModuleVersionId.ToString("D"),
                HostSdkContractSha256 = connection.HostSdkContractSha256,
                FrontVersion = connection.FrontVersion,
                FrontTerminalId = terminalId.ToString("D"),
                License = new CashSelfCheckLicense {
                    ModuleId = LicenseModule, Enabled = licenseEnabled },
                ConfigurationFingerprint = ConfigurationFingerprint(config)
            };
        } catch (Exception) {
            PluginContext.Log.Warn("Wallet self-check identity unavailable");
            return null;
        }
    }

    internal static string AssemblyHash(Assembly assembly) {
        if (string.IsNullOrEmpty(assembly.Location))
            throw new InvalidOperationException("self_check_assembly_unavailable");
        // Hashes the file bytes found at Location, opened read-only while still allowing other
        // readers.
        using (var stream = File.Open(assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return Hex(sha.ComputeHash(stream));
    }

    /// <summary>Stable non-secret observation key: no host, user, credential or URL.</summary>
    internal static string ConfigurationFingerprint(Config config) {
        // Falls back to Bonuses.OutboxDir when the configured directory is blank.
        var location = PrivateStorage.DirectoryPath(
            string.IsNullOrWhiteSpace(config.OutboxDir)
                ? Bonuses.OutboxDir()
                : config.OutboxDir, false);
        // Windows paths are case-insensitive: drive-letter case must not
        // manufacture a second observation for one directory.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            location = location.ToUpperInvariant();
        return Hash(Json.Write(new ConfigurationObservation {
            Rules = config.RulesCheckoutEnabled,
            Discount = string.IsNullOrWhiteSpace(config.RulesDiscountTypeId) ? null :
                Guid.Parse(config.RulesDiscountTypeId).ToString("D"),
            CardPattern = config.CardPattern ?? "",
            Outbox = Hash(location)
        }));
    }

    private static string Hash(string value) {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// BitConverter turns bytes 0xAB, 0x0F into "AB-0F"; removing dashes and lowering the case
    /// gives "ab0f".
    /// </summary>
    private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
}
}
