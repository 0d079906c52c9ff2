/*
 * Modbus connection settings, defaulting to TCP mode on port 502 with unit 1. ToString chooses a
 * serial or TCP layout according to TcpMode.
 */
using System;
using Zaldalor.IO;

namespace Zaldalor.PLC.Modbus
{
    [Serializable]
    public class MbConfig : PFConfig
    {
        public MbConfig()
        {
            Port = 502; // modbus default network port
            Id = "Modbus";
            UnitNo = 1;// station no
            TcpMode = true;
            SpDetail = new SpDetail();
        }


        /// <summary>modbus station id / or station address</summary>
        public int UnitNo { get; set; }
        public bool TcpMode { get; set; }
        public SpDetail SpDetail { get; set; }

        public override string ToString()
        {
            if (!TcpMode)
            {
                // In serial mode, Port is printed as the COM number, so port 3 shows as COM3.
                return string.Format("[{0}] UnitNo({1}) COM{2} {3}ms", Id, UnitNo, Port, MonitorInterval);
            }

            return string.Format("[{0}] UnitNo({1}) {2}/{3} {4}ms", Id, UnitNo, IpAddress, Port, MonitorInterval);
        }

    }
}
