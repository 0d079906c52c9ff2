/*
 * Settings for an Omron PLC link. They extend the common PLC settings with FINS node numbers for
 * TCP and with a unit number and serial settings for Host Link. Defaults select TCP on port 9600
 * with source node 10 and destination node 1, and the serial defaults are 7 data bits, even parity
 * and two stop bits.
 */
using System;
using Zaldalor.IO;
using System.IO.Ports;

namespace Zaldalor.PLC.Omron {
    [Serializable]
    public class OmConfig : PFConfig {
        public OmConfig() {
            Port = 9600;
            Id = "OMRON";
            //TCP/FINS
            SrcNodeNo = 10;
            DestNodeNo = 1;
            TcpMode = true;      ////TCP/FINS
            //COM/HOSTLINK
            SpDetail = new SpDetail() {
                DataBits = 7,
                Parity = Parity.Even,
                StopBits = StopBits.Two
            };
        }
        public int SrcNodeNo { get; set; }
        public int DestNodeNo { get; set; }
        public int UnitNo { get; set; }     /////HOSTLINK ONLY
        public bool TcpMode { get; set; }      ////TCP/FINS
        public SpDetail SpDetail { get; set; }      ////HOSTLINK ONLY
        public override string ToString() {
            //////HOSTLINK ONLY
            if (!TcpMode) return string.Format("[{0}] HOSTLINK COM{1} UNIT[{2}] {3}ms",
                Id, Port, UnitNo, MonitorInterval);
            //TCP/FINS
            return string.Format("{0} TCP(FINS) UNIT[{1}] NODE[{2}->{3}]",
                base.ToString(), UnitNo, SrcNodeNo, DestNodeNo);
        }
    }
}
