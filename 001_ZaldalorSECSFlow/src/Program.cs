using System;
using System.Linq;
using System.Windows.Forms;

namespace Zaldalor.SECSFlow
{
    /// <summary>
    /// SECSFlow tool: shows the splash, loads a message library (.sfm, the first argument,
    /// messages.sfm beside the program by default) and opens the code view for a message (the
    /// second argument, the first message by default).
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new View.Splash());
            try
            {
                var mgr = new Core.SFManager();
                mgr.ReadDefinedMessages(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory + "messages.sfm");
                string name = args.Length > 1 ? args[1] : mgr.ReadMessages.Keys.First();
                Application.Run(new Codegen.CodeView { Msg = mgr[name] });
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "SECSFlow");
            }
        }
    }
}
