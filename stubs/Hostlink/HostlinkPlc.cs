// Stand-in for an Omron PLC on a Hostlink (C-mode) serial line, used by the tests on a socat pty
// pair. It answers what CxCommNet sends: RR/RH/RD/RJ/RE word reads, WR/WH/WD/WJ/WE word writes,
// KS/KR bit set/reset in "CIO " or "HR  ", and SC (operating mode), from word memory that reads
// back what was written. Frames: "@", unit (2 digits), header code, text, FCS, "*", CR.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using Zaldalor.IO;
using Zaldalor.Utils;

namespace Zaldalor.Stubs.Hostlink
{
    /// <summary>
    /// Answers Hostlink frames on a background thread: Run reads each frame up to CR and writes
    /// Answer's reply, and Answer and the indexer share the word areas under one lock.
    /// </summary>
    public sealed class HostlinkPlc : IDisposable
    {
        private readonly SerialComm port = new SerialComm();
        private readonly Dictionary<string, ushort[]> areas = new Dictionary<string, ushort[]>();
        private volatile bool alive = true;

        /// <summary>The last operating mode set by SC.</summary>
        public int Mode { get; private set; }

        /// <summary>Opens portName at 9600 7E2, as OmConfig's SpDetail, and starts answering.</summary>
        public HostlinkPlc(string portName)
        {
            port.PortName = portName;
            port.DataBits = 7;
            port.Parity = Parity.Even;
            port.StopBits = StopBits.Two;
            port.Open();
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>A word: area "R" (CIO), "H", "D", "J" (AR) or "E00".."E0A".</summary>
        public ushort this[string area, int address]
        {
            get { lock (areas) return Area(area)[address]; }
            set { lock (areas) Area(area)[address] = value; }
        }

        private ushort[] Area(string name)
        {
            ushort[] a;
            if (!areas.TryGetValue(name, out a)) areas[name] = a = new ushort[10000];
            return a;
        }

        private void Run()
        {
            while (alive)
            {
                try
                {
                    string frame = CharsetUtils.Change(port.ReadUntil((byte)'\r'));
                    port.Write(Answer(frame));
                }
                catch (TimeoutException) { }
                catch (Exception) { if (!port.IsOpen) return; }
            }
        }

        private string Answer(string frame)
        {
            string body = frame.Substring(0, frame.Length - 3);
            // The unit number is echoed but never checked, so this stub answers every unit, unlike
            // a real PLC, which answers only its own.
            string head = body.Substring(0, 5), hc = body.Substring(3, 2), text = body.Substring(5);
            string end = "00", data = string.Empty;
            if (Fcs(body) != frame.Substring(frame.Length - 3, 2)) end = "13";
            else lock (areas)
            {
                switch (hc)
                {
                    case "RR": case "RH": case "RD": case "RJ": case "RE":
                        {
                            string area = hc == "RE" ? "E" + text.Substring(0, 2) : Name(hc);
                            if (hc == "RE") text = text.Substring(2);
                            int addr = int.Parse(text.Substring(0, 4)), n = int.Parse(text.Substring(4, 4));
                            // An address past the 10000 words throws. Run swallows it and sends
                            // nothing, unlike a PLC, which replies with an end code.
                            for (int i = 0; i < n; i++) data += Area(area)[addr + i].ToString("X4");
                            break;
                        }
                    case "WR": case "WH": case "WD": case "WJ": case "WE":
                        {
                            string area = hc == "WE" ? "E" + text.Substring(0, 2) : Name(hc);
                            if (hc == "WE") text = text.Substring(2);
                            int addr = int.Parse(text.Substring(0, 4));
                            for (int i = 4; i + 4 <= text.Length; i += 4)
                                Area(area)[addr + (i - 4) / 4] = ushort.Parse(text.Substring(i, 4), NumberStyles.HexNumber);
                            break;
                        }
                    case "KS": case "KR":
                        {
                            string area = text.Substring(0, 4) == "HR  " ? "H" : "R";
                            int addr = int.Parse(text.Substring(4, 4)), bit = int.Parse(text.Substring(8, 2));
                            var a = Area(area);
                            a[addr] = (ushort)(hc == "KS" ? a[addr] | 1 << bit : a[addr] & ~(1 << bit));
                            break;
                        }
                    case "SC":
                        Mode = int.Parse(text.Substring(0, 2), NumberStyles.HexNumber);
                        break;
                    default:
                        end = "16";
                        break;
                }
            }
            string reply = head + end + data;
            return reply + Fcs(reply) + "*\r";
        }

        private static string Name(string hc)
        {
            return hc.Substring(1);
        }

        private static string Fcs(string s)
        {
            int x = 0;
            foreach (char ch in s) x ^= ch;
            return x.ToString("X2");
        }

        public void Dispose()
        {
            alive = false;
            port.QuietClose();
        }
    }
}
