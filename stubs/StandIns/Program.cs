// Starts one stand-in PLC on this machine and keeps it up until the process is stopped:
//   vpf [port] [folder]  the project's own virtual LSIS PLC (VPFServer; port 2004, L.map and D.map in folder)
//   mewtocol [port]      a MEWTOCOL-COM PLC (MewtocolPlc; port 4097)
//   pclink [port]        a PC-link controller (PcLinkController; port 5000)
using System;
using System.IO;
using System.Threading;
using Zaldalor.Logging;
using Zaldalor.PLC.Aromat;
using Zaldalor.PLC.PCLINK;
using Zaldalor.PLC.VPF;
using Zaldalor.Stubs.AsciiPlc;

namespace Zaldalor.Stubs.StandIns
{
    static class Program
    {
        static int Main(string[] args)
        {
            string kind = args.Length > 0 ? args[0] : string.Empty;
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            LogUtils.Configure();
            LogUtils.AddAppender(LogUtils.CreateConsoleAppender("C1"));
            switch (kind)
            {
                case "vpf":
                    if (args.Length > 2) Directory.SetCurrentDirectory(args[2]);
                    port = port > 0 ? port : new VpConfig().Port;
                    new VPFServer { PortNo = port }.Init();
                    break;
                case "mewtocol":
                    port = new MewtocolPlc(port > 0 ? port : new MewConfig().Port).Port;
                    break;
                case "pclink":
                    port = new PcLinkController(port > 0 ? port : new PcConfig().Port).Port;
                    break;
                default:
                    Console.Error.WriteLine("usage: StandIns.exe vpf|mewtocol|pclink [port] [folder]");
                    return 2;
            }
            Console.WriteLine("{0} listening on port {1}", kind, port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
