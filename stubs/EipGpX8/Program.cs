// Starts a stand-in device of stubs/EipGpX8 from the command line (see README).
using System;
using System.Threading;

namespace Zaldalor.Stubs.EipGpX8
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "eip": Console.WriteLine("EtherNet/IP PCCC controller on TCP port {0}", new EipPlc(port).Port); break;
                case "gp": Console.WriteLine("GP panel on UDP port {0}", new GpPanel(port).Port); break;
                case "x8": Console.WriteLine("X8 controller on TCP port {0}", new X8Plc(port).Port); break;
                default: Console.Error.WriteLine("usage: EipGpX8.exe eip|gp|x8 PORT"); return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
