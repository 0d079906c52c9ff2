// Starts the stand-in devices of stubs/S7Modbus from the command line (see README).
using System;
using System.Threading;

namespace StandIns
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: S7Modbus.exe s7 PORT [PDU] | modbus PORT | rtu SERIALPATH [UNIT]");
                return 2;
            }
            if (args[0] == "s7")
            {
                var plc = new S7Plc(int.Parse(args[1]));
                if (args.Length > 2) plc.PduSize = int.Parse(args[2]);
                for (int db = 1; db <= 10; db++) plc.Db(db, 4096);
                Console.WriteLine("S7 PLC on port {0}, DB1..DB10 of 4096 bytes", plc.Port);
            }
            else
            {
                var slave = new ModbusSlave();
                if (args[0] == "rtu")
                {
                    if (args.Length > 2) slave.Unit = int.Parse(args[2]);
                    slave.ListenRtu(args[1]);
                    Console.WriteLine("Modbus RTU slave {0} on {1}", slave.Unit, args[1]);
                }
                else
                {
                    slave.ListenTcp(int.Parse(args[1]));
                    Console.WriteLine("Modbus TCP slave on port {0}", slave.Port);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
