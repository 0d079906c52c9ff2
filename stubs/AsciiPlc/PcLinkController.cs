// Stand-in: a controller answering PC-link over TCP (the frames of PcTcpNet): RSD reads and
// WSD writes D registers 0000..9999, which read back what was written. Frames are
// STX, unit, command, ",count,address"[",hhhh"...], a two-hex sum of the characters after STX,
// and CR LF; a reply carries "OK" or a two-digit error code.
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zaldalor.Stubs.AsciiPlc
{
    public class PcLinkController : AsciiPlc
    {
        private const char STX = '\x02';

        public PcLinkController(int port = 0) : base(port)
        {
            Station = 1;
        }

        /// <summary>This controller's unit number; frames for other units get no reply.</summary>
        public int Station { get; set; }

        protected override byte End { get { return 10; } }

        protected override int Size { get { return 10000; } }

        /// <summary>The low byte of the sum of the characters, as two hex digits.</summary>
        public static string Sum(string text)
        {
            return (text.Sum(c => (int)c) & 0xFF).ToString("X2");
        }

        protected override string Answer(string frame)
        {
            if (frame[0] != STX || frame.Length < 10) return null;
            string unit = frame.Substring(1, 2);
            if (unit != Station.ToString("d2")) return null;
            string cmd = frame.Substring(3, 3);
            if (!frame.EndsWith("\r\n")) return Reply(unit, cmd, "08");
            string body = frame.Substring(1, frame.Length - 5);
            if (Sum(body) != frame.Substring(frame.Length - 4, 2)) return Reply(unit, cmd, "11");
            string[] parts = body.Split(',');
            try
            {
                int count = int.Parse(parts[1], NumberStyles.None);
                int address = int.Parse(parts[2], NumberStyles.None);
                if (address + count > Size) return Reply(unit, cmd, "02");
                if (cmd == "RSD")
                {
                    return Reply(unit, cmd, "OK" + Locked(() => string.Concat(
                        Area('D').Skip(address).Take(count).Select(w => "," + w.ToString("X4")))));
                }
                if (cmd != "WSD") return Reply(unit, cmd, "01");
                if (parts.Length != 3 + count) return Reply(unit, cmd, "04");
                ushort[] words = parts.Skip(3).Select(p => ushort.Parse(p, NumberStyles.HexNumber)).ToArray();
                Locked(() => { words.CopyTo(Area('D'), address); return 0; });
                return Reply(unit, cmd, "OK");
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return Reply(unit, cmd, "08");
            }
        }

        private static string Reply(string unit, string cmd, string result)
        {
            string text = unit + cmd + "," + result;
            return STX + text + Sum(text) + "\r\n";
        }
    }
}
