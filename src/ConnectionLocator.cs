/*
 * Writes a JSON locator file under the common application data folder. It records the
 * configuration, plugin and front directories, the front executable, the terminal id, the SDK name
 * and version, the Windows user SID and two binding fingerprints. Publish first checks that the
 * locator folder exists, then proves the host executable and checks it against the SDK contract.
 * Under a file lock it compares any existing locator with the new values, rejects a changed
 * authority, and then writes atomically. A missing folder or an unproven host only logs a warning;
 * other failures throw.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using ZenraLor.Loyalty.Core;
using Resto.Front.Api;

namespace ZenraLor.Loyalty
{
    /// <summary>
    /// Публикует файл-локатор с каталогом конфигурации, каталогом плагина и подтверждённой
    /// идентичностью главного процесса iikoFront. Если каталог локатора не подготовлен или
    /// главный процесс не удаётся подтвердить, публикация пропускается с предупреждением в журнале.
    /// </summary>
    internal static class ConnectionLocator
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// MainProcessId is left out of the JSON when null, which happens when the process-id
        /// method is not available; Version and BindingSchema are always written as 1.
        /// </summary>
        [DataContract]
        private sealed class Locator
        {
            [DataMember(Name = "version", IsRequired = true)]
            public int Version;
            [DataMember(Name = "configuration_directory", IsRequired = true)]
            public string ConfigurationDirectory;
            [DataMember(Name = "plugin_directory", IsRequired = true)]
            public string PluginDirectory;
            [DataMember(Name = "front_directory", IsRequired = true)]
            public string FrontDirectory;
            [DataMember(Name = "front_terminal_id", IsRequired = true)]
            public Guid Terminal;
            [DataMember(Name = "sdk_api", IsRequired = true)]
            public string SdkApi;
            [DataMember(Name = "sdk_version", IsRequired = true)]
            public string SdkVersion;
            [DataMember(Name = "front_executable", IsRequired = true)]
            public string FrontExecutable;
            [DataMember(Name = "observedfront_process_id", EmitDefaultValue = false)]
            public int? MainProcessId;
            [DataMember(Name = "front_windows_sid")]
            public string WindowsSid;
            [DataMember(Name = "binding_schema")]
            public int BindingSchema;
            [DataMember(Name = "config_binding_sha256")]
            public string ConfigFingerprint;
            [DataMember(Name = "device_binding_sha256")]
            public string DeviceFingerprint;
        }

        internal static void Publish(string configurationDirectory, string pluginDirectory, Guid terminal)
        {
            string locatorRoot;
            try {
                locatorRoot = PrivateStorage.DirectoryPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenraLor", "installation", "config-location"), false);
                // GetAttributes only probes the folder; if it is missing or inaccessible,
                // publication ends with a not-prepared warning instead of an exception.
                File.GetAttributes(locatorRoot);
            } catch (FileNotFoundException) { NotPrepared(); return; }
            catch (DirectoryNotFoundException) { NotPrepared(); return; }
            catch (UnauthorizedAccessException) { NotPrepared(); return; }
            // The privacy check runs only once the folder is known to exist, and a failure here
            // throws instead of warning.
            PrivateStorage.RequirePrivateDirectory(locatorRoot);
            // The parameterless SDK method is looked up by reflection, so SDK builds that lack it
            // still work; a null lookup selects the plugin-directory route below.
            var getProcessId = typeof(IPluginIntegrationService).GetMethod("GetMainApplicationProcessId", Type.EmptyTypes);
            var sdk = typeof(PluginContext).Assembly;
            var sdkBinding = FrontHostContracts.VerifySdk(sdk);
            string frontExecutable;
            int? processId = null;
            try {
                // With no process id available, the executable is derived from the plugin
                // directory. The call passes the application version, the assembly-name suffix
                // (for example "Resto.Front.Api.X" gives "X"), the four-part version, the assembly
                // hash and the SDK verification result.
                if (getProcessId == null) frontExecutable = FrontHostContracts.MainFromPluginDirectory(pluginDirectory, PluginContext.Integration.GetApplicationVersion(), sdk.GetName().Name.Substring("Resto.Front.Api.".Length), sdk.GetName().Version.ToString(4), SelfCheckIdentity.AssemblyHash(sdk), sdkBinding);
                else {
                    // The return type is checked before the unboxing cast, so a changed signature
                    // ends in the catch below as an unproven-identity warning.
                    if (getProcessId.ReturnType != typeof(int)) throw new InvalidOperationException("main_process_method_contract");
                    processId = (int)getProcessId.Invoke(PluginContext.Integration, null);
                    frontExecutable = MainProcessExecutable(processId.Value);
                }
            } catch (Exception exception) {
                // Reflection wraps the method's own exception in TargetInvocationException, so the
                // inner one is unwrapped. The reason joins the type name with the native error or
                // HResult; for example, a Win32Exception with code 5 gives
                // "main_process_Win32Exception_5".
                var actual = exception as TargetInvocationException != null && exception.InnerException != null ? exception.InnerException : exception;
                int error = (actual as Win32Exception) != null ? ((Win32Exception)actual).NativeErrorCode : actual.HResult;
                Unproven("main_process_" + actual.GetType().Name + "_" + error);
                return;
            }
            var sdkName = sdk.GetName();
            // The API suffix is cut from the name by prefix length, so the name must carry that
            // prefix; a mismatch here throws instead of logging.
            if (!sdkName.Name.StartsWith("Resto.Front.Api.", StringComparison.Ordinal)) throw new InvalidOperationException("connection_sdk_identity_unavailable");
            // Whichever route produced the executable, it must match the SDK contract; a mismatch
            // logs a warning and skips publication.
            if (!FrontHostContracts.MainExecutable(frontExecutable, sdkName.Name.Substring("Resto.Front.Api.".Length), sdkName.Version.ToString(4), SelfCheckIdentity.AssemblyHash(sdk), sdkBinding)) { Unproven("main_contract_mismatch"); return; }
            string frontDirectory = PrivateStorage.DirectoryIdentity(Path.GetDirectoryName(frontExecutable));
            string config = PrivateStorage.DirectoryPath(configurationDirectory, false);
            string plugin = PrivateStorage.DirectoryIdentity(pluginDirectory);
            // The SID is set only on Windows NT and is null elsewhere. It is compared with the
            // stored SID, so a locator written under another Windows user is refused.
            string sid = System.Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value : null;
            string locatorPath = Path.Combine(locatorRoot, "locator.json");
            // The lock covers reading the old locator, computing the fingerprints and writing the
            // new one, so two publishers cannot interleave between the comparison and the write.
            using (PrivateStorage.Lock(locatorRoot, ".locator.lock")) {
                string configFingerprint = ConfigurationLocation.ConfigFingerprint(config);
                string deviceFingerprint = ConnectionClient.BindingFingerprint(Path.Combine(config, ".connection"), terminal);
                var current = PrivateStorage.Read(locatorPath);
                if (current != null) {
                    Locator old;
                    // An unreadable existing locator throws instead of being overwritten.
                    try { old = Json.Read<Locator>(Encoding.UTF8.GetString(current)); } catch (Exception) { throw new InvalidOperationException("connection_locator_invalid"); }
                    // An existing locator may be replaced only if it has version 1 and the same
                    // terminal, SID and front directory. Its configuration directory must also be
                    // the same, or else the change must be accepted as a vendor rename.
                    if (old == null || old.Version != 1 || old.Terminal != terminal || old.WindowsSid != sid || !Same(old.FrontDirectory, frontDirectory) || (!Same(old.ConfigurationDirectory, config) && !ConfigurationLocation.IsVendorRename(old.ConfigurationDirectory, config, old.PluginDirectory, plugin, frontDirectory))) throw new InvalidOperationException("connection_locator_authority_changed");
                    // After an accepted rename, the old and new fingerprints must show that the
                    // binding migrated; the old schema number is passed along with them.
                    if (!Same(old.ConfigurationDirectory, config)) ConfigurationLocation.RequireMigratedBinding(old.BindingSchema, old.ConfigFingerprint, old.DeviceFingerprint, configFingerprint, deviceFingerprint);
                }
                var value = new Locator { Version = 1, ConfigurationDirectory = config, PluginDirectory = plugin, FrontDirectory = frontDirectory, Terminal = terminal,
                    SdkApi = sdkName.Name.Substring("Resto.Front.Api.".Length), SdkVersion = sdkName.Version.ToString(4), FrontExecutable = Path.GetFullPath(frontExecutable), MainProcessId = processId, WindowsSid = sid,
                    BindingSchema = 1, ConfigFingerprint = configFingerprint, DeviceFingerprint = deviceFingerprint };
                // The last argument tells AtomicWrite whether a locator already existed when it
                // was read under the lock.
                PrivateStorage.AtomicWrite(locatorPath, Encoding.UTF8.GetBytes(Json.Write(value)), current != null);
            }
        }

        /// <summary>
        /// A null stored path never matches. The stored path is normalised through
        /// DirectoryIdentity before comparison with the already normalised current value, ignoring
        /// case on Windows NT and respecting case elsewhere.
        /// </summary>
        private static bool Same(string left, string right) {
            return left != null && string.Equals(PrivateStorage.DirectoryIdentity(left), right, Environment.OSVersion.Platform == PlatformID.Win32NT ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        private static void NotPrepared() { PluginContext.Log.Warn("ZenraLor connection: bridge_not_prepared"); }
        private static void Unproven(string reason) { PluginContext.Log.Warn("ZenraLor connection: bridge_identity_unproven " + reason); }

        /// <summary>
        /// Возвращает путь к исполняемому файлу главного процесса. На Windows процесс
        /// открывается только для запроса ограниченных сведений.
        /// </summary>
        internal static string MainProcessExecutable(int pid)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                // Outside Windows, the path comes from the main module of the running process.
                using (var running = System.Diagnostics.Process.GetProcessById(pid)) return running.MainModule.FileName;
            }
            IntPtr process = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
            if (process == IntPtr.Zero) throw new Win32Exception();
            try {
                // A 32768-character buffer allows long paths; size goes in as the capacity, and
                // the call replaces it with the written length.
                var name = new StringBuilder(32768);
                int size = name.Capacity;
                // 0 — путь в формате Win32, а не ядерный (\Device\HarddiskVolume…).
                if (!QueryFullProcessImageName(process, 0, name, ref size)) throw new Win32Exception();
                return name.ToString();
            } finally {
                // The handle is closed even when the query throws.
                CloseHandle(process);
            }
        }
    }
}
