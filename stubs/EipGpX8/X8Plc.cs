// Stand-in for an X8 controller on TCP answering what XnetTcp sends: frames
// "Dst Src 00 n | payload(n) | CRC-16 (poly A001, init 0) LE" carrying typed reads (94) and
// masked writes (97) of data files, from word memory that reads back what was written. A reply
// is "Src Dst 00 n | CMD+40 STS TNS(2) | data | CRC"; after an error STS is followed by an EXT
// STS byte and no data: 10 for a bad CRC, 20 for an unknown command, 40 for an address outside
// the file.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zaldalor.Stubs.EipGpX8
{
    public sealed class X8Plc : TcpDevice
    {
        public WordFiles Files { get; private set; }

        /// <summary>Every request frame received, in order.</summary>
        public readonly List<byte[]> Frames = new List<byte[]>();

        public X8Plc(int port) : base(port)
        {
            Files = new WordFiles(1000);
        }

        public static ushort Crc16(IEnumerable<byte> bs)
        {
            int crc = 0;
            foreach (byte b in bs)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        /// <summary>Payload: 02 00 TNS(2) CMD size file type FF address(LE16) 00, and for a
        /// write a mask (LE16) and the words, each written under the mask.</summary>
        protected override byte[] Serve(Stream s)
        {
            var head = Read(s, 4);
            var p = Read(s, head[3]);
            var crc = Read(s, 2);
            var frame = head.Concat(p).ToArray();
            lock (Frames) Frames.Add(frame.Concat(crc).ToArray());
            int size = p[5], file = p[6], type = p[7], address = Le16(p, 9);
            var r = new List<byte> { (byte)(p[4] | 0x40), 0, p[2], p[3] };
            if (Crc16(frame) != Le16(crc, 0)) r[1] = 0x10;
            else if (!Files.Holds(address, size / 2)) r[1] = 0x40;
            else if (p[4] == 0x94) r.AddRange(Files.Read(file, type, address, size / 2));
            else if (p[4] == 0x97) Files.Write(file, type, address, p, 14, size / 2, Le16(p, 12));
            else r[1] = 0x20;
            if (r[1] != 0) r.Add(0);
            var reply = new List<byte> { head[1], head[0], 0, (byte)r.Count };
            reply.AddRange(r);
            PutLe16(reply, Crc16(reply));
            return reply.ToArray();
        }
    }
}
