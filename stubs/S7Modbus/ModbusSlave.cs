// Stand-in for a Modbus slave device (not a real one): coils, discrete inputs, holding and input
// registers, served over Modbus TCP and over RTU on a serial line, answering the requests that
// MbTcpNet and MbCommNet send (functions 1-6, 15, 16) from memory that reads back what was written,
// and exception replies where a real slave gives them.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace StandIns
{
    public sealed class ModbusSlave : TcpDevice
    {
        public const int Size = 4096;
        public readonly bool[] Coils = new bool[Size], Inputs = new bool[Size];
        public readonly ushort[] Holding = new ushort[Size], InputRegisters = new ushort[Size];
        /// <summary>On a serial line only frames for this unit are answered.</summary>
        public int Unit { get; set; }
        volatile bool stopped;

        public ModbusSlave()
        {
            Unit = 1;
        }

        public void ListenTcp(int port)
        {
            Listen(port);
        }

        /// <summary>RTU on the serial line at path (a pty under stubs/serial/ptyshim.so).</summary>
        public void ListenRtu(string path)
        {
            var sp = new SerialPort(path, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            sp.Open();
            new Thread(() => ServeRtu(sp)) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            stopped = true;
            base.Dispose();
        }

        /// <summary>MBAP header (transaction, protocol 0, length, unit), then the PDU; the reply
        /// keeps the transaction and unit.</summary>
        protected override void Serve(Stream s)
        {
            byte[] mbap = ReadN(s, 7);
            byte[] pdu = Pdu(ReadN(s, (mbap[4] << 8 | mbap[5]) - 1));
            byte[] frame = new byte[7 + pdu.Length];
            Array.Copy(mbap, frame, 7);
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            s.Write(frame, 0, frame.Length);
        }

        /// <summary>Unit, function, 4 bytes (plus a byte count and values for 15 and 16), CRC. A
        /// frame with a wrong CRC or for another unit gets no reply.</summary>
        void ServeRtu(SerialPort sp)
        {
            using (sp)
            {
                while (!stopped)
                {
                    try
                    {
                        var f = new MemoryStream();
                        Read(sp, f, 6);
                        byte[] head = f.ToArray();
                        if (head[1] == 15 || head[1] == 16) Read(sp, f, ReadOne(sp, f));
                        Read(sp, f, 2);
                        byte[] req = f.ToArray();
                        int n = req.Length - 2;
                        if (Crc(req, n) != (req[n] | req[n + 1] << 8) || req[0] != Unit) continue;
                        byte[] pdu = Pdu(new ArraySegment<byte>(req, 1, n - 1).ToArray());
                        byte[] frame = new byte[pdu.Length + 3];
                        frame[0] = req[0];
                        Array.Copy(pdu, 0, frame, 1, pdu.Length);
                        int crc = Crc(frame, pdu.Length + 1);
                        frame[pdu.Length + 1] = (byte)crc;
                        frame[pdu.Length + 2] = (byte)(crc >> 8);
                        sp.Write(frame, 0, frame.Length);
                    }
                    catch (TimeoutException) { }
                }
            }
        }

        static int ReadOne(SerialPort sp, MemoryStream f)
        {
            int b = sp.ReadByte();
            f.WriteByte((byte)b);
            return b;
        }

        static void Read(SerialPort sp, MemoryStream f, int n)
        {
            for (int i = 0; i < n; i++) ReadOne(sp, f);
        }

        /// <summary>CRC-16 of Modbus RTU: reflected polynomial A001 from FFFF.</summary>
        public static int Crc(byte[] b, int n)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < n; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        /// <summary>Answers one PDU (function code first). Exceptions: 01 for an unknown function,
        /// 03 for a count out of the protocol's range, 02 for addresses past the memory.</summary>
        byte[] Pdu(byte[] q)
        {
            int fc = q[0], addr = q[1] << 8 | q[2], count = q[3] << 8 | q[4];
            lock (this)
            {
                switch (fc)
                {
                    case 1:
                    case 2:
                        {
                            if (count < 1 || count > 2000) return Error(fc, 3);
                            if (addr + count > Size) return Error(fc, 2);
                            bool[] mem = fc == 1 ? Coils : Inputs;
                            byte[] r = new byte[2 + (count + 7) / 8];
                            r[0] = (byte)fc;
                            r[1] = (byte)(r.Length - 2);
                            for (int i = 0; i < count; i++) if (mem[addr + i]) r[2 + i / 8] |= (byte)(1 << i % 8);
                            return r;
                        }
                    case 3:
                    case 4:
                        {
                            if (count < 1 || count > 125) return Error(fc, 3);
                            if (addr + count > Size) return Error(fc, 2);
                            ushort[] mem = fc == 3 ? Holding : InputRegisters;
                            byte[] r = new byte[2 + count * 2];
                            r[0] = (byte)fc;
                            r[1] = (byte)(count * 2);
                            for (int i = 0; i < count; i++) { r[2 + i * 2] = (byte)(mem[addr + i] >> 8); r[3 + i * 2] = (byte)mem[addr + i]; }
                            return r;
                        }
                    case 5:
                        if (count != 0xFF00 && count != 0) return Error(fc, 3);
                        if (addr >= Size) return Error(fc, 2);
                        Coils[addr] = count == 0xFF00;
                        return new ArraySegment<byte>(q, 0, 5).ToArray();
                    case 6:
                        if (addr >= Size) return Error(fc, 2);
                        Holding[addr] = (ushort)count;
                        return new ArraySegment<byte>(q, 0, 5).ToArray();
                    case 15:
                    case 16:
                        {
                            int max = fc == 15 ? 1968 : 123;
                            if (count < 1 || count > max || q[5] != (fc == 15 ? (count + 7) / 8 : count * 2)) return Error(fc, 3);
                            if (addr + count > Size) return Error(fc, 2);
                            for (int i = 0; i < count; i++)
                            {
                                if (fc == 15) Coils[addr + i] = (q[6 + i / 8] >> i % 8 & 1) != 0;
                                else Holding[addr + i] = (ushort)(q[6 + i * 2] << 8 | q[7 + i * 2]);
                            }
                            return new ArraySegment<byte>(q, 0, 5).ToArray();
                        }
                    default:
                        return Error(fc, 1);
                }
            }
        }

        static byte[] Error(int fc, int code)
        {
            return new byte[] { (byte)(fc | 0x80), (byte)code };
        }
    }
}
