// Starts the MC protocol stand-in PLC (McPlc.cs): "McPlc.exe tcp 5000" listens on 127.0.0.1:5000
// (binary and ASCII framing), "McPlc.exe serial /dev/pts/3" answers binary frames on a serial line.
using System;
using System.Threading;

namespace Zaldalor.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var plc = new McPlc();
            if (args.Length > 1 && args[0] == "serial") plc.OpenSerial(args[1]);
            else plc.Listen(args.Length > 1 ? int.Parse(args[1]) : 5000);
            Console.WriteLine("MC protocol stand-in PLC ready: {0}", args.Length > 1 ? args[0] + " " + args[1] : "tcp " + plc.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
