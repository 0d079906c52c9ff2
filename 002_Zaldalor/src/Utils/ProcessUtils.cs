/*
 * Manages Windows processes. It registers or removes a command in the machine-wide Run registry
 * key so a program starts with Windows, finds and counts processes by name, starts executables
 * with an optional working directory and arguments, and kills processes. The startup methods key
 * the registry entry by process name, so an entry written by AddMeStartUpProcess is found by
 * RemoveMeStartUpProcess through the current process name.
 */
using System;
using System.Diagnostics;
using Zaldalor.FileSystem;
using Microsoft.Win32;
namespace Zaldalor.Utils
{
    /// <summary>
    /// Windows Process를 제어 합니다.
    /// </summary>
    public static class ProcessUtils
    {
        #region What
        /// <summary>
        /// One logger shared by every method in the class.
        /// </summary>
        private static Logging.Logger logger = Logging.Logger.GetLogger();
        private const string REG_CURR_VER_RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        #endregion

        #region StartUp Process
        /// <summary>
        /// 윈도우즈 시작시 Process를 구동시킨다.
        /// - (@SOFTWARE\Microsoft\Windows\CurrentVersion\Run)
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="appExecPath"></param>
        /// <param name="args"></param>
        public static void AddStartUpProcess(string processName, string appExecPath, params object[] args)
        {
            string argsStr = string.Empty;
            // Each argument is prefixed with a space, so (1, "x") gives " 1 x", which is appended
            // directly after the quoted path.
            foreach (object ar in args)
                argsStr += " " + ar.ToString();

            RegistryKey registry;
            // Opens the Run key for writing. If the key is absent, the method logs a warning and
            // returns without creating it, unlike RegistryCreate.
            if ((registry = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true)) == null)
            {
                logger.W("HKLM\\{0} Not Found Registry -> StartUp Process Fail", REG_CURR_VER_RUN);
                return;
            }

            string execFolderName = FileUtils.GetFolderName(appExecPath);
            // The empty quotes fill START's window-title slot, so the quoted folder and path are
            // not taken as a title. /D sets the folder returned by FileUtils.GetFolderName as the
            // start directory.
            string regStr = string.Format("CMD /C START \"\" /D \"{0}\" \"{1}\"{2}", execFolderName, appExecPath, argsStr);
            // The value is named processName, so registering the same name again overwrites the
            // earlier command.
            registry.SetValue(processName, regStr);
            registry.Close();

            logger.I("Register Auto Start Process [{0}]", regStr);
        }

        /// <summary>
        /// Returns an open, writable Run key, creating the key first when it is missing. The caller
        /// owns the returned key and closes it.
        /// </summary>
        internal static RegistryKey RegistryCreate()
        {
            RegistryKey registry;
            registry = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
            if (registry == null)
            {
                logger.W("HKLM {0} Not Found Registry -> Create SubKey", REG_CURR_VER_RUN);
                Registry.LocalMachine.CreateSubKey(REG_CURR_VER_RUN);
                registry = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
            }
            return registry;
        }

        public static void RemoveStartUpProcess(string processName)
        {
            RegistryKey registry = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
            // Passing false makes a missing value a no-op rather than an error.
            registry.DeleteValue(processName, false);
            registry.Close();
        }

        public static void AddMeStartUpProcess(params object[] args)
        {
            // Registers the running executable under the current process name, the same name
            // RemoveMeStartUpProcess deletes.
            string appPath = System.Windows.Forms.Application.ExecutablePath;
            AddStartUpProcess(CurrentProcessName, appPath, args);
        }

        public static void RemoveMeStartUpProcess()
        {
            RemoveStartUpProcess(CurrentProcessName);
        }

        #endregion

        public static bool IsOnlyOneInstance
        {
            // True only when exactly one process carries this process's name, normally this
            // process itself; zero or two or more give false.
            get { return GetProcessCount(CurrentProcessName).Equals(1); }
        }

        public static string CurrentProcessName
        {
            get { return Process.GetCurrentProcess().ProcessName; }
        }

        #region API
        public static Process GetProcess(string processName)
        {
            // Returns the first match from GetProcesses, which asserts that at least one exists.
            return GetProcesses(processName)[0];
        }

