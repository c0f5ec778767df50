/*
 * Manages a project's working copy on disk. It chooses a temp root from the configured candidates,
 * creates a per-project "Work" folder with a lock file, zips that folder into the project file on
 * Save and extracts it on Open. The same state, WorkPlacePath, TempFolderPath and Uuid, drives the
 * timed backups: a System.Threading.Timer zips the workspace into the user's Documents\AlneTra
 * folder and prunes old zips to MaxBackUpCount. SaveTemp copies the project file into the temp
 * root and keeps a bounded queue of those copies. The constructor must run first because it sets
 * the static candidate list. New or Open must come before Save, SaveTemp or StartTimingSave, which
 * check or use WorkPlacePath. The cleanup methods find leftovers by folder and file naming
 * patterns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.IO.Compression;

namespace FileModule
{
    /// <summary>
    /// One copy made by SaveTemp: when it was made and where it was written.
    /// </summary>
    internal struct TimeSavingMessage
    {
        public DateTime TempTime;
        public string FilePath;
    }
    /// <summary>
    /// Instance state covers one open workspace at a time. The candidate folder list and
    /// TempFolderName are static, so they are shared by every instance.
    /// </summary>
    public class FileModuleHelper
    {
        #region 成员变量及访问器
        /// <summary>
        /// 定时保存间隔。
        /// </summary>
        private int timespan;

        /// <summary>
        /// 默认最低工作区要求剩余空间大小。
        /// </summary>
        public static long DefultMinAvailableSpace = 100 * 1024 * 1024;

        /// <summary>
        /// 文件操作所需的权限集合。
        /// </summary>
        private static List<FileSystemRights> NeedFileRights = new List<FileSystemRights>
        {
            FileSystemRights.Read,
            FileSystemRights.Write,
            FileSystemRights.AppendData,
            FileSystemRights.CreateDirectories
        };

        /// <summary>
        /// 定时保存间隔。
        /// </summary>
        public int TimeSpan
        {
            get { return timespan; }
            set { timespan = value; }
        }

        /// <summary>
        ///  工作区路径
        /// </summary>
        private string workplacepath;
        /// <summary>
        /// 获取工作区路径
        /// </summary>
        public string WorkPlacePath
        {
            get { return workplacepath; }
            set { workplacepath = value; }
        }

        /// <summary>
        /// 临时文件根路径
        /// </summary>
        private string tempfolderpath;
        /// <summary>
        /// 获取临时文件根路径
        /// </summary>
        public string TempFolderPath
        {
            // Resolved lazily on first read when empty: a candidate such as "D:\Temp" gives
            // "D:\Temp\ALNETRATemp". The read throws if GetTempFolder finds no usable candidate.
            get
            {
                if (string.IsNullOrEmpty(tempfolderpath))
                {
                    var path = GetTempFolder();
                    tempfolderpath = path + "\\" + TempFolderName;
                }
                return tempfolderpath;
            }
            set { tempfolderpath = value; }
        }

        /// <summary> 当前实例的uuid
        /// 
        /// </summary>
        private string uuid;

        /// <summary> 当前实例的uuid
        /// 
        /// </summary>
        public string Uuid
        {
            get { return uuid; }
            set { uuid = value; }
        }


        /// <summary>
        /// 备选临时文件根路径。
        /// </summary>
        public static List<string> ConfigurationTempFolders;

        /// <summary>
        /// Subfolder appended to every candidate root. ClearResidualWorkSpace and
        /// ClearAllTimeSaveTemp look for leftovers under the same name.
        /// </summary>
        public static string TempFolderName = "ALNETRATemp";

        /// <summary>
        /// Null while no timed backup runs. StartTimingSave creates it and StopTimingSave disposes
        /// it and sets it back to null.
        /// </summary>
        private System.Threading.Timer TimingSaveTimer;

        /// <summary>
        /// Held for the whole of each timer callback so two backups never unlock and zip the
        /// workspace at once.
        /// </summary>
        private readonly Object timingSaveLock = new object();

        /// <summary>
        /// 自动缓存队列容量。
        /// </summary>
        private int maxExceptionTempCount = 5;

        /// <summary>
        /// 自动缓存备队列容量。
        /// </summary>
        public int MaxExceptionTempCount {
            get {
                return maxExceptionTempCount;
            }
            set
            {
                // Values below 1 are clamped, so 0 or -3 becomes 1 and SaveTemp always keeps at
                // least one copy.
                if (value < 1)
                {
                    maxExceptionTempCount = 1;
                }
                else
                {
                    maxExceptionTempCount = value; 
                }
            }
        }

        /// <summary>
        /// Number of newest .xjp files CheckBakFilesCount keeps in the backup folder.
        /// </summary>
        private int maxBackUpCount = 2;

        /// <summary>
        /// 最大保存备份工程数量。
        /// </summary>
        public int MaxBackUpCount
        {
            get {
                return maxBackUpCount;
            }
            set
            {
                if (value < 1)
                {
                    maxBackUpCount = 1;
                }
                else
                {
                    maxBackUpCount = value;
                }
            }
        }

        /// <summary>
        /// The 5 is only an initial capacity; the real limit is MaxExceptionTempCount, and entries
        /// leave the queue in the order they were saved.
        /// </summary>
        private Queue<TimeSavingMessage> ExceptionTempSavingQueue = new Queue<TimeSavingMessage>(5);

        /// <summary>
        ///  定时保存的文件路径
        /// </summary>
        public static string TimingSaveFileDirectoryPath
        {
            get
            {
                // Personal is the user's Documents folder; the path is rebuilt on every read.
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\AlneTra";
            }
        }
        #endregion

        /// <summary>
        /// Raised by the timer callback, on a timer thread, with null sender and args, after the
        /// workspace is unlocked and before it is zipped.
        /// </summary>
        public event EventHandler SaveProject;
        public FileModuleHelper(List<string> configPath)
        {
            try
            {
                // Replaces the static list, so a later instance changes the candidates that every
                // existing instance uses.
                ConfigurationTempFolders = configPath;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                throw;
            }
        }
        /// <summary>
        /// 创建新工程。
        /// </summary>
        /// <param name="projectName">工程名称</param>
        /// <param name="isopen">是否打开工程。打开工程时不需添加*.lock文件</param>
        /// <returns>当前工作区路径。</returns>
        public string New(string projectName,bool isopen=false)
        {
            // An open workspace is closed first, which deletes its folder.
            if (!string.IsNullOrEmpty(WorkPlacePath))
            {
                Close();
            }
            string path = GetTempFolder();
            string tempfolderpath = path + "\\" + TempFolderName;

            // The GUID prefix makes each workspace folder unique, for example "<guid>DemoWork".
            // The "Work" part is what ClearResidualWorkSpace looks for.
            var uuid = Guid.NewGuid().ToString();
            var newfolder = uuid+ projectName + "Work";
            var fullname = tempfolderpath + "\\" + newfolder;
            if (Directory.Exists(fullname))
            {
                throw new Exception("当前工程"+ projectName + "已经存在工作区");
            }

            Directory.CreateDirectory(fullname);

            // State is set only after the folder exists, so a failure above leaves the previous
            // values.
            TempFolderPath = tempfolderpath;
            WorkPlacePath = fullname;
            Uuid = uuid;
            // Open passes true because it calls CheckLockFile itself after extracting the project.
            if (!isopen)
            {
                CheckLockFile(WorkPlacePath, uuid);
            }
            return WorkPlacePath;
        }

        private string GetTempFolder()
        {
            // An empty list throws, while a null list fails on Count before this check.
            if (ConfigurationTempFolders.Count == 0)
            {
                throw new TempFolderConfigExpection("备选缓存目录为空");
            }
            bool isFindGood = false;
            string goodPath = string.Empty;
            // Candidates are tried in order and the first one that passes every test wins.
            foreach (var tempfolder in ConfigurationTempFolders)
            {
                var tempfolderpath = tempfolder;
                string userCode = WindowsIdentity.GetCurrent().Name;
                if (tempfolderpath.Contains("XXX"))
                {
                    userCode = userCode.Substring(userCode.LastIndexOf('\\') + 1);
                    tempfolderpath = tempfolderpath.Replace("XXX", userCode);
                   
                }
                
                //应用程序目录
                if (tempfolder == "AppFolder")
                {
                    tempfolderpath = AppDomain.CurrentDomain.BaseDirectory;
                }

                if (!FileHelper.ExistFileFolder(tempfolderpath))
                {
                    continue;
                }

                if (!FileHelper.UserHasDirectoryAccessRights(tempfolderpath, FileSystemRights.FullControl))
                {
                    continue;
                }
                // DriveInfo takes no share root, so a UNC path does not give a valid drive.
                var Freesize = FileHelper.GetAvailableFreeSpace(Path.GetPathRoot(Path.GetFullPath(tempfolderpath)));
                // Strictly more than DefultMinAvailableSpace (100 × 1024 × 1024 = 104,857,600
                // bytes) is needed.
                if (Freesize > DefultMinAvailableSpace)
                {
                    isFindGood = true;
                    goodPath = tempfolderpath;
                    break;
                }
            }

            if (!isFindGood)
            {
                throw new CanNotFondAvailableTempFolderExpection();
            }

            return goodPath;
        }

        /// <summary>
        /// 保存为文件。
        /// </summary>
        /// <param name="workPlacePath"></param>
        /// <param name="path"></param>
        public void Save(string workPlacePath,string path)
        {
            // Empty arguments return without saving and without an error.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(workPlacePath))
            {
                return;
            }
            // A bare file name gives an empty folder, which CheckFolder rejects with its "no
            // workspace" message.
            string folderpath = Path.GetDirectoryName(path);
            CheckFolder(folderpath);
            // An existing target must grant FullControl, must not be read-only and must open
            // exclusively for read and write. Each test throws a SaveFileException.
            if (File.Exists(path))
            {

                if (!FileHelper.UserHasFileAccessRights(path, FileSystemRights.FullControl))
                {
                    throw new SaveFileException("文件"+ path +"权限不足");
                }
                FileInfo info = new FileInfo(path);

                if (info.IsReadOnly)
                {
                    throw new SaveFileException("该文件工程文件为只读文件,请取消只读或另存为");
                }

                if (FileHelper.IsFileOccupied(path, FileAccess.ReadWrite))
                {
                    throw new SaveFileException("该文件工程文件正在被占用，请取消占用后再试");
                }
            }
            // Zips beside the project file first, so a failed zip leaves the saved project in place.
            var zippath = path + ".tmp";
            // Deleting a missing file does not throw. A leftover .tmp from an earlier failed save
            // is removed because CreateFromDirectory throws if its target exists.
            File.Delete(zippath);
            // The whole workspace is zipped, including its .lock file.
            ZipFile.CreateFromDirectory(workPlacePath, zippath);
            // Between this delete and the move, only the .tmp file holds the project.
            File.Delete(path);
            File.Move(zippath, path);
        }

        /// <summary>
        /// Saves the current workspace; with no workspace open the empty path makes the other
        /// overload return.
        /// </summary>
        public void Save(string path)
        {
            Save(WorkPlacePath, path);
        }

        /// <summary>
        /// Guard used before zips and deletes. A missing folder and missing rights throw different
        /// exception types.
        /// </summary>
        private void CheckFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("当前没有工作区，无法保存");
            }
            if (!FileHelper.ExistFileFolder(path))
            {
                throw new DirectoryNotFoundException();
            }
            if (!FileHelper.UserHasDirectoryAccessRights(path, FileSystemRights.FullControl))
            {
                throw new UnauthorizedAccessException("当前用户权限不足");
            }
        }



        /// <summary>
        /// A missing file throws DirectoryNotFoundException, not FileNotFoundException.
        /// </summary>
        private void checkFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("路径为空");
            }
            if (!FileHelper.ExistFile(path))
            {
                throw new DirectoryNotFoundException();
            }
            if (!FileHelper.UserHasFileAccessRights(path, FileSystemRights.FullControl))
            {
                throw new UnauthorizedAccessException("当前用户权限不足");
            }
            
        }
        /// <summary>
        /// 打开工程。
        /// </summary>
        /// <param name="projectPath"></param>
        public void Open(string projectPath)
        {
            checkFile(projectPath);
            var projectName = Path.GetFileNameWithoutExtension(projectPath);

            // With no usable workspace, a new one is created without a lock file. Otherwise the
            // existing folder is emptied, so WorkPlacePath and Uuid stay the same.
            if (string.IsNullOrEmpty(WorkPlacePath) || !FileHelper.ExistFileFolder(WorkPlacePath))
            {
                New(projectName,true);
            }
            else
            {
                // Files the user may not delete stay behind, and extracting an entry over one of
                // them throws.
                FileHelper.DeleteAllFiles(WorkPlacePath);
            }

            ZipFile.ExtractToDirectory(projectPath, WorkPlacePath);
            // A saved project carries the lock file zipped with its workspace. CheckLockFile
            // deletes it and writes a new one for this session.
            CheckLockFile(WorkPlacePath, Uuid);

        }


        /// <summary>打开工程之后检查工程lock文件
        /// 
        /// </summary>
        /// <param name="dirPath"></param>
        private void CheckLockFile(string dirPath,string uuid)
        {
            // CreateDirectory returns the existing folder without error, so this only makes sure
            // it exists.
            DirectoryInfo dirInfo= Directory.CreateDirectory(dirPath);
            FileInfo[] fileInfos= dirInfo.GetFiles("*.lock");
            if (fileInfos != null && fileInfos.Length !=0)
            {
                foreach (FileInfo fileInfo in fileInfos)
                {
                    // Each old lock must grant FullControl, or checkFile throws and the rest are
                    // not deleted.
                    checkFile(fileInfo.FullName);
                    fileInfo.Delete();
                }
            }
            // The lock is always written into WorkPlacePath, named after the uuid; both callers
            // pass WorkPlacePath as dirPath.
            using (FileStream filestream = File.Create(WorkPlacePath + "\\"+ uuid+".lock"))
            {
                using (StreamWriter sw = new StreamWriter(filestream))
                {
                    DateTime startTime=FileHelper.GetComputerStartTime();
                    // Content is "<boot time>@<uuid>". The time uses current-culture formatting,
                    // which ClearResidualWorkSpace reads back with DateTime.Parse.
                    sw.Write(startTime.ToString()+ "@" + uuid);
                }
            }
        }

        /// <summary>
        /// Deletes "Work" folders whose lock boot time is a minute or more from the current boot's.
        /// Workspaces from this boot session are kept.
        /// </summary>
        public void ClearResidualWorkSpace()
        {
            if (ConfigurationTempFolders.Count == 0)
            {
                return;
            }

            foreach (var tempfolder in ConfigurationTempFolders)
            {
                // Resolves each candidate the same way GetTempFolder does, then adds
                // TempFolderName.
                var tempfolderpath = tempfolder;
                string userCode = WindowsIdentity.GetCurrent().Name;
                if (tempfolderpath.Contains("XXX"))
                {
                    userCode = userCode.Substring(userCode.LastIndexOf('\\') + 1);
                    tempfolderpath = tempfolderpath.Replace("XXX", userCode);
                }

                //应用程序目录
                if (tempfolder == "AppFolder")
                {
                    tempfolderpath = AppDomain.CurrentDomain.BaseDirectory;
                }
                tempfolderpath = tempfolderpath + "\\" + TempFolderName;

                var dirInfo = new DirectoryInfo(tempfolderpath);

                if (!dirInfo.Exists)
                {
                    continue;
                }

                if (!FileHelper.UserHasDirectoryAccessRights(tempfolderpath, FileSystemRights.FullControl))
                {
                    continue;
                }

                foreach (var info in dirInfo.EnumerateDirectories())
                {
                    //判断是否工作区
                    if (!info.Name.Contains("Work"))
                    {
                        continue;
                    }

                    // A workspace with no readable .lock file is never deleted.
                    foreach (var file in info.EnumerateFiles())
                    {
                        if (!FileHelper.UserHasFileAccessRights(file.FullName, FileSystemRights.FullControl))
                        {
                            continue;
                        }
                        //找出后缀名
                        var index = file.Name.LastIndexOf('.');
                        if (index == -1)
                        {
                            continue;
                        }
                        var sufix = file.Name.Substring(index);
                        //找出 .lock文件
                        if (sufix == ".lock")
                        {
                            try
                            {
                                FileStream fileStream = new FileStream(file.FullName, FileMode.Open);
                                StreamReader stream = new StreamReader(fileStream);
                                string content = stream.ReadToEnd();
                                stream.Dispose();
                                fileStream.Dispose();
                                int indexContent = content.IndexOf('@');
                                // Skips content with no '@' and content starting with '@', which
                                // has an empty time.
                                if (indexContent <= 0)
                                {
                                    continue;
                                }
                                var filetimesub = content.Substring(0, content.IndexOf('@'));
                                // A time that does not parse throws FormatException, which the
                                // IOException catch does not handle.
                                var filetime = DateTime.Parse(filetimesub);
                                var runtime = FileHelper.GetComputerStartTime();

                                // Less than a minute apart is the same boot: GetComputerStartTime
                                // can differ by a second between calls, across a minute too.
                                if (Math.Abs((filetime - runtime).TotalMinutes) < 1)
                                {
                                    continue;
                                }

                                // The folder is gone, so its other files are not read.
                                Directory.Delete(info.FullName, true);
                                break;
                            }
                            catch (IOException)
                            {
                                // Debug.Fail only acts in debug builds; the loop then goes on to
                                // the next file.
                                Debug.Fail("读取lock文件时被占用。");
                            }


                        }

                    }
                }

            }
        }


        public void ClearAllTempFile()
        {
            if (string.IsNullOrEmpty(WorkPlacePath))
            {
                return;
            }
            // Both folders must exist and grant FullControl, or nothing is deleted.
            CheckFolder(WorkPlacePath);
            CheckFolder(TempFolderPath);
            DirectoryInfo info = new DirectoryInfo(TempFolderPath);
            // Every subfolder of the temp root is deleted, including the current workspace that
            // New created there, while WorkPlacePath keeps its value. Files directly in the root,
            // such as SaveTemp copies, remain.
            foreach (var subinfo in info.EnumerateDirectories())
            {
                CheckFolder(subinfo.FullName);
                Directory.Delete(subinfo.FullName, true);
            }
        }

        public void Close()
        {
            if (string.IsNullOrEmpty(WorkPlacePath))
            {
                return;
            }
            // A workspace folder that is already gone returns early, and WorkPlacePath keeps its
            // value.
            if (!Directory.Exists(WorkPlacePath))
            {
                return;
            }
            CheckFolder(WorkPlacePath);
            CheckFolder(TempFolderPath);
            // Uuid and TempFolderPath keep their values; only WorkPlacePath is cleared.
            Directory.Delete(WorkPlacePath,true);
            WorkPlacePath = string.Empty;
        }

        #region 临时保存功能

        /// <summary>
        /// 发生异常时自动保存一份工程。
        /// </summary>
        public void SaveTemp(object status, Func<string> GetProjectNameDel)
        {
            CheckFolder(WorkPlacePath);
            // GetProjectNameDel must return the project file's path; it is called twice, here for
            // the name and below as the copy source.
            var projectName = Path.GetFileNameWithoutExtension(GetProjectNameDel());
            var time = DateTime.Now.ToString(ConstConfig.TempDateTimeFormat);
            // Shape is "MILELIA@<time>@<project>@Temp", with the time formatted by
            // TempDateTimeFormat. IsTimerTempFolder and the cleanup methods match this shape.
            var TimeSavingFileName = "MILELIA@" + time + "@" + projectName + "@" + "Temp";
            var TimeSavingFilePath = TempFolderPath + "\\" + TimeSavingFileName + ".xjp";
            try
            {
                // The project file is copied, not the workspace. An IOException, including a
                // missing source, returns without queuing anything.
                File.Copy(GetProjectNameDel(), TimeSavingFilePath, true);
            }
            catch (IOException ex)
            {
                Debug.WriteLine(ex.Message + ex.StackTrace);
                return;
            }
            var message = new TimeSavingMessage();
            message.TempTime = DateTime.Now;
            message.FilePath = TimeSavingFilePath;

            //如果队列中积满，则替换队列中保存时间最早的文件，并插入当前文件。
            if (ExceptionTempSavingQueue.Count >= MaxExceptionTempCount)
            {
                var badmessage = ExceptionTempSavingQueue.Dequeue();
                if (File.Exists(badmessage.FilePath))
                {
                    File.Delete(badmessage.FilePath);
                }
                ExceptionTempSavingQueue.Enqueue(message);
            }
            else//队列中没有满则直接插入。
            {
                ExceptionTempSavingQueue.Enqueue(message);
            }
        }

        /// <summary>
        /// 定时保存
        /// </summary>
        /// <param name="maxbackupCount">缓存数量 默认为5</param>
        public void InitTempSave(int maxbackupCount)
        {
            if (string.IsNullOrEmpty(WorkPlacePath))
            {
                return;
            }
            // Clears the queue without deleting the files it listed.
            ExceptionTempSavingQueue.Clear();
            MaxExceptionTempCount = maxbackupCount;
        }

        /// <summary>
        /// Matches exactly four '@'-separated parts starting with "MILELIA" and ending with
        /// "Temp". A project name containing '@' makes this false.
        /// </summary>
        public static bool IsTimerTempFolder(string foldername)
        {
            
            foldername = Path.GetFileNameWithoutExtension(foldername);
            var subs =foldername.Split(new char[] { '@' });
            if (subs == null)
            {
                return false;
            }
            if (subs.Length != 4)
            {
                return false;
            }
           
            if (subs[0] == "MILELIA"&& subs[3] == "Temp")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 清除所有的在所有的缓存空间中定时保存的工程。
        /// </summary>
        public void ClearAllTimeSaveTemp()
        {

            if (ConfigurationTempFolders.Count == 0)
            {
                return;
            }

            foreach (var tempfolder in ConfigurationTempFolders)
            {
                var tempfolderpath = tempfolder;
                string userCode = WindowsIdentity.GetCurrent().Name;
                if (tempfolderpath.Contains("XXX"))
                {
                    userCode = userCode.Substring(userCode.LastIndexOf('\\') + 1);
                    tempfolderpath = tempfolderpath.Replace("XXX", userCode);
                }

                //应用程序目录
                if (tempfolder == "AppFolder")
                {
                    tempfolderpath = AppDomain.CurrentDomain.BaseDirectory;
                }
                tempfolderpath = tempfolderpath + "\\" + TempFolderName;

                var dirInfo = new DirectoryInfo(tempfolderpath);

                if (!dirInfo.Exists)
                {
                    continue;
                }

                if (!FileHelper.UserHasDirectoryAccessRights(tempfolderpath, FileSystemRights.FullControl))
                {
                    continue;
                }

                // Only files directly in each temp root are checked; subfolders are not searched.
                foreach (FileInfo info in dirInfo.EnumerateFiles())
                {
                    if (IsTimerTempFolder(info.Name))
                    {
                        if (!info.Exists)
                        {
                            continue;
                        }
                        if (!FileHelper.UserHasFileAccessRights(info.FullName, FileSystemRights.FullControl))
                        {
                            continue;
                        }
                        File.Delete(info.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// 清除自动保存的临时文件。
        /// </summary>
        public void ClearCurrentProcessTimeSaveTemp()
        {
            //如果 自动保存队列 长度为0
            if (ExceptionTempSavingQueue.Count == 0)
            {
                return;
            }

            // The queue is not cleared, so a later call finds the same entries, skips the files
            // that are gone, and deletes any copy that has come back at a queued path.
            foreach (TimeSavingMessage message in ExceptionTempSavingQueue)
            {
                string filePath = message.FilePath;
                FileInfo info = new FileInfo(filePath);

                if (!info.Exists)
                {
                    continue;
                }
                if (!FileHelper.UserHasFileAccessRights(filePath, FileSystemRights.FullControl))
                {
                    continue;
                }
                if (IsTimerTempFolder(info.Name))
                {
                    File.Delete(filePath);
                }
            }


        }

        /// <summary> 开始定时保存
        /// 
        /// </summary>
        /// <param name="timespan"></param>
        /// <param name="state"></param>
        public void StartTimingSave(int timespan, BackUpTimerCallbackState state)
        {
            if (string.IsNullOrEmpty(WorkPlacePath))
            {
                return;
            }

            if (state == null)
            {
                return;
            }

            // The TimeSpan here is the int property, so the interval is in milliseconds.
            TimeSpan = timespan;
            if (TimingSaveTimer == null)
            {
                ExceptionTempSavingQueue.Clear();
                // The first call clears the SaveTemp queue and starts the timer, with the first
                // run after one interval and then every interval. The state given here is used for
                // the timer's whole life.
                TimingSaveTimer = new System.Threading.Timer(TimingSaveCallBack, state, timespan, TimeSpan);
            }
            else
            {
                // Later calls only change the interval; the state passed to them is ignored.
                TimingSaveTimer.Change(TimeSpan, TimeSpan);
            }

        }

        private void TimingSaveCallBack(object state)
        {
            var bstate = state as BackUpTimerCallbackState;
            if (bstate == null)
            {
                return;
            }
            try
            {
                // Waits until the UI side sets the event, then resets it so the UI blocks while
                // the workspace is unlocked and zipped. One callback at a time passes, as the
                // event releases every waiting one.
                Monitor.Enter(timingSaveLock);
                bstate.HmiThreadBlockingEvent.Wait();
                bstate.HmiThreadBlockingEvent.Reset();
                // The project stays unlocked until the finally block relocks it.
                bstate.UnlockProjectAction();
                CheckFolder(WorkPlacePath);
                   
                if(bstate.ProjectFileName == null)
                {
                    // The finally block still relocks the project and sets the event.
                    return;
                }
                var projectName = Path.GetFileNameWithoutExtension(bstate.ProjectFileName);
                var time = DateTime.Now.ToString(ConstConfig.TempDateTimeFormat);
                // Ends in "BackUp", so IsTimerTempFolder does not match these files.
                var TimeSavingFileName = "MILELIA@" + time + "@" + projectName + "@" + "BackUp";
                if (!Directory.Exists(TimingSaveFileDirectoryPath))
                {
                    Directory.CreateDirectory(TimingSaveFileDirectoryPath);
                }
                if (SaveProject != null)
                    SaveProject(null, null);
                var TimeSavingFilePath = TimingSaveFileDirectoryPath + "\\" + TimeSavingFileName + ".xjp";
                try
                {
                    // CreateFromDirectory throws if the target exists. The hundredths of a second
                    // in the time keep names apart. An IOException skips the pruning step.
                    ZipFile.CreateFromDirectory(WorkPlacePath, TimeSavingFilePath);
                }
                catch (IOException ex)
                {
                    Debug.WriteLine(ex.Message + ex.StackTrace);
                    return;
                }
                CheckBakFilesCount();

            }
            finally
            {
                // Runs after every path through the try block: an early return, a caught error or
                // an exception. The project is relocked and the UI released each time.
                bstate.LockProjectAction();
                bstate.HmiThreadBlockingEvent.Set();
                Monitor.Exit(timingSaveLock);
            }
        }

        private void CheckBakFilesCount()
        {
            var path = TimingSaveFileDirectoryPath;
            // Every .xjp in the folder counts, whether or not the timer wrote it.
            var baksfilepathes = Directory.GetFiles(path, "*.xjp");

            if (baksfilepathes.Count() > MaxBackUpCount)
            {
                var baksFileList = new List<FileInfo>();
                foreach (var filepath in baksfilepathes)
                {
                    var info = new FileInfo(filepath);
                    baksFileList.Add(info);
                }

                // Sorts newest first: the comparer returns 1 when x was created earlier, which
                // places x after y.
                baksFileList.Sort(( x, y) => {
                                          if (x.CreationTime < y.CreationTime)
                                              return 1;
                                          else
                                              return -1;
                                      });

                // Example: with MaxBackUpCount 2 and 5 files, indexes 2 to 4, the three oldest,
                // are deleted. A file that fails to delete is skipped.
                var count = MaxBackUpCount;
                while (count < baksFileList.Count())
                {
                    try
                    {
                        baksFileList[count].Delete();
                    }
                    catch (Exception)
                    {
                    }
                    count++;
                }


            }
        }

        public void StopTimingSave()
        {
            if (TimingSaveTimer == null)
            {
                return;
            }
            // Dispose does not wait for a callback that is already running.
            TimingSaveTimer.Dispose();
            TimingSaveTimer = null;
        }

        #endregion
    }
}
