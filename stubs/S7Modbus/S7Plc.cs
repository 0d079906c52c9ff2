// Stand-in for a Siemens S7 PLC on ISO-on-TCP (not the real device): it answers the COTP
// connection request, setup communication, and read/write var of data-block bytes and bits, the
// requests that S7TcpNet sends, from data-block memory that reads back what was written.
using System;
using System.Collections.Generic;
using System.IO;

namespace StandIns
{
    public sealed class S7Plc : TcpDevice
    {
        readonly Dictionary<int, byte[]> dbs = new Dictionary<int, byte[]>();

        /// <summary>The largest PDU this PLC accepts; setup communication settles on the smaller of
        /// this and the client's.</summary>
        public int PduSize { get; set; }
        int pdu;

        public S7Plc(int port)
        {
            PduSize = pdu = 480;
            Listen(port);
        }

        /// <summary>Data block no, created zero-filled with size bytes when it doesn't exist.</summary>
        public byte[] Db(int no, int size)
        {
            lock (dbs)
            {
                if (!dbs.ContainsKey(no)) dbs[no] = new byte[size];
                return dbs[no];
            }
        }

        /// <summary>One TPKT frame in, its answer out.</summary>
        protected override void Serve(Stream s)
        {
            byte[] tpkt = ReadN(s, 4);
            byte[] body = ReadN(s, (tpkt[2] << 8 | tpkt[3]) - 4);
            byte[] reply = body[1] == 0xE0 ? Confirm(body) : Answer(body);
            var frame = new MemoryStream();
            frame.Write(new byte[] { 3, 0, (byte)((reply.Length + 4) >> 8), (byte)(reply.Length + 4) }, 0, 4);
            frame.Write(reply, 0, reply.Length);
            s.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        /// <summary>COTP connection confirm: the request's parameters, with the references swapped.</summary>
        static byte[] Confirm(byte[] cr)
        {
            byte[] cc = (byte[])cr.Clone();
            cc[1] = 0xD0;
            cc[2] = cr[4]; cc[3] = cr[5];
            cc[4] = 0; cc[5] = 1;
            return cc;
        }

        /// <summary>One S7 job after the 3 COTP data bytes: a 10-byte header, then the parameters
        /// and the data. The ack carries a 12-byte header (error class and code added).</summary>
        byte[] Answer(byte[] b)
        {
            const int H = 3;
            int parLen = Be(b, H + 6);
            int p = H + 10, d = p + parLen;
            var param = new List<byte>();
            var data = new List<byte>();
            int errClass = 0;
            switch (b[p])
            {
                case 0xF0: // setup communication
                    pdu = Math.Min(PduSize, Be(b, p + 6));
                    param.AddRange(new byte[] { 0xF0, 0, 0, 1, 0, 1, (byte)(pdu >> 8), (byte)pdu });
                    break;
                case 0x04: // read var, one item: 12 0A 10 ts count db area addr
                    {
                        int count = Be(b, p + 6), db = Be(b, p + 8), addr = Addr(b, p + 11) / 8;
                        if (12 + 2 + 4 + count > pdu) { errClass = 0x85; break; }
                        param.AddRange(new byte[] { 0x04, 1 });
                        byte code = Check(db, addr, count);
                        data.AddRange(new byte[] { code, (byte)(code == 0xFF ? 0x04 : 0), (byte)((code == 0xFF ? count * 8 : 0) >> 8), (byte)(code == 0xFF ? count * 8 : 0) });
                        if (code == 0xFF) lock (dbs) data.AddRange(new ArraySegment<byte>(dbs[db], addr, count));
                        break;
                    }
                case 0x05: // write var, one item; data: 00 ts len(bits or bytes) values
                    {
                        bool bit = b[p + 5] == 0x01;
                        int count = Be(b, p + 6), db = Be(b, p + 8), addr = Addr(b, p + 11);
                        byte code = Check(db, addr / 8, bit ? 1 : count);
                        if (code == 0xFF)
                        {
                            lock (dbs)
                            {
                                byte[] mem = dbs[db];
                                if (bit)
                                    mem[addr / 8] = (byte)(b[d + 4] != 0 ? mem[addr / 8] | 1 << (addr % 8) : mem[addr / 8] & ~(1 << (addr % 8)));
                                else
                                    Array.Copy(b, d + 4, mem, addr / 8, count);
                            }
                        }
                        param.AddRange(new byte[] { 0x05, 1 });
                        data.Add(code);
                        break;
                    }
                default:
                    errClass = 0x84;
                    break;
            }
            var r = new List<byte> { 0x02, 0xF0, 0x80, 0x32, 0x03, 0, 0, b[H + 4], b[H + 5],
                (byte)(param.Count >> 8), (byte)param.Count, (byte)(data.Count >> 8), (byte)data.Count, (byte)errClass, 0 };
            r.AddRange(param);
            r.AddRange(data);
            return r.ToArray();
        }

        /// <summary>0xFF when the bytes exist, 0x0A when the data block doesn't, 0x05 when the
        /// address runs past its end.</summary>
        byte Check(int db, int addr, int count)
        {
            lock (dbs)
            {
                if (!dbs.ContainsKey(db)) return 0x0A;
                return addr + count <= dbs[db].Length ? (byte)0xFF : (byte)0x05;
            }
        }

        static int Be(byte[] b, int i) { return b[i] << 8 | b[i + 1]; }
        static int Addr(byte[] b, int i) { return b[i] << 16 | b[i + 1] << 8 | b[i + 2]; }
    }
}
