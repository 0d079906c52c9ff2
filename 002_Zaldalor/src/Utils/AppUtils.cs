/*
 * Windows helpers. They route process-wide unhandled exceptions to the logger, and they find
 * top-level windows by title through Win32 calls to show, hide or close them. They can also close
 * a process's main window by name.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Zaldalor.Logging;

namespace Zaldalor.Utils {
  public class AppUtils {
    static Logger logger = Logger.GetLogger();
    /* GLOBAL EXCEPTION HANDLING */
    /* http://msdn.microsoft.com/en-us/magazine/cc164093.aspx */
    public static void LogGlobalException() {
      // ThreadException covers WinForms UI-thread exceptions, and UnhandledException covers other
      // threads. Logging there does not stop the process from terminating.
      Application.ThreadException += Application_ThreadException;
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
      logger.E(e.Exception);
    }

    static void CurrentDomain_UnhandledException (object sender, System.UnhandledExceptionEventArgs e) {
      logger.E(e.ExceptionObject);
    }

    public static bool IsFindWindow(String windowName) {
      // FindWindow with a null class name matches by window title alone; a zero handle means no
      // window matched.
      IntPtr winHandle = Interop32.FindWindow(null, windowName);
      return (winHandle != IntPtr.Zero);
    }

    public static void ShowWindow(String windowName) {
      IntPtr winHandle = Interop32.FindWindow(null, windowName);
      if (winHandle == IntPtr.Zero) { return; }
      Interop32.ShowWindow(winHandle, SW_SHOWNORMAL);
    }
    public static void HideWindow(String windowName) {
      IntPtr winHandle = Interop32.FindWindow(null, windowName);
      if (winHandle == IntPtr.Zero) { return; }
      Interop32.ShowWindow(winHandle, SW_HIDE);
    }

    public static Boolean SendCloseMessageByTitle(String windowTitle) {
      IntPtr winHandle = Interop32.FindWindow(null, windowTitle);
      return SendCloseMessage(winHandle);
    }

    public static Boolean SendCloseMessage(IntPtr handle) {
      if (handle == IntPtr.Zero) { return false; }
      // SendMessage waits until the window handles WM_CLOSE. True only means a handle was found,
      // not that the window closed.
      Interop32.SendMessage(handle, WM_CLOSE, 0, 0);
      return true;
    }
    public static Boolean SendCloseMessage(String procName) {
      Process p = ProcessUtils.GetProcess(procName);
      return SendCloseMessage(p.MainWindowHandle);
    }

    const int SW_HIDE = 0;
    const int SW_SHOWNORMAL = 1;
    const int SW_SHOW = 5;

    const int WM_CLOSE = 0x0010;

    const int MF_BYPOSITION = 0x00000400;

    [Obsolete("Use protected override CreateParams CreateParams")]
    public static void DisableCloseButton(Form form) {
      // Removes the last item of the window's system menu by its position.
      IntPtr sysMenu = Interop32.GetSystemMenu(form.Handle, false);
      int count = Interop32.GetMenuItemCount(sysMenu);
      Interop32.RemoveMenu(sysMenu, count - 1, MF_BYPOSITION);
    }

  }
}
