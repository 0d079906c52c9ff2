// Stand-in: a Panasonic FP PLC answering MEWTOCOL-COM over TCP (the frames of Fp2TcpNet and
// MewTcpNet): RD and RCC read words, WD writes words, WCS writes one contact. Word memory per
// device letter (D, R, L, X, Y, F), which reads back what was written.
using System;
using System.Globalization;
using System.Text;

namespace Zaldalor.Stubs.AsciiPlc
{
    public class MewtocolPlc : AsciiPlc
    {
        public MewtocolPlc(int port = 0) : base(port)
        {
            Station = 1;
        }

        /// <summary>This PLC's unit number; frames for other units get no reply.</summary>
        public int Station { get; set; }

        protected override byte End { get { return 13; } }

        protected override int Size { get { return 100000; } }

        /// <summary>XOR of the characters, as two hex digits.</summary>
        public static string Bcc(string text)
        {
            int x = 0;
            foreach (char c in text) x ^= c;
            return x.ToString("X2");
        }

        protected override string Answer(string frame)
        {
            string body = frame.Substring(0, frame.Length - 3);
            string bcc = frame.Substring(frame.Length - 3, 2);
            string unit = body.Substring(1, 2);
            if (unit != Station.ToString("d2") && unit != "EE") return null;
            string head = body[0] + Station.ToString("d2");
            if (bcc != "**" && bcc != Bcc(body)) return Reply(head + "!40");
            if (body[3] != '#') return Reply(head + "!41");
            try
            {
                return Reply(head + "$" + Run(body.Substring(4)));
            }
            catch (ArgumentOutOfRangeException)
            {
                return Reply(head + "!60");
            }
            catch (FormatException)
            {
                return Reply(head + "!41");
            }
            catch (NotSupportedException)
            {
                return Reply(head + "!42");
            }
        }

        private static string Reply(string text)
        {
            return text + Bcc(text) + "\r";
        }

        /// <summary>Runs one command ("RDD0010000101", ...) and gives the reply after '$'.</summary>
        private string Run(string cmd)
        {
            if (cmd.StartsWith("RD")) return "RD" + Read(cmd[2], Num(cmd, 3, 5), Num(cmd, 8, 5));
            if (cmd.StartsWith("RCC")) return "RC" + Read(cmd[3], Num(cmd, 4, 4), Num(cmd, 8, 4));
            if (cmd.StartsWith("WD"))
            {
                int from = Num(cmd, 3, 5), to = Num(cmd, 8, 5);
                Range(from, to);
                Locked(() =>
                {
                    for (int a = from; a <= to; a++)
                    {
                        string hex = cmd.Substring(13 + (a - from) * 4, 4);
                        Area(cmd[2])[a] = ushort.Parse(hex.Substring(2) + hex.Substring(0, 2), NumberStyles.HexNumber);
                    }
                    return 0;
                });
                return "WD";
            }
            if (cmd.StartsWith("WCS"))
            {
                int word = Num(cmd, 4, 3);
                int bit = int.Parse(cmd.Substring(7, 1), NumberStyles.HexNumber);
                Range(word, word);
                Locked(() =>
                {
                    ushort[] area = Area(cmd[3]);
                    area[word] = (ushort)(cmd[8] == '1' ? area[word] | 1 << bit : area[word] & ~(1 << bit));
                    return 0;
                });
                return "WC";
            }
            throw new NotSupportedException(cmd);
        }

        /// <summary>Words from..to, each as four hex digits, low byte first.</summary>
        private string Read(char device, int from, int to)
        {
            Range(from, to);
            return Locked(() =>
            {
                var sb = new StringBuilder();
                for (int a = from; a <= to; a++)
                {
                    ushort w = Area(device)[a];
                    sb.Append((w & 0xFF).ToString("X2")).Append((w >> 8).ToString("X2"));
                }
                return sb.ToString();
            });
        }

        private void Range(int from, int to)
        {
            if (from > to || to >= Size) throw new ArgumentOutOfRangeException("address");
        }

        private static int Num(string cmd, int start, int digits)
        {
            return int.Parse(cmd.Substring(start, digits), NumberStyles.None);
        }
    }
}
