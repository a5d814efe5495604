/*
 * Loads a table of supported Front API profiles from a JSON resource embedded in this assembly,
 * and answers compatibility questions against that table. The whole table is rejected if any
 * profile is malformed. Supports checks the front version range and the SDK hash. VerifySdk hashes
 * an SDK assembly that is already loaded. MainExecutable ties a host executable to a runtime row,
 * and MainFromPluginDirectory uses both to find and prove the host that sits beside a plugin
 * directory. Hashes are SHA-256 values written as 64 lowercase hex characters and compared as
 * exact strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace ZenraLor.Loyalty.Core
{
    public static class FrontHostContracts
    {
        /// <summary>
        /// This runs during type initialization, so a missing or invalid resource makes every later
        /// use of the class fail with a TypeInitializationException.
        /// </summary>
        private static readonly Table Contracts = Read();
        public static string[] SupportedApis { get { return Contracts.Profiles.Keys.ToArray(); } }

        public static bool Supports(string api, string frontVersion, string sdkVersion, string sdkSha256, string contractSha256 = null)
        {
            Profile spec; Version front, sdk;
            // Rejects a null or unknown api, versions that do not parse, and a front version
            // outside the range from minimum up to but not including maximum. With minimum 9.0 and
            // maximum 10.0, front 9.5 passes and 10.0 fails. It also rejects an SDK hash that is
            // not lowercase 64-hex or is all zeros.
            if (!Contracts.Profiles.TryGetValue(api ?? "", out spec) || !Version.TryParse(frontVersion, out front) || !Version.TryParse(sdkVersion, out sdk) || front < Version.Parse(spec.Front.Minimum) || front >= Version.Parse(spec.Front.Maximum) || !HashValid(sdkSha256) || sdkSha256 == new string('0', 64)) return false;
            // An SDK passes in one of two ways. Its exact version and hash pair may appear among
            // the known SDKs. Otherwise its version must be at least the build SDK version and
            // below the front maximum, and the caller must supply the profile's contract hash.
            return Known(spec).Any(row => row.Version == sdkVersion && row.Sha256 == sdkSha256) || (sdk >= Version.Parse(spec.Build.Version) && sdk < Version.Parse(spec.Front.Maximum) && contractSha256 != null && contractSha256 == spec.Contract.Sha256);
        }

        /// <summary>
        /// Takes the profile key from the assembly name after the fixed prefix, so an assembly
        /// named Resto.Front.Api.V9 maps to profile V9.
        /// </summary>
        public static string VerifySdk(Assembly sdk)
        {
            var name = sdk.GetName();
            Profile spec;
            if (!name.Name.StartsWith("Resto.Front.Api.", StringComparison.Ordinal) || !Contracts.Profiles.TryGetValue(name.Name.Substring("Resto.Front.Api.".Length), out spec)) throw new InvalidOperationException("host_sdk_api_not_supported");
            string hash;
            using (var source = File.OpenRead(sdk.Location))
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
            if (!Known(spec).Any(row => row.Version == name.Version.ToString(4) && row.Sha256 == hash) && !SdkContractShape.Supports(sdk, spec.Contract.Members, spec.Contract.Sha256)) throw new InvalidOperationException("host_sdk_contract_mismatch");
            return spec.Contract.Sha256;
        }

        public static bool MainExecutable(string path, string api, string sdkVersion, string sdkSha256, string contractSha256 = null)
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            // Builds a four-part string from the file version fields so it can be compared with
            // the front_version text in the table.
            var front = new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart).ToString(4);
            if (!Supports(api, front, sdkVersion, sdkSha256, contractSha256)) return false;
            var spec = Contracts.Profiles[api];
            // If no runtime row pins this front version and SDK hash, the check falls back to the
            // file name alone. The name must match one of the two host executable names, ignoring
            // case.
            if (spec.Runtimes.Where(row => row.FrontVersion == front && row.Sdk.Sha256 == sdkSha256).ToArray().Length == 0) return new[] { "Resto.Front.Main.exe", "iikoFront.Net.exe" }.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
            using (var source = File.OpenRead(path)) using (var sha = SHA256.Create()) {
                var hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
                // If a row does pin them, the executable's content hash must match a row on which
                // the front version, main version, main name, SDK version and SDK hash all agree.
                return spec.Runtimes.Any(row => row.FrontVersion == front && row.Main.Version == front && row.Main.Sha256 == hash && string.Equals(row.Main.Name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase) && row.Sdk.Version == sdkVersion && row.Sdk.Sha256 == sdkSha256);
            }
        }

        public static string MainFromPluginDirectory(string pluginDirectory, string expectedVersion, string api, string sdkVersion, string sdkSha256, string contractSha256)
        {
            var front = ConfigurationLocation.PluginFrontDirectory(pluginDirectory);
            // The SDK DLL next to the host must hash to the claimed sdkSha256, which ties the
            // claimed value to the file actually present.
            using (var source = File.OpenRead(Path.Combine(front, "Resto.Front.Api." + api + ".dll"))) using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant() != sdkSha256) throw new InvalidOperationException("connection_front_sdk_file_mismatch");
            // Exactly one of the two executables may exist. Finding both or neither fails on the
            // next line.
            var main = new[] { "Resto.Front.Main.exe", "iikoFront.Net.exe" }.Select(name => Path.Combine(front, name)).Where(File.Exists).ToArray();
            if (main.Length != 1 || !MainExecutable(main[0], api, sdkVersion, sdkSha256, contractSha256)) throw new InvalidOperationException("connection_main_layout_unproven");
            var version = FileVersionInfo.GetVersionInfo(main[0]);
            // The executable's version must equal expectedVersion as an exact four-part string.
            // For example, 9.1 does not match 9.1.0.0.
            if (new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart).ToString(4) != expectedVersion) throw new InvalidOperationException("connection_main_version_mismatch");
            return main[0];
        }

        private static Table Read()
        {
            using (var source = typeof(FrontHostContracts).Assembly.GetManifestResourceStream("ZenraLor.Loyalty.FrontHostContracts.json"))
            {
                if (source == null) throw new InvalidOperationException("front_host_contracts_resource_missing");
                var value = (Table)new DataContractJsonSerializer(typeof(Table), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(source);
                // The table must have schema 1, exactly five profiles, and include both V9 and
                // V9Preview7.
                if (value == null || value.Schema != 1 || value.Profiles == null || value.Profiles.Count != 5 || !value.Profiles.ContainsKey("V9") || !value.Profiles.ContainsKey("V9Preview7")) throw new InvalidOperationException("front_host_contracts_invalid");
                foreach (var pair in value.Profiles) {
                    var spec = pair.Value;
                    Version ignored; Guid guid;
                    // Within each profile, every SDK record's api must equal the profile's
                    // dictionary key. The fingerprint recomputed from the contract members must
                    // equal the stored contract sha256. Each runtime's main version must equal its
                    // front version, and its main name must be a bare file name with no directory
                    // part.
                    if (spec == null || !SdkValid(spec.Build, pair.Key) || spec.Runtimes == null || spec.Compatible == null || spec.Compatible.Any(sdk => !SdkValid(sdk, pair.Key)) || spec.Front == null || !Version.TryParse(spec.Front.Minimum, out ignored) || !Version.TryParse(spec.Front.Maximum, out ignored) || spec.Contract == null || SdkContractShape.Fingerprint(spec.Contract.Members) != spec.Contract.Sha256 || spec.Runtimes.Any(row => row == null || !Version.TryParse(row.FrontVersion, out ignored) || !SdkValid(row.Sdk, pair.Key) || row.Main == null || row.Main.Version != row.FrontVersion || !HashValid(row.Main.Sha256) || !Guid.TryParse(row.Main.Mvid, out guid) || row.Main.Name != Path.GetFileName(row.Main.Name))) throw new InvalidOperationException("front_host_contracts_invalid");
                }
                return value;
            }
        }

        private static bool HashValid(string value) { return Regex.IsMatch(value ?? "", "^[0-9a-f]{64}$"); }
        /// <summary>
        /// Lists the build SDK, then the compatible SDKs, then each runtime's SDK. A duplicate
        /// entry does not change the Any checks that consume this list.
        /// </summary>
        private static IEnumerable<Sdk> Known(Profile profile) { return new[] { profile.Build }.Concat(profile.Compatible).Concat(profile.Runtimes.Select(row => row.Sdk)); }
        /// <summary>
        /// The mvid only has to parse as a Guid, and the all-zero Guid also passes.
        /// </summary>
        private static bool SdkValid(Sdk value, string api) { Version ignored; Guid guid; return value != null && value.Api == api && Version.TryParse(value.Version, out ignored) && HashValid(value.Sha256) && Guid.TryParse(value.Mvid, out guid); }

        [DataContract]
        private sealed class Table
        {
            /// <summary>
            /// IsRequired on these members makes ReadObject throw when a field is absent, so Read
            /// never sees a partly filled record.
            /// </summary>
            [DataMember(Name = "schema", IsRequired = true)] public int Schema;
            [DataMember(Name = "profiles", IsRequired = true)] public Dictionary<string, Profile> Profiles;
        }

        [DataContract]
        private sealed class Profile
        {
            [DataMember(Name = "build_sdk", IsRequired = true)] public Sdk Build;
            [DataMember(Name = "host_runtimes", IsRequired = true)] public Runtime[] Runtimes;
            [DataMember(Name = "compatible_sdks", IsRequired = true)] public Sdk[] Compatible;
            [DataMember(Name = "front", IsRequired = true)] public Bounds Front;
            [DataMember(Name = "contract", IsRequired = true)] public Contract Contract;
        }

        [DataContract]
        private sealed class Bounds
        {
            [DataMember(Name = "minimum", IsRequired = true)] public string Minimum;
            /// <summary>
            /// The front version must be strictly below this bound.
            /// </summary>
            [DataMember(Name = "maximum_exclusive", IsRequired = true)] public string Maximum;
        }

        [DataContract]
        private sealed class Contract
        {
            [DataMember(Name = "sha256", IsRequired = true)] public string Sha256;
            [DataMember(Name = "members", IsRequired = true)] public string[] Members;
        }

        [DataContract]
        private sealed class Runtime
        {
            [DataMember(Name = "front_version", IsRequired = true)] public string FrontVersion;
            [DataMember(Name = "main", IsRequired = true)] public Main Main;
            [DataMember(Name = "sdk", IsRequired = true)] public Sdk Sdk;
        }

        [DataContract]
        private sealed class Main
        {
            [DataMember(Name = "name", IsRequired = true)] public string Name;
            [DataMember(Name = "file_version", IsRequired = true)] public string Version;
            [DataMember(Name = "sha256", IsRequired = true)] public string Sha256;
            [DataMember(Name = "mvid", IsRequired = true)] public string Mvid;
        }

        [DataContract]
        private sealed class Sdk
        {
            [DataMember(Name = "api", IsRequired = true)] public string Api;
            [DataMember(Name = "version", IsRequired = true)] public string Version;
            [DataMember(Name = "sha256", IsRequired = true)] public string Sha256;
            [DataMember(Name = "mvid", IsRequired = true)] public string Mvid;
        }
    }
}
