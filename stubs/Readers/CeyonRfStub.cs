// Stand-in for the Ceyon RF-300 RF tag reader (a device), in its two modes: binary (CAP1.3S) and
// ASCII (CAP1.3, fields as two hex characters). Four antenna channels (0x80..0x83; writes name
// them 0x10 higher), each with a tag of TagSize bytes that reads back what was written.
// Frames, from the project's readers: ENQ RID CH ADDR SIZE [data] SUM, SUM the byte sum of the
// frame. The mode frame (CH 0x18) switches to the other mode. Errors answer NAK with a code:
// 0x01 not a frame, 0x09 bad channel, 0x0C checksum, 0x0D/0x0E write/read past the tag, 0x0F over 32 bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ReaderStubs
{
    public class CeyonRfStub : ReaderStub
    {
        const byte ENQ = 0x05, STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, MODE = 0x18;
        public const int TagSize = 128;

        readonly Dictionary<int, byte[]> tags = new Dictionary<int, byte[]>();

        /// <summary>ASCII mode (CAP1.3) when true, else binary (CAP1.3S).</summary>
        public bool Ascii { get; set; }

        /// <summary>
        /// The RS232 variant of the ASCII mode: writes come as STX frames whose size counts words
        /// and whose data is plain text, and a read answers its data as plain text.
        /// </summary>
        public bool Rs232 { get; set; }

        /// <summary>The tag memory on a channel (0x80..0x83).</summary>
        public byte[] Tag(int ch)
        {
            lock (tags)
            {
                if (!tags.TryGetValue(ch, out var tag)) tags[ch] = tag = new byte[TagSize];
                return tag;
            }
        }

        protected override void Serve(Stream s)
        {
            while (true)
            {
                byte start = Next(s);
                if (start == ENQ || (start == STX && Ascii && Rs232))
                    Send(s, Ascii ? AnswerAscii(s, start) : AnswerBinary(s));
            }
        }

        static bool IsWrite(int ch) { return (ch & 0xFC) == 0x90; }

        /// <summary>Runs a read (data null) or a write on the tag; the error code, 0 when done.</summary>
        int Run(int ch, int addr, int size, byte[] data, out byte[] read)
        {
            read = null;
            if ((ch & 0xEC) != 0x80) return 0x09;
            if (size > 32) return 0x0F;
            if (addr + size > TagSize) return data == null ? 0x0E : 0x0D;
            byte[] tag = Tag(ch & 0xEF);
            lock (tag)
            {
                if (data == null) read = tag.Skip(addr).Take(size).ToArray();
                else Array.Copy(data, 0, tag, addr, size);
            }
            return 0;
        }

        byte[] AnswerBinary(Stream s)
        {
            var f = new List<byte> { ENQ };
            f.AddRange(Next(s, 4));
            byte rid = f[1], ch = f[2], addr = f[3], size = f[4];
            if (ch == MODE)
            {
                f.Add(Next(s)); // the mode value, then the byte sum closes the mode frame
                if (Sum(f) != Next(s)) return new byte[] { NAK, rid, ch, 0x0C, ETX };
                Ascii = true;
                return new byte[] { ACK, rid, ch, ETX };
            }
            byte[] data = IsWrite(ch) ? Next(s, size) : null;
            if (data != null) f.AddRange(data);
            byte[] read = null;
            int err = Sum(f) != Next(s) ? 0x0C : Run(ch, addr, size, data, out read);
            if (err != 0) return new byte[] { NAK, rid, ch, (byte)err, ETX };
            if (data != null) return new byte[] { ACK, rid, ch, ETX };
            return new[] { STX, rid, ch }.Concat(read).Concat(new[] { ETX }).ToArray();
        }

        byte[] AnswerAscii(Stream s, byte start)
        {
            var f = new List<byte> { start };
            Func<int, byte[]> take = n => { var bs = Next(s, n); f.AddRange(bs); return bs; };
            Func<int> hex = () => Convert.ToByte(Encoding.ASCII.GetString(take(2)), 16);
            int rid = 0, ch = 0;
            try
            {
                rid = hex();
                ch = hex();
                if (ch == MODE)
                {
                    hex(); hex(); take(4); // LA, value, four fixed characters
                    Ascii = false;
                    return Frame(ACK, rid, ch, "");
                }
                int addr = hex(), size = hex();
                byte[] data = null;
                if (start == STX) { size *= 2; data = take(size); }
                else if (IsWrite(ch)) data = FromHex(Encoding.ASCII.GetString(take(size * 2)));
                int sum = Sum(f);
                byte[] read = null;
                int err = sum != Convert.ToByte(Encoding.ASCII.GetString(Next(s, 2)), 16) ? 0x0C : Run(ch, addr, size, data, out read);
                if (err != 0) return Frame(NAK, rid, ch, err.ToString("X2"));
                if (data != null) return Frame(ACK, rid, ch, "");
                return Frame(STX, rid, ch, Rs232 ? Encoding.ASCII.GetString(read) : ToHex(read));
            }
            catch (FormatException)
            {
                return Frame(NAK, rid, ch, "01");
            }
        }

        static byte[] Frame(byte status, int rid, int ch, string body)
        {
            return new[] { status }.Concat(Encoding.ASCII.GetBytes(rid.ToString("X2") + ch.ToString("X2") + body))
                .Concat(new[] { ETX }).ToArray();
        }

        internal static byte Sum(IEnumerable<byte> bs)
        {
            byte sum = 0;
            foreach (byte b in bs) sum += b;
            return sum;
        }

        internal static string ToHex(byte[] bs) { return BitConverter.ToString(bs).Replace("-", ""); }

        internal static byte[] FromHex(string s)
        {
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
