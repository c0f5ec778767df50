/*
 * Holds what FileModuleHelper's timed-backup callback needs. That is an event the callback waits
 * on and resets while it works, an action run before the workspace is zipped and one run
 * afterwards, and the project file name used to build the backup name. Each property is a plain
 * read-write field, and the constructor only stores its arguments.
 */
using System;
using System.Threading;

namespace FileModule
{
    /// <summary> 定时保存委托。
    /// 
    /// </summary>
    public class BackUpTimerCallbackState
    {
        /// <summary>
        /// Arguments are stored exactly as given. A null ProjectFileName makes the callback skip
        /// the backup, though it still runs both actions and sets the event.
        /// </summary>
        public BackUpTimerCallbackState(ManualResetEventSlim manualResetEventSlim, Action unlockaction, Action lockaction, string filename)
        {
            HmiThreadBlockingEvent = manualResetEventSlim;
            UnlockProjectAction = unlockaction;
            LockProjectAction = lockaction;
            ProjectFileName = filename;
        }
        private ManualResetEventSlim hmiThreadBlockingEvent;
        /// <summary>
        /// hmi线程阻塞事件容器
        /// </summary>
        public ManualResetEventSlim HmiThreadBlockingEvent {
            get { return hmiThreadBlockingEvent; }
            set { hmiThreadBlockingEvent = value; }
        }

        private Action unlockProjectAction;
        /// <summary>
        /// 解锁工程文件
        /// </summary>
        public Action UnlockProjectAction {
            get { return unlockProjectAction; }
            set { unlockProjectAction = value; }
        }


        private Action lockProjectAction;

        /// <summary> 锁定工程文件
        /// 
        /// </summary>
        public Action LockProjectAction {
            get { return lockProjectAction; }
            set { lockProjectAction = value; }
        }


        private string projectFileName;
        /// <summary> 工程文件路径
        /// 
        /// </summary>
        public string ProjectFileName {
            get { return projectFileName; }
            set { projectFileName = value; }
        }
    }
}
