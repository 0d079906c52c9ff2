/*
 * Starts the tester window, passing the trimmed first command-line argument, or an empty string,
 * to MainForm as map.
 */
using System;
using Zaldalor.Logging;
using Zaldalor.LINQ;
using System.Windows.Forms;
using Zaldalor.Utils;

namespace Zaldalor.OmronTester
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                var map = args.empty() ? string.Empty : args[0].Trim();

                // Console and FINS.log logging is set up before global exception logging is
                // hooked, and any exception escaping setup or the form is shown in a message box.
                LogUtils.Configure();
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender("C1"));
                LogUtils.AddAppender(new FileAppender { File = "FINS.log" });
                AppUtils.LogGlobalException();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm { map = map });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
