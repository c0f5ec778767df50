using System;

namespace FileModule
{
    /// <summary>
    /// The temp folder config excection.
    /// </summary>
    public class TempFolderConfigExpection : System.Exception
    {
        public TempFolderConfigExpection(string message) : base(message)
        {

        }
    }
    /// <summary>
    /// The can not fond available temp folder excection.
    /// </summary>
    public class CanNotFondAvailableTempFolderExpection : System.Exception
    {
        /// <summary>
        /// Thrown by GetTempFolder when no configured folder exists, grants FullControl and has
        /// more than the minimum free space.
        /// </summary>
        public CanNotFondAvailableTempFolderExpection() : base("无法找到合适的临时文件夹，请确保C盘或软件安装目录有剩余空间。")
        {

        }
    }

    /// <summary>
    /// The save file exception.
    /// </summary>
    public class SaveFileException : System.Exception
    {
        /// <summary>
        /// Carries the reason a save was refused: no rights, read-only file, or the file is held by
        /// another process.
        /// </summary>
        public SaveFileException(string message) : base(message)
        {

        }
    }
}
