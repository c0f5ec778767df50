/*
 * Exercises FileHelper's static checks in a fresh scratch folder under the system temp path, made
 * per test instance and removed in Dispose. The rights test changes modes with chmod and follows
 * them through the POSIX owner and group rules. The other tests cover recursive copy, the
 * occupied-file check and emptying a folder.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using Xunit;

namespace FileModule.Tests
{
    /// <summary>
    /// The file and rights checks the jobs of FileModuleHelper rest on.
    /// </summary>
    public class FileHelperTests : IDisposable
    {
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "FileHelperTests-" + Guid.NewGuid().ToString("N"));

        public FileHelperTests()
        {
            Directory.CreateDirectory(scratch);
        }

        public void Dispose()
        {
            // Tests leave entries at mode 000 or 500; giving the owner rwx back on the whole tree
            // lets the recursive delete enter and remove them.
            FileModuleHelperTests.Chmod(scratch, "-R", "u+rwx");
            Directory.Delete(scratch, true);
        }

        [Fact]
        public void AccessRightsAreGrantedToOwnerAndRefusedWithoutModeBits()
        {
            var folder = Path.Combine(scratch, "folder");
            var file = Path.Combine(scratch, "file.txt");
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, "");

            // A new folder the owner can read, write and enter maps to FullControl, and so does a
            // file the owner can read.
            Assert.True(FileHelper.UserHasDirectoryAccessRights(folder, FileSystemRights.FullControl));
            Assert.True(FileHelper.UserHasDirectoryAccessRights(folder, FileSystemRights.Read, FileSystemRights.Write));
            Assert.True(FileHelper.UserHasFileAccessRights(file, FileSystemRights.FullControl));
            Assert.True(FileHelper.UserHasFileAccessRights(file, FileSystemRights.Read, FileSystemRights.Write));

            // Mode 500 leaves the owner r-x, short of the rwx a folder needs for FullControl; 040
            // gives the owner no bits and the group read only, so the file's one rule is the
            // group's Read.
            FileModuleHelperTests.Chmod(folder, "500");
            FileModuleHelperTests.Chmod(file, "040");
            Assert.False(FileHelper.UserHasDirectoryAccessRights(folder, FileSystemRights.FullControl));
            Assert.False(FileHelper.UserHasDirectoryAccessRights(folder, new[] { FileSystemRights.FullControl }));
            Assert.False(FileHelper.UserHasFileAccessRights(file, FileSystemRights.FullControl));
            Assert.False(FileHelper.UserHasFileAccessRights(file, FileSystemRights.Read, FileSystemRights.Write));
            // Read alone passes through that group Read rule, while Read together with Write is
            // refused.
            Assert.True(FileHelper.UserHasFileAccessRights(file, FileSystemRights.Read));

            // With 000 neither the owner nor the group gets any rule, so every right is refused.
            FileModuleHelperTests.Chmod(folder, "000");
            FileModuleHelperTests.Chmod(file, "000");
            Assert.False(FileHelper.UserHasDirectoryAccessRights(folder, FileSystemRights.FullControl));
            Assert.False(FileHelper.UserHasDirectoryAccessRights(folder, FileSystemRights.Read, FileSystemRights.Write));
            Assert.False(FileHelper.UserHasFileAccessRights(file, FileSystemRights.FullControl));
            Assert.False(FileHelper.UserHasFileAccessRights(file, FileSystemRights.Read, FileSystemRights.Write));
        }

        /// <summary>
        /// src/a.txt and src/sub/b.txt under the scratch folder.
        /// </summary>
        private string MakeSourceTree()
        {
            var source = Path.Combine(scratch, "src");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            return source;
        }

        [Fact]
        public void CopyDirectoryCopiesNestedFolders()
        {
            var source = MakeSourceTree();

            Assert.True(FileHelper.CopyDirectory(source, Path.Combine(scratch, "dst"), false));

            Assert.Equal("a", File.ReadAllText(Path.Combine(scratch, "dst", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(scratch, "dst", "sub", "b.txt")));
        }

        [Fact]
        public void CopyDirectoryFailsWhenSubFolderFails()
        {
            var source = Path.Combine(scratch, "src");
            var destination = Path.Combine(scratch, "dst");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            // The first copy makes dst/sub/b.txt. Once dst/a.txt is removed, a second copy without
            // overwrite can copy a.txt again but fails in the subfolder, and that failure makes
            // the whole call return false.
            FileHelper.CopyDirectory(source, destination, false);
            File.Delete(Path.Combine(destination, "a.txt"));

            Assert.False(FileHelper.CopyDirectory(source, destination, false));
            // A source folder that doesn't exist counts as success.
            Assert.True(FileHelper.CopyDirectory(Path.Combine(scratch, "missing"), destination, false));
        }

        [Fact]
        public void IsFileOccupiedWhileAnotherHandleHoldsFile()
        {
            var file = Path.Combine(scratch, "held.txt");
            File.WriteAllText(file, "");
            // The holding handle shares both read and write, yet the check reports the file
            // occupied until that handle is disposed.
            using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Assert.True(FileHelper.IsFileOccupied(file, FileAccess.Read));
            }
            Assert.False(FileHelper.IsFileOccupied(file, FileAccess.Read));
        }

        [Fact]
        public void DeleteAllFilesEmptiesFolder()
        {
            Directory.CreateDirectory(Path.Combine(scratch, "sub"));
            File.WriteAllText(Path.Combine(scratch, "a.txt"), "");
            File.WriteAllText(Path.Combine(scratch, "sub", "b.txt"), "");

            FileHelper.DeleteAllFiles(scratch);

            // The files and the subfolder are all gone, while the scratch folder itself is kept.
            Assert.Empty(Directory.GetFileSystemEntries(scratch));
        }
    }
}