        public static Process[] GetProcesses(string processName)
        {
            Process[] procs = Process.GetProcessesByName(processName);
            Assert.IsTrue(procs.Length > 0, "Not exist process [{0}]", processName);
            return procs;
        }

        public static int GetProcessCount(string procName)
        {
            string name = procName;
            // Process.GetProcessesByName takes names without the extension, so a trailing .exe in
            // any letter case is cut off; "App.EXE" becomes "App".
            if (name.ToLower().EndsWith(".exe"))
                name = name.Substring(0, name.Length - 4);
            return Process.GetProcessesByName(name).Length;
        }

        /// <summary>
        /// 해당 프로세스를 강제로 종료 시킵니다.
        /// </summary>
        /// <param name="procName"></param>
        public static void Kill(string procName)
        {
            // The name is used as given. Each match is killed by ID through Kill(int), which logs
            // its own failures; any other exception is ignored so the remaining processes are
            // still tried.
            Process[] procs = Process.GetProcessesByName(procName);
            foreach (Process proc in procs)
            {
                try
                {
                    Kill(proc.Id);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 프로세스에 종료를 요청한 후 정상 종료 여부를 반환합니다.
        /// </summary>
        /// <param name="procName"></param>
        /// <returns></returns>
        public static bool KillGraceful(string procName)
        {
            // Returns whatever AppUtils.SendCloseMessage reports for the name.
            return AppUtils.SendCloseMessage(procName);
        }

        /// <summary>
        /// Exe 프로세스를 특정 경로에서 구동한다.
        /// </summary>
        public static bool Start(string path)
        {
            return Start(path, string.Empty);
        }

        /// <summary>
        /// Exe 프로세스를 특정 경로에서 구동한다. (w/Args)
        /// </summary>
        public static bool Start(string path, string args)
        {
            // The working directory is the executable's own folder, as given by
            // FileUtils.GetFolderName.
            return Start(path, FileUtils.GetFolderName(path), args);
        }

        /// <summary>
        /// Exe 프로세스를 특정 경로에서 구동한다. (w/Args)
        /// </summary>
        public static bool Start(string path, string wd, string args)
        {
            Process process = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            if (args.Length > 0)
                psi.Arguments = args;

            psi.WorkingDirectory = wd;
            psi.FileName = path;
            process.StartInfo = psi;
            // Returns the result of Process.Start, which is false when no new process was started.
            return process.Start();
        }

        /// <summary>
        /// Exe 프로세스를 구동하고 종료를 기다린다.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="wd"></param>
        /// <param name="args"></param>
        public static void StartWaitForExit(string path, string wd, string args)
        {
            Process proc = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            // The working directory and arguments are optional here; null or empty leaves them
            // unset.
            if (!string.IsNullOrEmpty(wd))
                psi.WorkingDirectory = wd;
            
            psi.FileName = path;
            if (!string.IsNullOrEmpty(args))
                psi.Arguments = args;

            proc.StartInfo = psi;
            Assert.IsTrue(proc.Start(), "Start fail");
            // Blocks the calling thread until the started process ends.
            proc.WaitForExit();
        }

        public static string StartConsoleRedirect(string path, string wd, string args)
        {
            Process proc = new Process();
            // Redirecting output requires UseShellExecute to be false.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.FileName = path;
            if (!string.IsNullOrEmpty(wd))
                proc.StartInfo.WorkingDirectory = wd;
            if (!string.IsNullOrEmpty(args))
                proc.StartInfo.Arguments = args;

            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();
            // Reads standard output until the process closes it, so the call blocks until then and
            // returns everything printed.
            return proc.StandardOutput.ReadToEnd();
        }


        /// <summary>
        /// 프로세스를 중지시킨다.
        /// </summary>
        /// <param name="processID"></param>
        /// <returns>Success</returns>        
        public static bool Kill(int processID)
        {
            try
            {
                // GetProcessById throws when no process has that ID. That exception, or one from
                // Kill, is logged and reported as false.
                Process proc = Process.GetProcessById(processID);
                proc.Kill();
                return true;
            }
            catch (Exception ae)
            {
                logger.E(ae);
                return false;
            }
        }

        #endregion
    }
}
