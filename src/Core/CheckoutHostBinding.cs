/*
 * Decides which GUID-named directory under "rules-runtime" in the outbox holds rules storage for
 * this checkout, and pins that choice on disk so later opens cannot drift. Open runs under a lock
 * file. It picks the group or native directory and records the pick in "storage.host" together
 * with the group and terminal identity. It then writes "terminal.identity" and "host.binding"
 * inside the chosen directory. Verify is for later use: it confirms that the current group and
 * native ids still match the ones the binding was opened with.
 */
using System;
using System.IO;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    internal sealed class CheckoutHostBinding
    {
        /// <summary>
        /// The group and native ids seen at Open time, which Verify compares against.
        /// </summary>
        readonly Guid group, native;
        internal Guid StorageHost { get; }

        CheckoutHostBinding(Guid storage, Guid group, Guid native)
        { StorageHost = storage; this.group = group; this.native = native; }

        /// <summary>
        /// Throws on any change of group or native id and otherwise returns the storage directory
        /// id chosen by Open.
        /// </summary>
        internal Guid Verify(Guid currentGroup, Guid currentNative)
        {
            Need(currentGroup == group && currentNative == native, "host_database_changed");
            return StorageHost;
        }

        internal static CheckoutHostBinding Open(string outbox, Guid group, Guid native,
            bool databaseAvailable, string terminalIdentity)
        {
            // A host binding needs a non-empty group id, a non-empty native id and a terminal
            // identity.
            Need(group != Guid.Empty && native != Guid.Empty && !string.IsNullOrEmpty(terminalIdentity),
                "rules_host_binding_required");
            PrivateStorage.ProtectOwnedJournalDirectory(outbox);
            var runtime = PrivateStorage.ProtectOwnedJournalDirectory(Path.Combine(outbox, "rules-runtime"));
            using (PrivateStorage.Lock(runtime, ".host-binding.lock"))
            {
                var groupPath = Path.Combine(runtime, group.ToString("N"));
                var nativePath = Path.Combine(runtime, native.ToString("N"));
                // If both the group and native directories exist and the ids differ, the storage
                // location is ambiguous, so Open refuses.
                Need(group == native || !Directory.Exists(groupPath) || !Directory.Exists(nativePath),
                    "rules_host_namespaces_ambiguous");
                var resolutionPath = Path.Combine(runtime, "storage.host");
                // Once written, this file holds four lines: "1", the group, the chosen host and
                // the terminal identity.
                var resolution = PrivateStorage.Read(resolutionPath);
                // By default the group directory is used if it exists, and the native one
                // otherwise.
                var host = Directory.Exists(groupPath) ? group : native;
                if (resolution != null)
                {
                    var fields = Encoding.UTF8.GetString(resolution).Split('\n');
                    // A stored resolution overrides that default. TryParseExact writes the stored
                    // host into host, and the group and terminal must still match.
                    Need(fields.Length == 4 && fields[0] == "1" && fields[1] == group.ToString("N") &&
                        fields[3] == terminalIdentity && Guid.TryParseExact(fields[2], "N", out host) &&
                        host != Guid.Empty, "rules_host_authority_changed");
                }
                else foreach (var path in Directory.EnumerateDirectories(runtime))
                {
                    // On first resolution, another GUID-named directory that already has a
                    // terminal identity shows an earlier namespace was in use, so Open throws
                    // rather than picking one.
                    if (!Guid.TryParseExact(Path.GetFileName(path), "N", out Guid candidate) || candidate == host)
                        continue;
                    var identity = Path.Combine(path, "terminal.identity");
                    if (File.Exists(identity)) Need(false, "rules_host_namespace_unresolved");
                }
                var storage = PrivateStorage.ProtectOwnedJournalDirectory(Path.Combine(runtime, host.ToString("N")));
                var terminalPath = Path.Combine(storage, "terminal.identity");
                // The first open pins the terminal identity, and any later open with a different
                // identity throws.
                if (File.Exists(terminalPath)) Need(File.ReadAllText(terminalPath) == terminalIdentity,
                    "rules_terminal_identity_changed");
                else PrivateStorage.AtomicWrite(terminalPath, Encoding.UTF8.GetBytes(terminalIdentity), false);
                var bindingPath = Path.Combine(storage, "host.binding");
                // The binding records the native id only when the database is available, and
                // "group-only" otherwise.
                var binding = "1\n" + group.ToString("N") + '\n' + (databaseAvailable
                    ? native.ToString("N") : "group-only") + '\n' + terminalIdentity;
                var stored = PrivateStorage.Read(bindingPath);
                if (stored != null)
                {
                    var old = Encoding.UTF8.GetString(stored);
                    var groupOnly = "1\n" + group.ToString("N") + "\ngroup-only\n" + terminalIdentity;
                    // A single upgrade is allowed: a stored group-only binding becomes the native
                    // binding once the database is available. A stored native binding opened
                    // without the database produces the group-only string, does not match, and
                    // throws.
                    Need(old == binding || databaseAvailable && old == groupOnly, "rules_host_binding_changed");
                    if (old != binding) PrivateStorage.AtomicWrite(bindingPath, Encoding.UTF8.GetBytes(binding), true);
                }
                else PrivateStorage.AtomicWrite(bindingPath, Encoding.UTF8.GetBytes(binding), false);
                // The resolution is written only on first open, after every other check and write
                // has succeeded.
                if (resolution == null)
                    PrivateStorage.AtomicWrite(resolutionPath, Encoding.UTF8.GetBytes("1\n" + group.ToString("N") +
                        '\n' + host.ToString("N") + '\n' + terminalIdentity), false);
                return new CheckoutHostBinding(host, group, native);
            }
        }
        /// <summary>
        /// Turns each failed check into an InvalidOperationException whose message is the reason
        /// code.
        /// </summary>
        static void Need(bool ok, string reason) { if (!ok) throw new InvalidOperationException(reason); }
    }
}
