/*
 * Static file-system helpers used by the project workspace code: existence tests, access checks
 * for the current Windows user, free-space lookup, a boot-time estimate, recursive copy, clearing
 * a folder and a test for files held open elsewhere. All four access checks read their rules
 * through GetAccessRules. They then walk the rules, match each allow or deny entry to the user's
 * roles through WindowsPrincipal.IsInRole, and let any matching deny rule decide the result.
 * CopyDirectory calls IsFileOccupied to skip busy files, and DeleteAllFiles calls the single-right
 * file check before each delete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FileModule
{
    /// <summary>
    /// The file helper.
    /// </summary>
    public static class FileHelper
    {
        /// <summary> 文件夹是否存在
        /// 
        /// </summary>
        /// <param name="filefolderpath"></param>
        /// <returns></returns>
        public static bool ExistFileFolder(string filefolderpath)
        {
            // Directory.Exists returns false instead of throwing for a null, empty, malformed or
            // unreadable path.
            return  Directory.Exists(filefolderpath);
        }

        /// <summary>
        /// Returns true only if at least one allow rule for a role of the current user holds every
        /// bit of accessRights and no matching deny rule comes first. Rules naming SIDs that do not
        /// map to an NTAccount are skipped.
        /// </summary>
        public static bool UserHasDirectoryAccessRights(string path,FileSystemRights accessRights)
        {
            bool isInRoleWithAccess = false;
            try
            {
                // Includes explicit and inherited rules. Only UnauthorizedAccessException is
                // caught below, so any other failure to read the rules, such as a missing folder,
                // reaches the caller.
                AuthorizationRuleCollection rules = GetAccessRules(path, true);

                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule rule in rules)
                {
                    var currentrule = rule as FileSystemAccessRule;
                    if (currentrule == null) continue;

                    // Bitwise containment: asking for Read|Write fails on a rule granting only
                    // Read, because Read & (Read|Write) gives Read. A FullControl rule holds every
                    // bit and passes any request.
                    if ((currentrule.FileSystemRights & accessRights) == accessRights)
                    {
                        var ntAccount = rule.IdentityReference as NTAccount;
                        if (ntAccount == null)
                        {
                            continue;
                        }

                        // The rule's account name is tested as a role of the current user, so
                        // group entries count for every member.
                        if (principal.IsInRole(ntAccount.Value))
                        {
                            // A matching deny returns false at once, even if an allow rule already
                            // matched earlier in the loop.
                            if (currentrule.AccessControlType == AccessControlType.Deny)
                                return false;
                            isInRoleWithAccess = true;
                        }
                    }
                }

            }
            catch (UnauthorizedAccessException)
            {
                // Lacking the right to read the ACL itself counts as having no access.
                return false;
            }
            return isInRoleWithAccess;
        }

        /// <summary>
        /// Same check, but a rule counts only if it holds every requested right. An empty array
        /// makes every rule match.
        /// </summary>
        public static bool UserHasDirectoryAccessRights(string path, params FileSystemRights[] accessRightses)
        {
            bool isInRoleWithAccess = false;
            try
            {
                AuthorizationRuleCollection rules = GetAccessRules(path, true);

                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule rule in rules)
                {
                    var currentrule = rule as FileSystemAccessRule;
                    if (currentrule == null) continue;

                    // flag stays true only if this rule holds each requested right; the inner loop
                    // keeps running after a miss but cannot set flag back to true.
                    var flag = true;
                    // Example: asking for {Read, Write} against a rule granting only Read fails on
                    // Write, so that rule is skipped.
                    foreach (var accessRight in accessRightses)
                    {
                        if ((currentrule.FileSystemRights & accessRight) == accessRight)
                        {
                            continue;
                        }

                        flag = false;
                    }

                    if (flag)
                    {
                        var ntAccount = rule.IdentityReference as NTAccount;
                        if (ntAccount == null)
                        {
                            continue;
                        }

                        if (principal.IsInRole(ntAccount.Value))
                        {
                            if (currentrule.AccessControlType == AccessControlType.Deny)
                                return false;
                            isInRoleWithAccess = true;
                        }

                    }
                    
                }

            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return isInRoleWithAccess;
        }

        /// <summary>
        /// Reads the rules of a file or folder: its ACL on Windows, elsewhere the POSIX stand-in.
        /// </summary>
        private static AuthorizationRuleCollection GetAccessRules(string path, bool isDirectory)
        {
            // Any platform other than Win32NT takes its rules from PosixAccessRules instead of
            // reading a Windows ACL.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return PosixAccessRules.GetAccessRules(path);
            }
            // isDirectory picks the folder or file form of GetAccessControl; both give a
            // FileSystemSecurity that is read the same way.
            FileSystemSecurity acl = isDirectory ? (FileSystemSecurity)new DirectoryInfo(path).GetAccessControl() : File.GetAccessControl(path);
            // Identities are requested as NTAccount so the callers can cast each IdentityReference
            // and pass its name to IsInRole.
            return acl.GetAccessRules(true, true, typeof(NTAccount));
        }

        /// <summary> 文件是否存在
        /// 
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static bool ExistFile(string filepath)
        {
            return File.Exists(filepath);
        }

        public static bool UserHasFileAccessRights(string path, FileSystemRights accessRights)
        {
            bool isInRoleWithAccess = false;
            try
            {
                // Same walk as the folder check, but the ACL is read with File.GetAccessControl.
                AuthorizationRuleCollection rules = GetAccessRules(path, false);
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule rule in rules)
                {
                    var currentrule = rule as FileSystemAccessRule;
                    if (currentrule == null) continue;

                    if ((currentrule.FileSystemRights & accessRights) == accessRights)
                    {
                        var ntAccount = rule.IdentityReference as NTAccount;
                        if (ntAccount == null)
                        {
                            continue;
                        }

                        if (principal.IsInRole(ntAccount.Value))
                        {
                            if (currentrule.AccessControlType == AccessControlType.Deny)
                                return false;
                            isInRoleWithAccess = true;
                        }

                    }
                }

            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return isInRoleWithAccess;
        }

        public static bool UserHasFileAccessRights(string path, params FileSystemRights[] accessRightses)
        {
            bool isInRoleWithAccess = false;
            try
            {
                // File form of the multi-right check: every requested right must be held by one
                // rule, and a matching deny still wins.
                AuthorizationRuleCollection rules = GetAccessRules(path, false);
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule rule in rules)
                {
                    var currentrule = rule as FileSystemAccessRule;
                    if (currentrule == null) continue;

                    var flag = true;
                    foreach (var accessRight in accessRightses)
                    {
                        if ((currentrule.FileSystemRights & accessRight) == accessRight)
                        {
                            continue;
                        }

                        flag = false;
                    }

                    if (flag)
                    {
                        var ntAccount = rule.IdentityReference as NTAccount;
                        if (ntAccount == null)
                        {
                            continue;
                        }

                        if (principal.IsInRole(ntAccount.Value))
                        {
                            if (currentrule.AccessControlType == AccessControlType.Deny)
                                return false;
                            isInRoleWithAccess = true;
                        }

                    }
                    
                }

            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return isInRoleWithAccess;
        }

        /// <summary>
        /// 获取对应盘符可用剩余空间。
        /// </summary>
        /// <param name="drivername">盘符名称 如：C:\</param>
        /// <returns>剩余空间大小 单位 Byte</returns>
        public static long GetAvailableFreeSpace(string drivername)
        {
            // DriveInfo accepts a letter, "C" or "C:\", so callers pass the root of a path.
            var driveInfo = new DriveInfo(drivername);
            // AvailableFreeSpace is in bytes and respects the current user's disk quota, so it can
            // be less than the drive's total free space.
            return driveInfo.AvailableFreeSpace;
        }

        /// <summary>
        /// 获得计算机当前一次启动时间
        /// </summary>
        /// <returns>
        /// </returns>
        public static DateTime GetComputerStartTime()
        {
            // TickCount turns negative after about 24.9 days of uptime; read unsigned it counts on
            // to about 49.7 days, after which this start time is later than the real one.
            var i = (uint)Environment.TickCount;
            // Example: a TickCount of 93,784,500 ms becomes 1 day, 2 h, 3 min and 4.5 s.
            var ts = new TimeSpan(i * TimeSpan.TicksPerMillisecond);
            // Days, hours, minutes and seconds are subtracted separately and the milliseconds are
            // dropped. For the example above the result is half a second later than the real boot,
            // so two calls can give times a second apart.
            var ct = DateTime.Now.AddDays(-ts.Days);
            ct = ct.AddHours(-ts.Hours);
            ct = ct.AddMinutes(-ts.Minutes);
            ct = ct.AddSeconds(-ts.Seconds);


            return ct;
        }

        public static bool CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting)
        {
            // Any exception or failed sub-folder returns false. A missing source directory returns true.
            bool ret = true;
            try
            {
                // A trailing backslash is added so that plain concatenation builds child paths:
                // "D:\src" plus "a.txt" becomes "D:\src\a.txt".
                SourcePath = SourcePath.EndsWith(@"\") ? SourcePath : SourcePath + @"\";
                DestinationPath = DestinationPath.EndsWith(@"\") ? DestinationPath : DestinationPath + @"\";

                if (Directory.Exists(SourcePath))
                {
                    if (Directory.Exists(DestinationPath) == false)
                        Directory.CreateDirectory(DestinationPath);

                    foreach (string fls in Directory.GetFiles(SourcePath))
                    {
                        FileInfo flinfo = new FileInfo(fls);
                        // A file that cannot be opened exclusively for reading is skipped silently
                        // and does not make the result false.
                        if (IsFileOccupied(flinfo.FullName, FileAccess.Read))
                        {
                            continue;
                        }
                        // With overwriteexisting false, an existing target makes CopyTo throw. The
                        // catch then returns false and the remaining files in this folder are not
                        // copied.
                        flinfo.CopyTo(DestinationPath + flinfo.Name, overwriteexisting);
                    }
                    foreach (string drs in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo drinfo = new DirectoryInfo(drs);
                        // Each sub-folder is copied by a recursive call that catches its own
                        // exceptions, so one failing sub-folder sets false while its siblings are
                        // still copied.
                        if (CopyDirectory(drs, DestinationPath + drinfo.Name, overwriteexisting) == false)
                            ret = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("定时保存拷贝文件时发生异常:" + ex.Message);
                ret = false;
            }
            return ret;
        }

        public static void DeleteAllFiles(string directoryPath)
        {
            // Sub-folders are removed recursively with no access check, and their exceptions reach
            // the caller.
            DirectoryInfo info = new DirectoryInfo(directoryPath);
            foreach (var subDirectory in info.EnumerateDirectories())
            {
                subDirectory.Delete(true);
            }

            var files = Directory.GetFiles(directoryPath);

            foreach (var file in files)
            {
                // Only files directly in the folder are checked first; a file the user may not
                // delete is left in place without an error.
                if (UserHasFileAccessRights(file, FileSystemRights.Delete))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Checks if file is occupied by another process.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <param name="fileAccess">the required file access. FileAccess.Read by default.</param>
        /// <returns>Returns true is file is occupied.</returns>
        public static bool IsFileOccupied(string filePath, FileAccess fileAccess = FileAccess.Read)
        {
            bool fileOccupied = false;

            // A missing file is reported as not occupied.
            if (!File.Exists(filePath))
                fileOccupied = false;
            else
            {
                FileStream fs = null;

                try
                {
                    // FileShare.None makes the open fail if any other handle is open, so a file
                    // another process only reads still counts as occupied.
                    fs = File.Open(filePath, FileMode.Open, fileAccess, FileShare.None);
                    fileOccupied = false;
                }
                catch (IOException)
                {
                    fileOccupied = true;
                }
                catch (Exception)
                {
                    // Any other failure, such as UnauthorizedAccessException when permission is
                    // lacking, is also reported as occupied.
                    fileOccupied = true;
                }
                finally
                {
                    // The test handle is closed at once so the check itself does not leave the
                    // file occupied.
                    if (fs != null) fs.Close();
                }
            }


            return fileOccupied;
        }
    }
}
