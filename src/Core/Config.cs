/*
 * Loads, validates, migrates and rewrites the plugin's JSON configuration, which lives in a stable
 * directory and may also exist in a legacy directory. Load prefers the stable copy and requires
 * any legacy copy to match it byte for byte; when only the legacy copy exists, it copies that copy
 * to the stable location under a lease. Save, ConfigureRules, RetireLegacy and BeginEnrollment run
 * under a per-thread, reentrant lease on a lock file in the stable directory. Inside it they
 * compare re-read bytes with what was read earlier and throw configuration_conflict if anything
 * moved. ConfigurationLocation adds SHA-256 fingerprints of the binding fields and layout checks
 * for plugin and data directory renames.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;

namespace ZenraLor.Loyalty.Core
{
    // токен + endpoint.
    [DataContract]
    public sealed class Config
    {
        /// <summary>
        /// Shared with ConfigurationLocation.ConfigFingerprint, which reads the same file name from
        /// whatever directory it is given.
        /// </summary>
        public const string FileName = "ZenraLor.Loyalty.config.json";
        /// <summary>
        /// Lock file that ConfigurationLease creates in the stable directory; every mutating
        /// operation uses this one name, so they exclude each other.
        /// </summary>
        private const string LockName = ".zenralor-config.lock";
        /// <summary>
        /// Per-thread record of the lease this thread holds, so nested calls (ConfigureRules
        /// calling Load, RetireLegacy and Save) reuse one file lock instead of locking again; other
        /// threads see null and take their own lock.
        /// </summary>
        [ThreadStatic]
        private static ConfigurationLock activeConfigurationLock;

        /// <summary>
        /// May be blank; the Api property gives the effective value, and ValidateUpdate and the
        /// fingerprints compare that, not this raw field.
        /// </summary>
        [DataMember(Name = "api_url")] public string ApiUrl;
        /// <summary>
        /// Required: Parse and Load(dir) reject a blank token, and Save refuses to change it once a
        /// file exists.
        /// </summary>
        [DataMember(Name = "token")] public string Token;
        [DataMember(Name = "timeout_seconds")] public int TimeoutSeconds;
        [DataMember(Name = "card_pattern")] public string CardPattern;
        [DataMember(Name = "selftest_card")] public string SelfTestCard;
        /// <summary>
        /// Null and empty count as the same outbox in ValidateUpdate and ConfigFingerprint; any
        /// other change is refused by Save.
        /// </summary>
        [DataMember(Name = "outbox_dir")] public string OutboxDir;
        /// <summary>
        /// Set to true by ConfigureRules; a connection reply must carry false here, as checked in
        /// ConnectionClient.Response.
        /// </summary>
        [DataMember(Name = "rules_checkout_enabled")] public bool RulesCheckoutEnabled;
        [DataMember(Name = "rules_discount_type_id")] public string RulesDiscountTypeId;

        /// <summary>Загружает конфиг из каталога плагина; бросает, если файла нет.</summary>
        public static Config Load(string dir)
        {
            // This overload takes no lease, does no strict UTF-8 check and ignores any legacy
            // copy.
            string text = File.ReadAllText(Path.Combine(dir, FileName));
            var cfg = Json.Read<Config>(text);
            if (string.IsNullOrWhiteSpace(cfg.Token))
                throw new InvalidOperationException("ZenraLor.Loyalty.config.json: не задан token");
            return cfg;
        }

        /// <summary>
        /// Returns the stable config, migrating a legacy-only config into the stable directory, or
        /// null when neither file exists. Example: stable missing, legacy present: legacy is
        /// parsed, then re-read under the lease to confirm it did not change, and written to the
        /// stable path unless the stable file appeared meanwhile, in which case the two must match
        /// byte for byte.
        /// </summary>
        public static Config Load(string stableDirectory, string legacyDirectory)
        {
            string stablePath = Path.Combine(PrivateStorage.DirectoryPath(stableDirectory, false),
                FileName);
            string legacyPath = Path.Combine(PrivateStorage.DirectoryIdentity(legacyDirectory),
                FileName);
            var stableBytes = PrivateStorage.Read(stablePath);
            var legacyBytes = PrivateStorage.ReadOptional(legacyPath);
            // The stable copy wins, but an existing legacy copy must still parse and match
            // exactly, so diverging copies raise configuration_conflict.
            if (stableBytes != null)
            {
                Config stableConfig = Parse(stableBytes);
                if (legacyBytes != null)
                {
                    // Parsed first so a malformed legacy file reports configuration_invalid rather
                    // than configuration_conflict.
                    Parse(legacyBytes);
                    RequireEqual(stableBytes, legacyBytes);
                }
                return stableConfig;
            }
            if (legacyBytes == null)
            {
                return null;
            }
            Config config = Parse(legacyBytes);
            // Inside the lease the legacy file must be unchanged, and the stable path is read
            // again because another lease holder may have created it since the first read.
            using (ConfigurationLease(stableDirectory))
            {
                RequireEqual(legacyBytes, PrivateStorage.Read(legacyPath));
                stableBytes = PrivateStorage.Read(stablePath);
                if (stableBytes == null)
                {
                    // false because no stable file is expected at this point; Save passes true
                    // only when a previous file existed.
                    PrivateStorage.AtomicWrite(stablePath, legacyBytes, false);
                }
                else
                {
                    Parse(stableBytes);
                    RequireEqual(stableBytes, legacyBytes);
                }
            }
            return config;
        }

        /// <summary>
        /// Replaces the stable configuration with the given JSON text, which must encode as strict
        /// UTF-8 and carry a token. Once a file exists, the token, effective API URL and outbox
        /// must stay the same; only other fields may change.
        /// </summary>
        public static void Save(string stableDirectory, string configurationJson)
        {
            // Strict encoder without BOM: unpaired surrogates throw instead of being replaced, and
            // the bytes compared and written carry no preamble.
            byte[] candidate = new UTF8Encoding(false, true).GetBytes(
                configurationJson ?? throw new ArgumentNullException("configurationJson"));
            Config parsed = Parse(candidate);
            string filePath = Path.Combine(PrivateStorage.DirectoryPath(stableDirectory, false),
                FileName);
            var previous = PrivateStorage.Read(filePath);
            // Checked before the lease; the RequireEqual inside the lease then rejects the write
            // if the file changed between this read and the lock.
            ValidateUpdate(previous, parsed);
            using (ConfigurationLease(stableDirectory))
            {
                RequireEqual(previous, PrivateStorage.Read(filePath));
                // Identical bytes skip the write, so saving the same text twice touches nothing.
                if (!PrivateStorage.Equal(previous, candidate))
                {
                    PrivateStorage.AtomicWrite(filePath, candidate, previous != null);
                }
            }
        }

        /// <summary>
        /// Enables checkout rules with the given discount type, retires any distinct legacy copy
        /// and saves the result, all under one lease.
        /// </summary>
        public static void ConfigureRules(string stableDirectory, string legacyDirectory,
            Guid discountTypeId)
        {
            if (discountTypeId == Guid.Empty)
            {
                throw new ArgumentException("discount_type_required");
            }
            using (ConfigurationLease(stableDirectory))
            {
                // Load may migrate a legacy-only file here; it reuses this thread's lease through
                // the depth counter.
                if (Load(stableDirectory, legacyDirectory) == null)
                {
                    throw new InvalidOperationException("configuration_missing");
                }
                var raw = PrivateStorage.Read(
                    Path.Combine(PrivateStorage.DirectoryPath(stableDirectory, false), FileName));
                // The JSON is edited through the DataContract JSON-to-XML mapping, where each
                // member becomes a child element with its JSON type in a type attribute; this
                // keeps members that Config does not declare, which a round trip through Config
                // would drop.
                var document = new XmlDocument { XmlResolver = null };
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(raw, XmlDictionaryReaderQuotas.Max))
                {
                    document.Load(reader);
                }
                XmlElement root = document.DocumentElement;
                // Every existing element with either name is removed before one fresh element is
                // appended, so duplicates collapse to a single value; the discount type is written
                // as a string in the 36-character hyphenated D form.
                foreach (string name in new[] { "rules_checkout_enabled", "rules_discount_type_id" })
                {
                    XmlNode existing;
                    while ((existing = root.SelectSingleNode(name)) != null)
                    {
                        root.RemoveChild(existing);
                    }
                    var value = document.CreateElement(name);
                    value.SetAttribute("type", name == "rules_checkout_enabled"
                        ? "boolean" : "string");
                    value.InnerText = name == "rules_checkout_enabled"
                        ? "true" : discountTypeId.ToString("D");
                    root.AppendChild(value);
                }

                // Case-insensitive on Windows NT and exact elsewhere, the same test RetireLegacy
                // applies.
                var comparison = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!string.Equals(PrivateStorage.DirectoryPath(stableDirectory, false),
                    PrivateStorage.DirectoryIdentity(legacyDirectory), comparison))
                {
                    // Must run before Save: RetireLegacy requires the stable and legacy bytes to
                    // be identical, which stops holding once the rules are written.
                    RetireLegacy(stableDirectory, legacyDirectory);
                }

                using (var memory = new MemoryStream())
                {
                    using (var writer = JsonReaderWriterFactory.CreateJsonWriter(
                        memory, Encoding.UTF8, false))
                    {
                        // Only the root element is written, so the output is the same JSON object
                        // with the two members replaced.
                        root.WriteTo(writer);
                        writer.Flush();
                    }
                    // Save re-validates the edited text, so the token, API URL and outbox still
                    // cannot change through this path.
                    Save(stableDirectory, Encoding.UTF8.GetString(memory.ToArray()));
                }
            }
        }

        /// <summary>
        /// Deletes the legacy copy once it is proven byte-identical to the stable one; a missing
        /// legacy file returns without change, and a missing stable file throws
        /// configuration_missing from Parse.
        /// </summary>
        public static void RetireLegacy(string stableDirectory, string legacyDirectory)
        {
            string stableDir = PrivateStorage.DirectoryPath(stableDirectory, false);
            string legacyDir = PrivateStorage.DirectoryIdentity(legacyDirectory);
            var comparison = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // With equal directories the legacy path is the stable file, and deleting it would
            // remove the only copy.
            if (string.Equals(stableDir, legacyDir, comparison))
            {
                throw new InvalidOperationException("configuration_paths_equal");
            }
            string stablePath = Path.Combine(stableDir, FileName);
            string legacyPath = Path.Combine(legacyDir, FileName);
            byte[] stable = PrivateStorage.Read(stablePath);
            // Parsed outside the lease so a missing or invalid stable file fails before the lock
            // is taken; the read inside the lease confirms it is still the same.
            Parse(stable);
            using (ConfigurationLease(stableDir))
            {
                RequireEqual(stable, PrivateStorage.Read(stablePath));
                byte[] legacy = PrivateStorage.ReadOptional(legacyPath);
                if (legacy == null)
                {
                    return;
                }
                Parse(legacy);
                RequireEqual(stable, legacy);
                // The stable file is flushed before anything is deleted, and the legacy file is
                // read once more so a change since the comparison stops the delete.
                PrivateStorage.Flush(stablePath);
                RequireEqual(legacy, PrivateStorage.Read(legacyPath));
                File.Delete(legacyPath);
                PrivateStorage.SyncDirectory(legacyDir);
            }
        }

        /// <summary>
        /// Returns a held lease for a caller that will create the configuration, failing with
        /// configuration_already_present if a stable or legacy config exists. The caller owns the
        /// lease and must dispose it on the same thread; on failure it is released here.
        /// </summary>
        internal static IDisposable BeginEnrollment(string stableDirectory, string legacyDirectory)
        {
            IDisposable lease = ConfigurationLease(stableDirectory);
            try
            {
                if (Load(stableDirectory, legacyDirectory) != null)
                {
                    throw new InvalidOperationException("configuration_already_present");
                }
                return lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reentrant per thread: the first call takes the file lock and records it, later calls on
        /// the same thread only raise Depth and must name the same directory, else
        /// configuration_lease_path_conflict. Example: ConfigureRules takes depth 1, its nested
        /// Load, RetireLegacy and Save each go to 2 and back, and the lock stream closes only when
        /// ConfigureRules' scope returns depth to 0.
        /// </summary>
        private static IDisposable ConfigurationLease(string directory)
        {
            string path = PrivateStorage.DirectoryPath(directory, false);
            ConfigurationLock state = activeConfigurationLock;
            if (state == null)
            {
                FileStream stream = PrivateStorage.Lock(path, LockName);
                try
                {
                    state = new ConfigurationLock
                    {
                        Directory = PrivateStorage.DirectoryPath(path, false),
                        Stream = stream,
                    };
                    activeConfigurationLock = state;
                }
                catch
                {
                    // Releases the stream if recording the state fails, so no lock outlives a
                    // failed lease.
                    stream.Dispose();
                    throw;
                }
            }
            else if (!string.Equals(state.Directory, path,
                Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                throw new InvalidOperationException("configuration_lease_path_conflict");
            }
            state.Depth++;
            return new ConfigurationScope(state);
        }

        private sealed class ConfigurationLock
        {
            internal string Directory;
            internal FileStream Stream;
            internal int Depth;
        }

        /// <summary>
        /// One scope per ConfigurationLease call; disposing it undoes exactly one depth increment.
        /// </summary>
        private sealed class ConfigurationScope : IDisposable
        {
            private readonly ConfigurationLock state;
            private bool disposed;

            internal ConfigurationScope(ConfigurationLock state)
            {
                this.state = state;
            }

            public void Dispose()
            {
                // A second Dispose of the same scope is ignored, so it cannot decrement the depth
                // twice.
                if (disposed)
                {
                    return;
                }
                // The active lock is per thread, so disposing on another thread finds a different
                // or null state and throws instead of releasing this thread's lock.
                if (!ReferenceEquals(activeConfigurationLock, state))
                {
                    throw new InvalidOperationException("configuration_lease_thread_mismatch");
                }
                disposed = true;
                // Only the outermost scope clears the thread's record and closes the lock stream.
                if (--state.Depth != 0)
                {
                    return;
                }
                activeConfigurationLock = null;
                state.Stream.Dispose();
            }
        }

        /// <summary>
        /// Null bytes mean configuration_missing; bad UTF-8, malformed JSON, a null result or a
        /// blank token all become configuration_invalid.
        /// </summary>
        private static Config Parse(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new InvalidOperationException("configuration_missing");
            }
            try
            {
                // The reader consumes a leading BOM, and the throwing UTF-8 decoder turns invalid
                // byte sequences into DecoderFallbackException.
                using (var stream = new MemoryStream(bytes))
                using (var reader = new StreamReader(stream,
                    new UTF8Encoding(false, true), true))
                {
                    Config config = Json.Read<Config>(reader.ReadToEnd());
                    if (config == null || string.IsNullOrWhiteSpace(config.Token))
                    {
                        throw new InvalidOperationException("configuration_invalid");
                    }
                    return config;
                }
            }
            catch (SerializationException)
            {
                throw new InvalidOperationException("configuration_invalid");
            }
            catch (System.Text.DecoderFallbackException)
            {
                throw new InvalidOperationException("configuration_invalid");
            }
        }

        /// <summary>
        /// With no previous file any configuration is accepted. Otherwise token and effective API
        /// must match exactly, so a blank api_url equals an explicit default, and the outbox must
        /// match with null treated as empty.
        /// </summary>
        private static void ValidateUpdate(byte[] previous, Config incoming)
        {
            if (previous == null)
            {
                return;
            }
            Config current = Parse(previous);
            if (current.Token != incoming.Token || current.Api != incoming.Api)
            {
                throw new InvalidOperationException("configuration_binding_conflict");
            }
            if ((current.OutboxDir ?? "") != (incoming.OutboxDir ?? ""))
            {
                throw new InvalidOperationException("configuration_outbox_conflict");
            }
        }

        /// <summary>
        /// Throws configuration_conflict whenever PrivateStorage.Equal reports the two byte arrays
        /// as different.
        /// </summary>
        private static void RequireEqual(byte[] left, byte[] right)
        {
            if (!PrivateStorage.Equal(left, right))
            {
                throw new InvalidOperationException("configuration_conflict");
            }
        }

        // Эффективный URL: задан явно → он, иначе по умолчанию прод.
        public string Api
        {
            get
            {
                // A whitespace-only ApiUrl counts as unset.
                return !string.IsNullOrWhiteSpace(ApiUrl) ? ApiUrl : "https://app.loyalty-service.example";
            }
        }

        // Effective HTTP timeout: configured value when positive, otherwise a 10-second default.
        public TimeSpan Timeout
        {
            get
            {
                const int defaultSeconds = 10;
                // Example: TimeoutSeconds 0 or -5 gives 10 seconds; 25 gives 25 seconds.
                int seconds = TimeoutSeconds > 0 ? TimeoutSeconds : defaultSeconds;
                return TimeSpan.FromSeconds(seconds);
            }
        }
    }

    /// <summary>
    /// Helpers that fingerprint the stored binding and prove directory layouts for renames and
    /// plugin location.
    /// </summary>
    internal static class ConfigurationLocation
    {
        /// <summary>
        /// Windows NT compares paths without case, other platforms exactly.
        /// </summary>
        private static StringComparison Comparison
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            }
        }

        /// <summary>
        /// Returns null when the file is absent; otherwise it hashes only the binding fields
        /// (effective API, token, outbox with null as empty), so edits to timeout, card pattern or
        /// rules leave the fingerprint unchanged.
        /// </summary>
        internal static string ConfigFingerprint(string directory)
        {
            var bytes = PrivateStorage.Read(Path.Combine(directory, Config.FileName));
            if (bytes == null)
            {
                return null;
            }
            var config = Json.Read<Config>(System.Text.Encoding.UTF8.GetString(bytes));
            if (config == null || string.IsNullOrWhiteSpace(config.Token))
            {
                throw new InvalidOperationException("configuration_invalid");
            }
            var binding = new Config { ApiUrl = config.Api, Token = config.Token,
                OutboxDir = config.OutboxDir ?? "" };
            return Fingerprint(Json.Write(binding));
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, returned as 64 lowercase hex characters without separators.
        /// </summary>
        internal static string Fingerprint(string value)
        {
            using (var digest = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Only schemas 0 and 1 are accepted. Schema 1 requires both the config and device
        /// fingerprints to be unchanged; schema 0 only rejects a config fingerprint with no device
        /// fingerprint. Example: schema 0 with config non-null and device null throws
        /// connection_locator_binding_changed.
        /// </summary>
        internal static void RequireMigratedBinding(int schema, string previousConfig,
            string previousDevice, string config, string device)
        {
            if ((schema != 0 && schema != 1)
                || (schema == 1 && (previousConfig != config || previousDevice != device))
                || (schema == 0 && config != null && device == null))
            {
                throw new InvalidOperationException("connection_locator_binding_changed");
            }
        }

        // Accepts a rename only when the previous data directory is gone, both data directories
        // share a parent, both plugin directories sit in the front's Plugins folder, and each data
        // directory has the known name of its plugin directory.
        internal static bool IsVendorRename(string previous, string current, string previousPlugin,
            string currentPlugin, string front)
        {
            // Without a previous data or plugin directory there is nothing to rename from.
            if (previous == null || previousPlugin == null)
            {
                return false;
            }
            previous = PrivateStorage.DirectoryIdentity(previous);
            current = PrivateStorage.DirectoryIdentity(current);
            previousPlugin = PrivateStorage.DirectoryIdentity(previousPlugin);
            currentPlugin = PrivateStorage.DirectoryIdentity(currentPlugin);
            string plugins = PrivateStorage.DirectoryIdentity(Path.Combine(front, "Plugins"));
            if (Directory.Exists(previous) || !Directory.Exists(current)
                || !Directory.Exists(currentPlugin)
                || !Same(Path.GetDirectoryName(previous), Path.GetDirectoryName(current))
                || !Same(Path.GetDirectoryName(previousPlugin), plugins)
                || !Same(Path.GetDirectoryName(currentPlugin), plugins)
                || !Same(Path.GetFileName(previous), Path.GetFileName(previousPlugin))
                || !Same(Path.GetFileName(current), Path.GetFileName(currentPlugin))
                || !KnownName(Path.GetFileName(previous)) || !KnownName(Path.GetFileName(current)))
            {
                return false;
            }
            // These calls run only after every check has passed, and they can still throw instead
            // of returning true.
            PrivateStorage.DirectoryPath(Path.GetDirectoryName(current), false);
            PrivateStorage.RequirePrivateDirectory(current);
            return true;
        }

        internal static string PluginFrontDirectory(string pluginDirectory)
        {
            string directory = PrivateStorage.DirectoryIdentity(pluginDirectory);
            string plugins = Path.GetDirectoryName(directory);
            if (!Directory.Exists(directory) || plugins == null
                || !Same(Path.GetFileName(plugins), "Plugins")
                || !KnownName(Path.GetFileName(directory)))
            {
                throw new InvalidOperationException("connection_plugin_layout_unproven");
            }
            // This returns the directory above Plugins. For example, a plugin at
            // front\Plugins\ZenraLor.Loyalty gives front.
            return PrivateStorage.DirectoryIdentity(Path.GetDirectoryName(plugins));
        }

        private static bool Same(string left, string right)
        {
            return string.Equals(left, right, Comparison);
        }

        /// <summary>
        /// Accepts the bare plugin name, or that name followed by a dot and an API listed in
        /// FrontHostContracts.SupportedApis.
        /// </summary>
        private static bool KnownName(string name)
        {
            return Same(name, "ZenraLor.Loyalty")
                || System.Linq.Enumerable.Any(FrontHostContracts.SupportedApis,
                    api => Same(name, "ZenraLor.Loyalty." + api));
        }
    }
}
