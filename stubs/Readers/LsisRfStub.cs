// Stand-in for the LSIS RF tag reader (a device). Its tag holds 256 words (Words). A request is
// ENQ, the hex text of the packet F0 00 09 03 03 23 ADDR COUNT SUM and CR LF, SUM the byte sum of
// the packet; it answers ACK, the hex text of F0 00 LEN 03 23, COUNT+1 words from ADDR as four hex
// characters each, the two-character byte sum of the answer packet, and CR LF. A bad packet gets
// no answer.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ReaderStubs
{
    public class LsisRfStub : ReaderStub
    {
        public ushort[] Words { get; } = new ushort[256];

        protected override void Serve(Stream s)
        {
            while (true)
            {
                if (Next(s) != 0x05) continue;
                var text = new StringBuilder();
                for (char c; (c = (char)Next(s)) != '\n';) if (c != '\r') text.Append(c);
                byte[] pkt;
                try { pkt = CeyonRfStub.FromHex(text.ToString()); }
                catch (System.FormatException) { continue; }
                if (pkt.Length != 9 || pkt[2] != 9 || pkt[0] != 0xF0 || pkt[5] != 0x23 || CeyonRfStub.Sum(pkt.Take(8)) != pkt[8])
                    continue;
                int addr = pkt[6], words = pkt[7] + 1;
                var rsp = new List<byte> { 0xF0, 0x00, (byte)(6 + words * 2), 0x03, 0x23 };
                lock (Words)
                    for (int i = 0; i < words; i++)
                    {
                        ushort w = Words[(addr + i) & 0xFF];
                        rsp.Add((byte)(w >> 8));
                        rsp.Add((byte)w);
                    }
                Send(s, new byte[] { 0x06 }.Concat(Encoding.ASCII.GetBytes(CeyonRfStub.ToHex(rsp.ToArray()) + CeyonRfStub.Sum(rsp).ToString("X2") + "\r\n")).ToArray());
            }
        }
    }
}
