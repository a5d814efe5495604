/*
 * Claims a loyalty connection for this front terminal by posting a one-time code to the service's
 * install endpoint, and returns the assigned terminal ID and the configuration JSON from the
 * reply. Per-terminal state lives in device.json inside a private directory. Connect creates that
 * file with a random nonce before the request and stores the returned terminal ID after it;
 * MarkConfigured or ObserveConfigured later set Configured, each under the .connection.lock file.
 * ReadDevice checks every read of that file against the expected terminal. ConnectionHostIdentity
 * validates the host versions and SDK hashes sent with the claim, and ConnectionResult carries the
 * reply.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ZenraLor.Loyalty.Core
{
    public sealed class ConnectionClient
    {
        private const string DeviceFile = "device.json";
        /// <summary>
        /// A 1 MiB (1,048,576 byte) cap on the reply, applied both as the HttpClient buffer limit
        /// and again in Response.
        /// </summary>
        private const int MaximumReplyBytes = 1024 * 1024;
        private readonly Uri endpoint;
        private readonly string directory;
        private readonly ConnectionHostIdentity identity;

        public ConnectionClient(Uri endpoint, string deviceStateDirectory,
            ConnectionHostIdentity identity)
        {
            // Only two endpoints pass: HTTPS to the fixed service host on its default port, or
            // plain HTTP to an IPv4 or IPv6 loopback literal on any port; a host name such as
            // localhost fails because it is not an IP address. The base must be the bare root with
            // no user info, query or fragment.
            if (endpoint == null || !endpoint.IsAbsoluteUri
                || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Query)
                || !string.IsNullOrEmpty(endpoint.Fragment)
                || endpoint.AbsolutePath != "/"
                || !((endpoint.Scheme == Uri.UriSchemeHttps
                    && endpoint.Host == "app.loyalty-service.example" && endpoint.IsDefaultPort)
                    || (endpoint.Scheme == Uri.UriSchemeHttp
                    && IPAddress.TryParse(endpoint.DnsSafeHost, out IPAddress address)
                    && IPAddress.IsLoopback(address))))
            {
                throw new InvalidOperationException("connection_endpoint_not_allowed");
            }
            this.identity = identity ?? throw new ArgumentNullException("identity");
            // The install path replaces the root path, so requests go to /api/pos/v1/install on
            // the validated host.
            this.endpoint = new Uri(endpoint, "/api/pos/v1/install");
            directory = PrivateStorage.DirectoryPath(deviceStateDirectory, true);
            PrivateStorage.RequirePrivateDirectory(directory);
        }

        /// <summary>
        /// Fails with connection_already_configured once the device is marked configured, and with
        /// connection_terminal_changed if a retried claim gets a different terminal ID than an
        /// earlier one.
        /// </summary>
        public ConnectionResult Connect(string code)
        {
            // Null, whitespace-only or over 2048 characters is rejected before any file or network
            // access; the code is trimmed only when sent.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 2048)
            {
                throw new InvalidOperationException("connection_code_invalid");
            }
            using (PrivateStorage.Lock(directory, ".connection.lock"))
            {
                Device device = ReadDevice(directory, identity.FrontTerminalId);
                if (device != null && device.Configured)
                {
                    throw new InvalidOperationException("connection_already_configured");
                }
                // The nonce is persisted before the request, so a retry after a failed or lost
                // reply sends the same nonce instead of a new one.
                if (device == null)
                {
                    // 32 random bytes become 64 lowercase hex characters, the form ReadDevice
                    // requires.
                    byte[] bytes = new byte[32];
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                    {
                        random.GetBytes(bytes);
                    }
                    device = new Device
                    {
                        Version = 1,
                        FrontTerminalId = identity.FrontTerminalId,
                        Nonce = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(),
                    };
                    PrivateStorage.AtomicWrite(Path.Combine(directory, DeviceFile),
                        Encoding.UTF8.GetBytes(Json.Write(device)), false);
                }
                string request = Json.Write(new Claim
                {
                    Code = code.Trim(),
                    DeviceNonce = device.Nonce,
                    FrontVersion = identity.FrontVersion,
                    FrontApi = identity.FrontApi,
                    HostSdkVersion = identity.HostSdkVersion,
                    HostSdkSha256 = identity.HostSdkSha256,
                    HostSdkContractSha256 = identity.HostSdkContractSha256,
                });
                ConnectionResult result = Post(request);
                // A terminal ID from an earlier successful claim binds this device; a different
                // one from the service throws, and the stored one is kept.
                if (device.TerminalId != null && device.TerminalId != result.TerminalId)
                {
                    throw new InvalidOperationException("connection_terminal_changed");
                }
                device.TerminalId = result.TerminalId;
                // Configured is left unchanged here; only MarkConfigured or ObserveConfigured set
                // it.
                PrivateStorage.AtomicWrite(Path.Combine(directory, DeviceFile),
                    Encoding.UTF8.GetBytes(Json.Write(device)), true);
                return result;
            }
        }

        /// <summary>
        /// Requires a completed claim, meaning a stored terminal ID, before marking the device
        /// configured.
        /// </summary>
        internal void MarkConfigured()
        {
            using (PrivateStorage.Lock(directory, ".connection.lock"))
            {
                Device device = ReadDevice(directory, identity.FrontTerminalId);
                if (device == null || device.TerminalId == null)
                {
                    throw new InvalidOperationException("connection_claim_missing");
                }
                device.Configured = true;
                PrivateStorage.AtomicWrite(Path.Combine(directory, DeviceFile),
                    Encoding.UTF8.GetBytes(Json.Write(device)), true);
            }
        }

        /// <summary>
        /// Reads without the connection lock; a missing device passes, and a configured one throws
        /// connection_binding_without_config.
        /// </summary>
        internal static void RequirePendingBinding(string directory, Guid terminal)
        {
            Device device = ReadDevice(directory, terminal);
            if (device != null && device.Configured)
            {
                throw new InvalidOperationException("connection_binding_without_config");
            }
        }

        /// <summary>
        /// Hashes Version, FrontTerminalId, TerminalId and Nonce but not Configured, so marking the
        /// device configured leaves the fingerprint unchanged; null when no device file exists.
        /// </summary>
        internal static string BindingFingerprint(string directory, Guid terminal)
        {
            Device device = ReadDevice(directory, terminal);
            if (device == null)
            {
                return null;
            }
            var binding = new Device { Version = device.Version, FrontTerminalId = device.FrontTerminalId,
                TerminalId = device.TerminalId, Nonce = device.Nonce };
            return ConfigurationLocation.Fingerprint(Json.Write(binding));
        }

        /// <summary>
        /// Repeat calls change nothing once the device is configured. With no file it writes a
        /// configured device with no nonce or terminal ID, which ReadDevice accepts only because
        /// Configured is true.
        /// </summary>
        internal static void ObserveConfigured(string directory, Guid terminal)
        {
            directory = PrivateStorage.DirectoryPath(directory, true);
            PrivateStorage.RequirePrivateDirectory(directory);
            using (PrivateStorage.Lock(directory, ".connection.lock"))
            {
                Device existing = ReadDevice(directory, terminal);
                if (existing != null && existing.Configured)
                {
                    return;
                }
                // True only when a file already existed, and passed on to AtomicWrite.
                bool replace = existing != null;
                Device device = existing ?? new Device { Version = 1, FrontTerminalId = terminal };
                device.Configured = true;
                PrivateStorage.AtomicWrite(Path.Combine(directory, DeviceFile),
                    Encoding.UTF8.GetBytes(Json.Write(device)), replace);
            }
        }

        /// <summary>
        /// Returns null when no file exists. Any deserialization failure or broken rule throws
        /// connection_device_invalid: version must be 1, FrontTerminalId must equal the caller's
        /// terminal, a present or required nonce must be 64 lowercase hex, and a present terminal
        /// ID must be a non-empty GUID.
        /// </summary>
        private static Device ReadDevice(string directory, Guid terminal)
        {
            byte[] bytes = PrivateStorage.Read(Path.Combine(directory, DeviceFile));
            if (bytes == null)
            {
                return null;
            }
            Device device;
            try
            {
                device = Json.Read<Device>(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception)
            {
                throw new InvalidOperationException("connection_device_invalid");
            }
            if (device == null || device.Version != 1 || device.FrontTerminalId != terminal
                || ((device.Nonce != null || !device.Configured)
                    && !Regex.IsMatch(device.Nonce ?? "", "^[0-9a-f]{64}$"))
                || (device.TerminalId != null && (!Guid.TryParse(device.TerminalId, out Guid parsed)
                    || parsed == Guid.Empty))
                || (!device.Configured && device.Nonce == null))
            {
                throw new InvalidOperationException("connection_device_invalid");
            }
            return device;
        }

        private ConnectionResult Post(string request)
        {
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Redirects and proxies are disabled, so the request goes straight to the
                // validated endpoint and a redirect reply counts as a refusal.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false,
                    UseProxy = false })
                using (var client = new HttpClient(handler)
                { Timeout = TimeSpan.FromSeconds(30),
                    MaxResponseContentBufferSize = MaximumReplyBytes })
                using (var content = new StringContent(request, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = client.PostAsync(endpoint, content).GetAwaiter().GetResult())
                {
                    // Any non-2xx status becomes connection_claim_refused without reading the
                    // body.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("connection_claim_refused");
                    }
                    return Response(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                }
            }
            catch (Exception error) when (!(error is InvalidOperationException)
                || (error.Message != "connection_claim_refused"
                    && error.Message != "connection_response_invalid"))
            {
                // The filter lets connection_claim_refused and connection_response_invalid through
                // unchanged; every other failure, including timeouts, TLS errors and other
                // InvalidOperationExceptions, becomes connection_request_failed.
                throw new InvalidOperationException("connection_request_failed");
            }
        }

        /// <summary>
        /// Exactly one terminal_id and one config member are required, since Single throws on none
        /// or duplicates. terminal_id must be a JSON string holding a non-empty GUID, and config
        /// must be an object whose api_url is the fixed service URL, token non-blank and
        /// rules_checkout_enabled false. Any failure becomes connection_response_invalid.
        /// </summary>
        private static ConnectionResult Response(byte[] bytes)
        {
            try
            {
                // A reply of 1,048,577 bytes or more is rejected here as well.
                if (bytes.Length > MaximumReplyBytes)
                    throw new InvalidDataException();
                var document = new XmlDocument { XmlResolver = null };
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, XmlDictionaryReaderQuotas.Max))
                {
                    document.Load(reader);
                }
                XmlElement[] fields = document.DocumentElement.ChildNodes.OfType<XmlElement>().ToArray();
                XmlElement terminalValue = fields.Single(x => x.Name == "terminal_id");
                XmlElement configValue = fields.Single(x => x.Name == "config");
                if (terminalValue.GetAttribute("type") != "string"
                    || !Guid.TryParse(terminalValue.InnerText, out Guid terminal)
                    || terminal == Guid.Empty
                    || configValue.GetAttribute("type") != "object")
                {
                    throw new InvalidDataException();
                }
                XmlElement[] configuration = configValue.ChildNodes.OfType<XmlElement>().ToArray();
                // rules_checkout_enabled must be present with text false, so a freshly claimed
                // configuration starts with rules off; ConfigureRules is what turns them on.
                if (configuration.Single(x => x.Name == "api_url").InnerText != "https://app.loyalty-service.example"
                    || string.IsNullOrWhiteSpace(configuration.Single(x => x.Name == "token").InnerText)
                    || configuration.Single(x => x.Name == "rules_checkout_enabled").InnerText != "false")
                {
                    throw new InvalidDataException();
                }
                using (var output = new MemoryStream())
                {
                    using (var writer = JsonReaderWriterFactory.CreateJsonWriter(output, Encoding.UTF8, false))
                    {
                        // Wrapping the config children in a root element of type object yields a
                        // standalone JSON object string in the shape Config.Save accepts.
                        writer.WriteStartElement("root");
                        writer.WriteAttributeString("type", "object");
                        foreach (XmlNode child in configValue.ChildNodes)
                        {
                            child.WriteTo(writer);
                        }
                        writer.WriteEndElement();
                        writer.Flush();
                        // Guid.ToString gives the lowercase hyphenated form, so the returned
                        // terminal ID is normalized whatever case the service used.
                        return new ConnectionResult(terminal.ToString(), Encoding.UTF8.GetString(output.ToArray()));
                    }
                }
            }
            catch (Exception) { throw new InvalidOperationException("connection_response_invalid"); }
        }

        /// <summary>
        /// Contents of device.json; ReadDevice rejects any Version other than 1.
        /// </summary>
        [DataContract]
        private sealed class Device
        {
            [DataMember(IsRequired = true)] public int Version;
            [DataMember(IsRequired = true)] public Guid FrontTerminalId;
            [DataMember(IsRequired = true)] public string Nonce;
            [DataMember] public string TerminalId;
            [DataMember] public bool Configured;
        }

        /// <summary>
        /// Claim body; host_sdk_contract_sha256 is left out of the JSON when it is null.
        /// </summary>
        [DataContract]
        private sealed class Claim
        {
            [DataMember(Name = "code")] public string Code;
            [DataMember(Name = "device_nonce")] public string DeviceNonce;
            [DataMember(Name = "front_version")] public string FrontVersion;
            [DataMember(Name = "front_api")] public string FrontApi;
            [DataMember(Name = "host_sdk_version")] public string HostSdkVersion;
            [DataMember(Name = "host_sdk_sha256")] public string HostSdkSha256;
            [DataMember(Name = "host_sdk_contract_sha256", EmitDefaultValue = false)]
            public string HostSdkContractSha256;
        }
    }

    /// <summary>
    /// Host front and SDK details sent with each claim; construction fails unless the values are
    /// well formed and FrontHostContracts.Supports accepts the combination.
    /// </summary>
    public sealed class ConnectionHostIdentity
    {
        public string FrontVersion { get; }
        public string FrontApi { get; }
        public string HostSdkVersion { get; }
        public string HostSdkSha256 { get; }
        public string HostSdkContractSha256 { get; }
        public Guid FrontTerminalId { get; }

        public ConnectionHostIdentity(string frontVersion, string frontApi, string hostSdkVersion,
            string hostSdkSha256, Guid frontTerminalId, string hostSdkContractSha256 = null)
        {
            if (frontTerminalId == Guid.Empty || !VersionValue(frontVersion, out Version front)
                || !VersionValue(hostSdkVersion, out Version sdk)
                || !Regex.IsMatch(hostSdkSha256 ?? "", "^[0-9a-f]{64}$"))
            {
                throw new InvalidOperationException("connection_host_identity_invalid");
            }
            if (!FrontHostContracts.Supports(frontApi, frontVersion, hostSdkVersion,
                hostSdkSha256, hostSdkContractSha256))
            {
                throw new InvalidOperationException("connection_host_not_supported");
            }
            FrontVersion = frontVersion;
            FrontApi = frontApi;
            HostSdkVersion = hostSdkVersion;
            HostSdkSha256 = hostSdkSha256;
            HostSdkContractSha256 = hostSdkContractSha256;
            FrontTerminalId = frontTerminalId;
        }

        private static bool VersionValue(string value, out Version version)
        {
            version = null;
            return Regex.IsMatch(value ?? "", @"^\d{1,2}\.\d{1,2}\.\d{1,6}\.\d{1,6}$")
                && Version.TryParse(value, out version);
        }
    }

    /// <summary>
    /// Built by Response with a normalized GUID string and the re-serialized config object.
    /// </summary>
    public sealed class ConnectionResult
    {
        public string TerminalId { get; }
        public string ConfigJson { get; }

        internal ConnectionResult(string terminalId, string configJson)
        {
            TerminalId = terminalId;
            ConfigJson = configJson;
        }
    }
}
