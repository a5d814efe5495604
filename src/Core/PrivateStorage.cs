/*
 * Keeps files and directories private to the current account. Paths are first normalized by
 * CheckedPath, which refuses link components and on Windows uses the final name the system
 * reports, and only then are owner and permissions checked before content is touched. Directories
 * are created owner-only beneath an ancestor that no one else can write. Files are written to a
 * protected temporary sibling, flushed, moved into place, and read back for comparison. Unix
 * checks use libc statx and fsync and reflected File mode methods, and Windows checks use ACLs and
 * kernel32.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZenraLor.Loyalty.Core
{
    internal static class PrivateStorage
    {
        /// <summary>
        /// ForeignWrite is 18, octal 022, the group-write and other-write bits. AtSymlinkNoFollow
        /// is the statx flag that inspects a final link instead of its target.
        /// </summary>
        const int OwnerRead = 256, OwnerWrite = 128, OwnerExecute = 64, ForeignWrite = 18, WindowsPathCapacity = 32768, AtSymlinkNoFollow = 0x100;
        /// <summary>
        /// CreateFile arguments: share read, write and delete; open only an existing object; backup
        /// semantics, which Windows needs to open a directory handle.
        /// </summary>
        const uint ShareAll = 7, OpenExisting = 3, BackupSemantics = 0x02000000;

        /// <summary>
        /// Mirrors the 256-byte statx result buffer; only the returned-field mask at offset 0 and
        /// the owner uid at offset 20 are read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 256)]
        struct UnixMetadata
        {
            [FieldOffset(0)] internal uint Mask;
            [FieldOffset(20)] internal uint Owner;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, int length, uint flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string existing, string replacement, int flags);

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        static extern int Open(string path, int flags);

        [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
        static extern int Fsync(int descriptor);

        [DllImport("libc", EntryPoint = "close")]
        static extern int Close(int descriptor);

        [DllImport("libc", EntryPoint = "geteuid")]
        static extern uint GetEffectiveUserId();

        [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
        static extern int Statx(int directory, string path, int flags, uint mask, out UnixMetadata metadata);

        static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// With create set, a missing directory is made. A directory that exists or was just
        /// created must have a trusted owner and no write access for others. A missing directory
        /// without create is returned unchecked.
        /// </summary>
        internal static string DirectoryPath(string path, bool create = false)
        {
            var full = CheckedPath(path);
            var attributes = Attributes(full);
            if (attributes.HasValue && (attributes.Value & FileAttributes.Directory) == 0) throw new IOException("private_storage_not_directory");
            if (!attributes.HasValue && create)
            {
                // Finds the nearest existing ancestor and checks that no one else can write it
                // before creating anything, then checks the new directory's owner and makes it
                // owner-only.
                var parent = Path.GetDirectoryName(full);
                while (!Attributes(parent).HasValue) parent = Path.GetDirectoryName(parent);
                RequireAuthority(parent); Directory.CreateDirectory(full); RequireOwner(full); Protect(full, true);
            }
            if (attributes.HasValue || create) RequireAuthority(full);
            return full;
        }
        /// <summary>
        /// Same resolution and not-a-directory check as DirectoryPath, with no creation and no
        /// owner or permission checks.
        /// </summary>
        internal static string DirectoryIdentity(string path)
        {
            var full = CheckedPath(path); var attributes = Attributes(full);
            if (attributes.HasValue && (attributes.Value & FileAttributes.Directory) == 0) throw new IOException("private_storage_not_directory");
            return full;
        }
        internal static byte[] ReadOptional(string path)
        {
            path = CheckedPath(path); if (!Attributes(path).HasValue) return null; return Read(path);
        }
        internal static void RequirePrivateDirectory(string directory)
        {
            RequirePrivate(DirectoryPath(directory, true), true);
        }
        /// <summary>
        /// A missing directory is created through DirectoryPath. An existing one has its owner
        /// checked and is then reset to owner-only access before the privacy check, so looser
        /// permissions are tightened instead of refused.
        /// </summary>
        internal static string ProtectOwnedJournalDirectory(string directory)
        {
            var full = CheckedPath(directory);
            if (!Attributes(full).HasValue) return DirectoryPath(full, true);
            if ((File.GetAttributes(full) & FileAttributes.Directory) == 0) throw new IOException("private_storage_not_directory");
            RequireOwner(full);
            Protect(full, true);
            RequirePrivate(full, true);
            return full;
        }
        internal static byte[] Read(string path)
        {
            // Checks the parent only if it exists, returns null for a missing file, and refuses a
            // file that is not owner-only before reading it all into memory.
            path = CheckedPath(path); DirectoryPath(Path.GetDirectoryName(path), false); if (!Attributes(path).HasValue) return null; RequirePrivate(path, false);
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
        }
        /// <summary>
        /// FileShare.None makes any other open of the file fail while the returned stream is held;
        /// the caller owns it and releases the lock by disposing it.
        /// </summary>
        internal static FileStream Lock(string directory, string name)
        {
            // Only a bare file name passes: for a/b, GetFileName returns b, which differs.
            if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name) throw new ArgumentException("private_storage_lock_name");
            var path = CheckedPath(Path.Combine(DirectoryPath(directory, true), name));
            if (Attributes(path).HasValue) RequirePrivate(path, false);
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try { Protect(path, false); return stream; } catch { stream.Dispose(); throw; }
        }
        /// <summary>
        /// With replace false, promotion fails if the target exists, because neither MoveFileEx
        /// without flag 1 nor File.Move overwrites.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] content, bool replace)
        {
            path = CheckedPath(path); var directory = DirectoryPath(Path.GetDirectoryName(path), true);
            if (Attributes(path).HasValue) RequirePrivate(path, false);
            // A sibling in the same directory keeps the move on one volume, and the random suffix
            // with CreateNew stops concurrent writers from sharing a temporary.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Access is narrowed before any bytes are written, and Flush(true) pushes data to
                // disk before the move makes it visible.
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Protect(temporary, false); output.Write(content, 0, content.Length); output.Flush(true); }
                CheckedPath(path);
                // MoveFileEx flag 8 waits for the move to reach disk, and flag 1 allows
                // overwriting the target. File.Replace needs an existing target, so a first
                // replacing write is a plain move.
                if (Windows) { if (!MoveFileEx(temporary, path, 8 | (replace ? 1 : 0))) throw new IOException("private_storage_promotion_failed"); }
                else if (replace && Attributes(path).HasValue) File.Replace(temporary, path, null); else File.Move(temporary, path);
                // The directory sync makes the move durable on Unix; Read then rechecks the
                // promoted file's owner and permissions before the bytes are compared.
                SyncDirectory(directory); if (!Equal(content, Read(path))) throw new IOException("private_storage_verify_failed");
            }
            finally { if (Attributes(temporary).HasValue) { CheckedPath(temporary); File.Delete(temporary); } }
        }
        internal static void Flush(string path)
        {
            path = CheckedPath(path); RequirePrivate(path, false);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) stream.Flush(true);
            SyncDirectory(Path.GetDirectoryName(path));
        }
        internal static bool Equal(byte[] left, byte[] right)
        {
            return left == right || left != null && right != null && left.SequenceEqual(right);
        }
        /// <summary>
        /// Opens the directory read-only with flags 0 and fsyncs it so entries created or renamed
        /// in it survive a crash. On Windows it returns at once.
        /// </summary>
        internal static void SyncDirectory(string directory)
        {
            if (Windows) return;
            var descriptor = Open(directory, 0);
            if (descriptor < 0) throw new IOException("private_storage_directory_open_failed");
            try { if (Fsync(descriptor) != 0) throw new IOException("private_storage_directory_flush_failed"); } finally { Close(descriptor); }
        }
        /// <summary>
        /// Walks from the full path up to the root and refuses any existing component that is a
        /// reparse point, which covers symbolic links and junctions; components not yet created are
        /// skipped.
        /// </summary>
        static string CheckedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("private_storage_path_missing");
            var full = Path.GetFullPath(path);
            for (var item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                var attributes = Attributes(item);
                if (attributes.HasValue && (attributes.Value & FileAttributes.ReparsePoint) != 0) throw new IOException("private_storage_link_refused");
                if (Path.GetDirectoryName(item) == item) break;
            }
            // An existing path on Windows is replaced by the name reported for its open handle, so
            // different spellings of one object yield the same string.
            if (Windows && Attributes(full).HasValue)
            {
                using (var handle = CreateFile(full, 0, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero))
                {
                    if (handle.IsInvalid) throw new IOException("private_storage_identity_unavailable");
                    var builder = new StringBuilder(WindowsPathCapacity);
                    var length = GetFinalPathNameByHandle(handle, builder, builder.Capacity, 0);
                    // Zero means failure; a value at or above capacity is the size needed, so the
                    // name did not fit.
                    if (length == 0 || length >= builder.Capacity) throw new IOException("private_storage_identity_unavailable");
                    var value = builder.ToString();
                    // \\?\UNC\server\share becomes \\server\share and \\?\C:\dir becomes C:\dir;
                    // any other form is refused.
                    if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) full = @"\\" + value.Substring(8);
                    else if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) full = value.Substring(4);
                    else throw new IOException("private_storage_identity_unavailable");
                }
            }
            // Trailing separators are trimmed except on a bare root: C:\data\ becomes C:\data,
            // while C:\ stays C:\.
            return full.Length != Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        /// <summary>
        /// Null means the path or one of its parents is missing; other errors still throw.
        /// </summary>
        static FileAttributes? Attributes(string path)
        {
            try { return File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        static void Protect(string path, bool directory)
        {
            // Owner read and write is octal 600. Adding OwnerExecute gives 700 for directories,
            // which need execute to be traversed.
            if (!Windows) { UnixPermissions(path, OwnerRead | OwnerWrite | (directory ? OwnerExecute : 0)); return; }
            ProtectWindows(path, directory);
        }

        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ProtectWindows(string path, bool directory)
        {
            FileSystemSecurity security = directory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
            // Inherited rules are discarded, so only the three explicit rules below remain.
            security.SetAccessRuleProtection(true, false);
            var user = WindowsIdentity.GetCurrent().User;
            // Security throws first if the current owner is untrusted; ownership is set only when
            // it differs.
            if (!user.Equals(Security(path, directory).GetOwner(typeof(SecurityIdentifier)))) security.SetOwner(user);
            foreach (var identity in new[]{user, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)})
                security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            if (directory) new DirectoryInfo(path).SetAccessControl((DirectorySecurity)security);
            else new FileInfo(path).SetAccessControl((FileSecurity)security);
        }
        /// <summary>
        /// On Unix the mode may hold no bit outside 600, or 700 for a directory, and needs owner
        /// read, plus owner execute on directories: 600 and 400 pass for a file, 640 fails; 700
        /// passes for a directory, 600 fails. On Windows every Allow rule, inherited ones included,
        /// must name a trusted identity; Deny rules are not checked.
        /// </summary>
        static void RequirePrivate(string path, bool directory)
        {
            RequireOwner(path);
            if (!Windows)
            {
                var mode = UnixPermissions(path);
                var allowed = OwnerRead | OwnerWrite | (directory ? OwnerExecute : 0);
                if ((mode & ~allowed) != 0 || (mode & OwnerRead) == 0 || directory && (mode & OwnerExecute) == 0) throw new UnauthorizedAccessException("private_storage_permissions_unsafe");
                return;
            }
            var trusted = TrustedIdentities();
            foreach (FileSystemAccessRule rule in Security(path, directory).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && !trusted.Contains(rule.IdentityReference)) throw new UnauthorizedAccessException("private_storage_permissions_unsafe");
        }
        /// <summary>
        /// On Unix a group or other write bit fails, so 755 passes and 775 fails. On Windows an
        /// untrusted identity may hold read rights but none listed in unsafeRights.
        /// </summary>
        static void RequireAuthority(string directory)
        {
            RequireOwner(directory);
            if (!Windows)
            {
                if ((UnixPermissions(directory) & ForeignWrite) != 0) throw new UnauthorizedAccessException("private_storage_directory_writable_by_others");
                return;
            }
            var trusted = TrustedIdentities();
            var unsafeRights = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            foreach (FileSystemAccessRule rule in Security(directory, true).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & unsafeRights) != 0 && !trusted.Contains(rule.IdentityReference)) throw new UnauthorizedAccessException("private_storage_directory_writable_by_others");
        }
        static SecurityIdentifier[] TrustedIdentities()
        {
            return new[]{WindowsIdentity.GetCurrent().User,new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)};
        }
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static FileSystemSecurity Security(string path, bool directory)
        {
            // Parsing the binary descriptor tells a null DACL, which grants everyone access, from
            // an empty one; the owner must also be the current user, Administrators or SYSTEM.
            var access = AccessControlSections.Access | AccessControlSections.Owner;
            FileSystemSecurity security = directory ? (FileSystemSecurity)new DirectoryInfo(path).GetAccessControl(access) : new FileInfo(path).GetAccessControl(access);
            var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
            if (descriptor.DiscretionaryAcl == null || !TrustedIdentities().Contains(descriptor.Owner)) throw new UnauthorizedAccessException("private_storage_owner_or_acl_unsafe");
            return security;
        }
        /// <summary>
        /// On Windows the owner test is the one inside Security. On Unix the owner must be the
        /// effective uid or root, uid 0.
        /// </summary>
        static void RequireOwner(string path)
        {
            if (Windows) { Security(path, (File.GetAttributes(path) & FileAttributes.Directory) != 0); return; }
            UnixMetadata metadata;
            // -100 is AT_FDCWD, which resolves relative paths from the working directory.
            // AtSymlinkNoFollow inspects links themselves. Mask 8 asks for the owner uid, and the
            // result mask must confirm it was returned.
            if (Statx(-100, path, AtSymlinkNoFollow, 8, out metadata) != 0 || (metadata.Mask & 8) == 0) throw new IOException("private_storage_owner_unavailable");
            if (metadata.Owner != GetEffectiveUserId() && metadata.Owner != 0) throw new UnauthorizedAccessException("private_storage_owner_unsafe");
        }
        /// <summary>
        /// Reads the mode when permissions is null, otherwise sets it and returns it. The File mode
        /// methods are found by reflection, and PlatformNotSupportedException is thrown when they
        /// are absent.
        /// </summary>
        static int UnixPermissions(string path, int? permissions = null)
        {
            var get = typeof(File).GetMethod("GetUnixFileMode", new[]{typeof(string)});
            if (get == null || !get.ReturnType.IsEnum) throw new PlatformNotSupportedException("private_storage_permissions_unavailable");
            if (permissions == null) return Convert.ToInt32(get.Invoke(null, new object[]{path}));
            var set = typeof(File).GetMethod("SetUnixFileMode", new[]{typeof(string), get.ReturnType});
            if (set == null || set.ReturnType != typeof(void)) throw new PlatformNotSupportedException("private_storage_permissions_unavailable");
            set.Invoke(null, new[]{path,Enum.ToObject(get.ReturnType,permissions.Value)}); return permissions.Value;
        }
    }
}
