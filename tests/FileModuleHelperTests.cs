/*
 * Drives FileModuleHelper end to end in a per-instance scratch folder, with the helper given the
 * entry scratch/XXX. The tests expect workspaces, locks and emergency copies under scratch/<user
 * name>/TempFolderName. ConfigurationTempFolders is static, so a later constructor or an Add or
 * Insert on it changes where an existing helper looks. That shared list and the static backup
 * folder are why parallel runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileModule.Tests
{
    /// <summary>
    /// Each job of FileModuleHelper as a host program calls it, in a scratch folder configured as
    /// "&lt;scratch&gt;/XXX" (XXX stands for the user name).
    /// </summary>
    public class FileModuleHelperTests : IDisposable
    {
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "FileModuleTests-" + Guid.NewGuid().ToString("N"));
        private readonly string root;
        private readonly FileModuleHelper helper;

        public FileModuleHelperTests()
        {
            root = Path.Combine(scratch, Environment.UserName);
            Directory.CreateDirectory(root);
            helper = new FileModuleHelper(new List<string> { Path.Combine(scratch, "XXX") });
        }

        public void Dispose()
        {
            // Stops the timer first so no backup callback runs against folders being deleted.
            helper.StopTimingSave();
            Chmod(scratch, "-R", "u+rwx");
            Directory.Delete(scratch, true);
        }

        internal static void Chmod(string path, params string[] args)
        {
            // Backslashes become slashes because several tests join paths with a backslash;
            // waiting for exit makes the new mode hold before the next step.
            var process = System.Diagnostics.Process.Start("chmod", string.Join(" ", args) + " \"" + path.Replace('\\', '/') + "\"");
            process.WaitForExit();
        }

        private string TempRoot
        {
            get { return Path.Combine(root, FileModuleHelper.TempFolderName); }
        }

        private string[] TempCopies(string folder)
        {
            // Counts only files IsTimerTempFolder accepts, which leaves backups out.
            return Directory.GetFiles(folder).Where(FileModuleHelper.IsTimerTempFolder).ToArray();
        }

        /// <summary>
        /// A workspace whose lock holds a boot time of another run.
        /// </summary>
        private static void MakeStaleWorkspace(string folder)
        {
            Directory.CreateDirectory(folder);
            // Uses the boot time@uuid layout that the lock of a new workspace holds, but with a
            // fixed past time that can't match this boot.
            File.WriteAllText(Path.Combine(folder, "x.lock"), new DateTime(2020, 1, 1).ToString() + "@x");
        }

        [Fact]
        public void NewCreatesLockedWorkspaceInFirstUsableFolder()
        {
            // The first entry doesn't exist, so New has to skip it and fall back to scratch/XXX.
            FileModuleHelper.ConfigurationTempFolders.Insert(0, Path.Combine(scratch, "missing"));
            var workspace = helper.New("p");

            Assert.Equal(Path.Combine(TempRoot, helper.Uuid + "pWork"), workspace.Replace('\\', '/'));
            var lockText = File.ReadAllText(Path.Combine(workspace, helper.Uuid + ".lock"));
            Assert.EndsWith("@" + helper.Uuid, lockText);
            var bootTime = DateTime.Parse(lockText.Substring(0, lockText.IndexOf('@')));
            // The stored boot time went through text, so it is compared within 2 seconds rather
            // than exactly.
            Assert.True(Math.Abs((bootTime - FileHelper.GetComputerStartTime()).TotalSeconds) < 2);

            // Built only for its effect on the shared list: with just AppFolder configured, the
            // same helper's next workspace is expected under the application's base directory.
            new FileModuleHelper(new List<string> { "AppFolder" });
            var appWorkspace = helper.New("q");
            Assert.StartsWith(AppDomain.CurrentDomain.BaseDirectory, appWorkspace);
            // That workspace lies outside scratch, so only Close removes it.
            helper.Close();
        }

        [Fact]
        public void NewFailsWithoutUsableFolder()
        {
            Assert.Throws<TempFolderConfigExpection>(() => new FileModuleHelper(new List<string>()).New("p"));

            var locked = Path.Combine(scratch, "locked");
            Directory.CreateDirectory(locked);
            Chmod(locked, "000");
            var readOnly = Path.Combine(scratch, "readOnly");
            Directory.CreateDirectory(readOnly);
            Chmod(readOnly, "500");
            // None of these is usable: one is missing, 000 refuses all access and 500 leaves the
            // owner without write.
            new FileModuleHelper(new List<string> { Path.Combine(scratch, "missing"), locked, readOnly });
            Assert.Throws<CanNotFondAvailableTempFolderExpection>(() => helper.New("p"));
        }

        [Fact]
        public void SaveCloseOpenRestoresWorkspaceWithNewLock()
        {
            var first = helper.New("p");
            File.WriteAllText(Path.Combine(first, "page.txt"), "page 1");
            var project = scratch + "\\p.xjp";
            helper.Save(project);
            using (File.Open(Path.Combine(first, "page.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // While page.txt is held with no sharing, Save has to fail with IOException or a
                // subtype.
                Assert.ThrowsAny<IOException>(() => helper.Save(project));
            }
            var oldUuid = helper.Uuid;
            helper.Close();

            helper.Open(project);

            // Reopening gives a fresh uuid, and exactly one lock file remains, named for that
            // uuid.
            Assert.NotEqual(oldUuid, helper.Uuid);
            Assert.Equal("page 1", File.ReadAllText(Path.Combine(helper.WorkPlacePath, "page.txt")));
            var locks = Directory.GetFiles(helper.WorkPlacePath, "*.lock");
            Assert.Equal(helper.Uuid + ".lock", Path.GetFileName(Assert.Single(locks)));
        }

        [Fact]
        public void SaveTakesFolderOfPathWithForwardSlashes()
        {
            helper.New("p");
            // Path.Combine joins with a forward slash under Linux, unlike the backslash paths in
            // the other tests.
            var project = Path.Combine(scratch, "p.xjp");
            helper.Save(project);
            Assert.True(File.Exists(project));
        }

        [Fact]
        public void SaveAndOpenRefuseUnusableFiles()
        {
            helper.New("p");
            // An empty path is expected to write nothing and not throw.
            helper.Save("");
            Assert.Empty(Directory.GetFiles(scratch));

            // Each of the three refusals below throws SaveFileException, and its message is
            // checked for a word naming the cause: read-only, held with no sharing, and mode 000.
            var readOnly = scratch + "\\ro.xjp";
            File.WriteAllText(readOnly, "");
            new FileInfo(readOnly).IsReadOnly = true;
            Assert.Contains("只读", Assert.Throws<SaveFileException>(() => helper.Save(readOnly)).Message);

            var held = scratch + "\\held.xjp";
            using (File.Open(held, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Contains("占用", Assert.Throws<SaveFileException>(() => helper.Save(held)).Message);
            }

            var noRights = scratch + "\\none.xjp";
            File.WriteAllText(noRights, "");
            Chmod(noRights, "000");
            Assert.Contains("权限", Assert.Throws<SaveFileException>(() => helper.Save(noRights)).Message);

            // A missing project file is expected to surface as DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => helper.Open(scratch + "\\missing.xjp"));
        }

        [Fact]
        public void CloseDeletesWorkspace()
        {
            var workspace = helper.New("p");
            helper.Close();
            Assert.False(Directory.Exists(workspace));
            Assert.True(string.IsNullOrEmpty(helper.WorkPlacePath));
        }

        [Fact]
        public void EmergencyCopiesKeepNewestAndAreCleared()
        {
            var project = scratch + "\\p.xjp";
            helper.Save(helper.New("p"), project);
            // Two copies are kept; the 30 ms sleeps space the saves apart, and each pass picks out
            // the single new file.
            helper.InitTempSave(2);
            var copies = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(30);
                helper.SaveTemp(null, () => project);
                copies.Add(TempCopies(TempRoot).Except(copies).Single());
            }
            // After three saves the first copy is gone, and the other two remain with names
            // sorting in the order they were made.
            Assert.Equal(copies.Skip(1), TempCopies(TempRoot).OrderBy(c => c));

            helper.ClearCurrentProcessTimeSaveTemp();
            Assert.Empty(TempCopies(TempRoot));

            helper.SaveTemp(null, () => project);
            var copy = TempCopies(TempRoot).Single();
            // A @BackUp copy here and a copy under a second entry's temp root show what
            // ClearAllTimeSaveTemp reaches: every configured entry, but only names
            // IsTimerTempFolder accepts.
            var backUp = Path.Combine(TempRoot, Path.GetFileName(copy).Replace("@Temp", "@BackUp"));
            File.Copy(copy, backUp);
            var otherRoot = Path.Combine(scratch, "other", Environment.UserName, FileModuleHelper.TempFolderName);
            Directory.CreateDirectory(otherRoot);
            File.Copy(copy, Path.Combine(otherRoot, Path.GetFileName(copy)));
            FileModuleHelper.ConfigurationTempFolders.Add(Path.Combine(scratch, "other", "XXX"));

            helper.ClearAllTimeSaveTemp();

            Assert.Empty(TempCopies(TempRoot));
            Assert.Empty(TempCopies(otherRoot));
            Assert.True(File.Exists(backUp));
            Assert.False(FileModuleHelper.IsTimerTempFolder(backUp));
            // One extra @-separated part in the name is enough to reject it.
            Assert.False(FileModuleHelper.IsTimerTempFolder(Path.GetFileName(copy).Replace("@p@", "@p@q@")));
        }

        [Fact]
        public void TimedBackupZipsWorkspaceBetweenUnlockAndLock()
        {
            // The backup folder is shared static state, so it is emptied and seeded with two old
            // files, old1 written 30 ms before old2.
            var backups = FileModuleHelper.TimingSaveFileDirectoryPath.Replace('\\', '/');
            if (Directory.Exists(backups))
            {
                Directory.Delete(backups, true);
            }
            Directory.CreateDirectory(backups);
            File.WriteAllText(Path.Combine(backups, "old1.xjp"), "");
            Thread.Sleep(30);
            File.WriteAllText(Path.Combine(backups, "old2.xjp"), "");
            var workspace = helper.New("p");
            File.WriteAllText(Path.Combine(workspace, "page.txt"), "page 1");

            var steps = new List<string>();
            var done = new ManualResetEventSlim();
            var blocking = new ManualResetEventSlim(true);
            helper.SaveProject += (sender, e) => steps.Add("save");
            // The expected order unlock, save, lock puts the SaveProject event between the two
            // callbacks.
            helper.StartTimingSave(100, new BackUpTimerCallbackState(blocking, () => steps.Add("unlock"), () => { steps.Add("lock"); done.Set(); }, "p.xjp"));
            Assert.True(done.Wait(5000));
            helper.StopTimingSave();
            Thread.Sleep(300);

            Assert.Equal(new[] { "unlock", "save", "lock" }, steps);
            Assert.True(blocking.IsSet);
            var kept = Directory.GetFiles(backups, "*.xjp").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            // Two files remain: the new zip, which sorts first, and old2, so the oldest file,
            // old1, was dropped.
            Assert.Equal(2, kept.Length);
            Assert.Equal("old2.xjp", kept[1]);
            using (var zip = ZipFile.OpenRead(Path.Combine(backups, kept[0])))
            {
                Assert.Contains(zip.Entries, entry => entry.Name == "page.txt");
            }

            steps.Clear();
            done.Reset();
            // With a null project path both callbacks still run, but no save event or new file is
            // expected.
            helper.StartTimingSave(100, new BackUpTimerCallbackState(blocking, () => steps.Add("unlock"), () => { steps.Add("lock"); done.Set(); }, null));
            Assert.True(done.Wait(5000));
            helper.StopTimingSave();
            Assert.Equal(new[] { "unlock", "lock" }, steps);
            Assert.Equal(2, Directory.GetFiles(backups, "*.xjp").Length);
        }

        [Fact]
        public void ClearResidualWorkSpaceDeletesOnlyOtherBootWorkspaces()
        {
            var current = helper.New("p");
            var stale = Path.Combine(TempRoot, "staleWork");
            MakeStaleWorkspace(stale);

            helper.ClearResidualWorkSpace();

            Assert.False(Directory.Exists(stale));
            Assert.True(Directory.Exists(current));
        }

        [Fact]
        public void ClearResidualWorkSpaceGoesOnAfterDeletingWorkspace()
        {
            // Both stale folders, each with twenty files, must be gone, so cleanup has to carry on
            // after deleting the first.
            var stale = new[] { Path.Combine(TempRoot, "stale1Work"), Path.Combine(TempRoot, "stale2Work") };
            foreach (var folder in stale)
            {
                MakeStaleWorkspace(folder);
                for (int i = 0; i < 20; i++)
                {
                    File.WriteAllText(Path.Combine(folder, i + ".txt"), "");
                }
            }

            helper.ClearResidualWorkSpace();

            Assert.DoesNotContain(stale, Directory.Exists);
        }

        [Fact]
        public void CleanupsLookUnderTempFolderNameOfEveryEntry()
        {
            var plain = Path.Combine(scratch, "plain");
            Directory.CreateDirectory(plain);
            // After this the shared list holds only plain, which has no XXX part, so the workspace
            // and copy land under plain/TempFolderName.
            new FileModuleHelper(new List<string> { plain });
            var project = Path.Combine(scratch, "p.xjp");
            helper.Save(helper.New("p"), project);
            helper.InitTempSave(2);
            helper.SaveTemp(null, () => project);
            var plainRoot = Path.Combine(plain, FileModuleHelper.TempFolderName);
            var stale = new[] { Path.Combine(plainRoot, "staleWork"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileModuleHelper.TempFolderName, "staleWork") };
            Array.ForEach(stale, MakeStaleWorkspace);
            FileModuleHelper.ConfigurationTempFolders.Add("AppFolder");

            helper.ClearResidualWorkSpace();
            helper.ClearAllTimeSaveTemp();

            Assert.DoesNotContain(stale, Directory.Exists);
            // The open workspace's lock names this boot, so it survives.
            Assert.True(Directory.Exists(helper.WorkPlacePath));
            Assert.Empty(TempCopies(plainRoot));
        }

        [Fact]
        public void ClearAllTempFileDeletesEveryFolderUnderTempRoot()
        {
            helper.New("p");
            new FileModuleHelper(FileModuleHelper.ConfigurationTempFolders).New("q");
            Directory.CreateDirectory(Path.Combine(TempRoot, "other"));

            helper.ClearAllTempFile();

            // Every folder under TempRoot goes, whichever helper made it and whether or not it is
            // a workspace.
            Assert.Empty(Directory.GetDirectories(TempRoot));
        }
    }
}
