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
        /// the group bits; a class with no bits gets no rule.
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
            AddRule(rules, info.OwnerUser.UserName, permissions, FileAccessPermissions.UserRead, FileAccessPermissions.UserWrite, FileAccessPermissions.UserExecute);
            AddRule(rules, info.OwnerGroup.GroupName, permissions, FileAccessPermissions.GroupRead, FileAccessPermissions.GroupWrite, FileAccessPermissions.GroupExecute);
            return rules;
        }

        private static void AddRule(AuthorizationRuleCollection rules, string account, FileAccessPermissions permissions,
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
            if (rights != 0)
            {
                rules.AddRule(new FileSystemAccessRule(new NTAccount(account), rights, AccessControlType.Allow));
            }
        }
    }
}
