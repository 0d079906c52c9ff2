/*
 * A log4net RollingFileAppender rolling by date, whose file path may contain "%pid" for the
 * process ID and "%d" for a per-day folder. ActivateOptions resolves the path, keeps the template
 * in OrgFile and puts today's date in place of "%d". Each OpenFile rebuilds the path from that
 * template with the current date, raises OnFileOpened and starts a thread that deletes old log
 * files and empty day folders. FileShareAppender adds log4net's MinimalLock.
 */
using log4net.Appender;
using System;
using Zaldalor.FileSystem;
using System.IO;
using Zaldalor.Utils;
using Zaldalor.Concurrent;

namespace Zaldalor.Logging
{
    /// <summary>
    /// 自定义文件添加增器。
    /// </summary>
    public class FileAppender : RollingFileAppender
    {
        /// <summary>
        /// Token in the configured path that is replaced by the FolderDate text to form a day
        /// folder.
        /// </summary>
        private const string FOLDER_DAY_PROP = "%d";
            /// <summary>
            /// Raised with the full path after every file open.
            /// </summary>
            public event TAction<string> OnFileOpened;

        /// <summary>
        /// 传入的文件所在目录
        /// </summary>
        private string FolderRoot { get; set; }

        /// <summary>
        /// 传入的文件名
        /// </summary>
        private string FileNameOnly { get; set; }

        /// <summary>
        /// 原始文件名。
        /// </summary>
        private string OrgFile { get; set; }

        /// <summary>
        /// Recomputed on each read from local time as year-month-day, so a day change is picked up
        /// at the next open.
        /// </summary>
        private string FolderDate
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd"); }
        }

        /// <summary>
        /// 日志是否以天为目录。 
        /// </summary>
        private bool IsFolderMakeDay
        {
            // Needs OrgFile, so it is only valid once ActivateOptions has run.
            get { return OrgFile.Contains(FOLDER_DAY_PROP); }
        }

        public FileAppender()
            : base()
        {
            // Rolled files get a dash, month and day, and ".log" appended by DatePattern.
            this.RollingStyle = RollingMode.Date;
            this.DatePattern = "-MMdd'.log'";
            this.Layout = LogUtils.DefaultLayout;
            // Files and day folders older than this many days are removed by DeleteNonBackupFiles.
            this.BackupDays = 10;
            this.File = @"C:\LOG\CIM\CIM.log";
        }

        public FileAppender(log4net.Core.Level level)
            : this()
        {
            this.Threshold = level;
        }

        public int BackupDays { get; set; }

        public override void ActivateOptions()
        {
            // Relative paths become full paths before the tokens are handled.
            this.File = log4net.Util.SystemInfo.ConvertToFullPath(this.File);
            // %pid is replaced before OrgFile is saved, so every later rebuild keeps this process
            // ID.
            this.File = this.File.Replace("%pid", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            OrgFile = this.File;

            if (IsFolderMakeDay)
            {
                // Makes the active file name carry the date pattern rather than a fixed name.
                this.StaticLogFileName = false;
            }

            FileNameOnly = FileUtils.GetFileName(this.File);
            // The folder is found with "%d" removed: "LOG\%d\app.log" becomes "LOG\\app.log",
            // whose folder is LOG, the root that holds all day folders.
            FolderRoot = FileUtils.GetFolderName(this.File.Replace(FOLDER_DAY_PROP, string.Empty));

            // log4net itself must see a real dated path, never the token.
            this.File = this.File.Replace(FOLDER_DAY_PROP, FolderDate);

            base.ActivateOptions();
        }

        protected override void OpenFile(string fileName, bool append)
        {
            // Ignores the fileName chosen by the base class and rebuilds from the template, so
            // after midnight the next open lands in the new day folder.
            string fileNew = OrgFile.Replace(FOLDER_DAY_PROP, FolderDate);

            this.File = fileNew;
            base.OpenFile(fileNew, append);

            DlgUtils.Invoke(OnFileOpened, fileNew);

            // Cleanup runs on its own thread so directory scans do not delay opening the log.
            ThreadUtils.Invoke(DeleteNonBackupFiles);
        }

        protected override void AdjustFileBeforeAppend()
        {
            base.AdjustFileBeforeAppend();
        }

        protected override void OnClose()
        {
            base.OnClose();
        }

        /// <summary>
        /// All errors are swallowed because this runs on a detached thread after the log is already
        /// open.
        /// </summary>
        private void DeleteNonBackupFiles()
        {
            try
            {
                // With BackupDays 10, anything last written ten or more days before now is due for
                // removal.
                DateTime dtLimit = DateTime.Now.AddDays(-this.BackupDays);

                int nDel = 0;

                // 当前或相同天目录的文件。
                foreach (string fn in FileUtils.GetFiles(FolderRoot, FileNameOnly + "*", IsFolderMakeDay))
                {
                    FileInfo fi = new FileInfo(fn);

                    if (fi.LastWriteTime <= dtLimit)
                    {
                        FileUtils.DeleteFileIfExist(fn);
                        // The count lets a single open delete at most three files, which limits
                        // the work done per roll.
                        nDel++;

                        // 每次操作不超过三个文件
                        if (nDel > 2) break;
                    }
                }

                if (!IsFolderMakeDay) return;
                // 天目录每次
                foreach (string folderName in FileUtils.GetFolders(FolderRoot, false))
                {
                    // Uses the folder's creation time, not the times of the files inside it.
                    DateTime dt = Directory.GetCreationTime(folderName);

                    if (dt <= dtLimit)
                    {
                        int fileCount = FileUtils.GetFiles(folderName, "*", false).Length;

                        // Only empty folders go, so a day folder is removed on a later pass once
                        // its files are gone.
                        if (fileCount <= 0) Directory.Delete(folderName);
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Same appender with log4net's MinimalLock, which holds the file open only while a write is in
    /// progress.
    /// </summary>
    public class FileShareAppender : FileAppender
    {
        public FileShareAppender()
            : base()
        {
            this.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
        }
    }
}
