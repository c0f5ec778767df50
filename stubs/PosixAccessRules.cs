// Stand-in for Windows access-control lists under Mono on Linux, where GetAccessControl is not
// supported: it turns a path's POSIX owner, group and mode bits into allow rules.
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Mono.Unix;

namespace FileModule
{
    /// <summary>
    /// Builds the access rules of a file or folder from its POSIX owner and mode bits.
    /// </summary>
    internal static class PosixAccessRules
    {
        /// <summary>
        /// One allow rule for the owner user from the owner bits and one for the owner group from
        /// the group bits; a class with no bits gets no rule. The owner may change the mode bits,
        /// as FullControl lets its holder change an ACL, so an owner who can read, write and enter
        /// a folder gets FullControl. Mono shows a file's read-only attribute as its owner's
        /// missing write bit, which Windows keeps apart from the ACL, so an owner who can read a
        /// file gets FullControl.
        /// </summary>
        public static AuthorizationRuleCollection GetAccessRules(string path)
        {
            // Mono.Posix does not go through MONO_IOMAP, so the backslashes the library joins
            // paths with are mapped here as MONO_IOMAP maps them.
            UnixFileSystemInfo info = new UnixFileInfo(path.Replace('\\', '/'));
            if (!info.Exists)
            {
                throw new FileNotFoundException("找不到路径", path);
            }
            var permissions = info.FileAccessPermissions;
            var rules = new AuthorizationRuleCollection();
            var ownerFull = info.IsDirectory ? FileAccessPermissions.UserReadWriteExecute : FileAccessPermissions.UserRead;
            AddRule(rules, info.OwnerUser.UserName, (permissions & ownerFull) == ownerFull, permissions, FileAccessPermissions.UserRead, FileAccessPermissions.UserWrite, FileAccessPermissions.UserExecute);
            AddRule(rules, info.OwnerGroup.GroupName, false, permissions, FileAccessPermissions.GroupRead, FileAccessPermissions.GroupWrite, FileAccessPermissions.GroupExecute);
            return rules;
        }

        private static void AddRule(AuthorizationRuleCollection rules, string account, bool fullControl, FileAccessPermissions permissions,
            FileAccessPermissions read, FileAccessPermissions write, FileAccessPermissions execute)
        {
            FileSystemRights rights = 0;
            if ((permissions & read) != 0)
            {
                rights |= FileSystemRights.Read;
            }
            if ((permissions & write) != 0)
            {
                rights |= FileSystemRights.Write | FileSystemRights.Delete;
            }
            if ((permissions & execute) != 0)
            {
                rights |= FileSystemRights.ExecuteFile;
            }
            if (fullControl)
            {
                rights = FileSystemRights.FullControl;
            }
            if (rights != 0)
            {
                rules.AddRule(new FileSystemAccessRule(new NTAccount(account), rights, AccessControlType.Allow));
            }
        }
    }
}
