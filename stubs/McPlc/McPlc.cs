// Stand-in for a Mitsubishi MELSEC PLC (the device itself is not here). It answers MC protocol 3E
// frames as the drivers in 002_Zaldalor/src/PLC/Mitsubishi and SLMP send them: binary or ASCII
// framing over TCP (told apart by the first byte of each frame), binary framing over a serial line.
// Memory per device code reads back what was written. Commands: batch read/write in words or bits,
// CPU model name, loopback, remote RUN/STOP/RESET and LED clear; anything else, a batch of zero
// points, or an address past the memory, gets an error end code with the error information a PLC
// sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zaldalor.Stubs
{
    public class McPlc : IDisposable
    {
        public const int Size = 0x10000;           // points (bit devices) or words (word devices)

        class Dev
        {
            public string Name; public byte Code; public bool IsBit; public bool IsHex;
            public bool[] Bits; public ushort[] Words;
        }

        readonly List<Dev> devs = new List<Dev>();
        readonly object memLock = new object();
        readonly List<IDisposable> open = new List<IDisposable>();
        TcpListener listener;

        public string ModelName { get; set; }
        public bool Running { get; private set; }
        public int Loopbacks { get; private set; }

        public McPlc()
        {
            ModelName = "TESTCPU";
            Running = true;
            foreach (string d in new[] { "X 9C b h", "Y 9D b h", "M 90 b d", "L 92 b d", "B A0 b h", "SB A1 b h",
                "TS C1 b d", "CS C4 b d", "D A8 w d", "W B4 w h", "SW B5 w h", "R AF w d", "ZR B0 w d" })
            {
                string[] f = d.Split(' ');
                devs.Add(new Dev
                {
                    Name = f[0], Code = Convert.ToByte(f[1], 16), IsBit = f[2] == "b", IsHex = f[3] == "h",
                    Bits = f[2] == "b" ? new bool[Size] : null, Words = f[2] == "w" ? new ushort[Size] : null
                });
            }
        }

        #region memory
        Dev ByName(string name) { return devs.Find(d => d.Name == name); }
        Dev ByCode(byte code) { return devs.Find(d => d.Code == code); }

        /// <summary>A word of a word device, or 16 points from addr of a bit device (first point = bit 0).</summary>
        public int GetWord(string dev, int addr) { lock (memLock) return GetWord(ByName(dev), addr); }
        public void SetWord(string dev, int addr, int v) { lock (memLock) SetWord(ByName(dev), addr, v); }
        public bool GetBit(string dev, int addr) { lock (memLock) return ByName(dev).Bits[addr]; }
        public void SetBit(string dev, int addr, bool v) { lock (memLock) ByName(dev).Bits[addr] = v; }

        static int GetWord(Dev d, int addr)
        {
            if (!d.IsBit) return d.Words[addr];
            int v = 0;
            for (int i = 0; i < 16; i++) if (d.Bits[addr + i]) v |= 1 << i;
            return v;
        }

        static void SetWord(Dev d, int addr, int v)
        {
            if (!d.IsBit) { d.Words[addr] = (ushort)v; return; }
            for (int i = 0; i < 16; i++) d.Bits[addr + i] = (v >> i & 1) == 1;
        }
        #endregion

        #region requests
        /// <summary>One request, as decoded from either framing. Data is binary: LE words, or one byte (0/1) per point.</summary>
        class Req
        {
            public int Cmd, Sub, Addr, Points; public Dev Dev; public byte[] Data = new byte[0];
        }

        /// <summary>Runs a request; returns the end code, with the reply data (same form as Req.Data) in data.</summary>
        int Execute(Req q, out byte[] data)
        {
            data = new byte[0];
            switch (q.Cmd)
            {
                case 0x0401:
                case 0x1401:
                    if (q.Dev == null) return 0xC05B;
                    if (q.Points < 1) return 0xC051;
                    bool bits = q.Sub == 1;
                    if (q.Sub > 1) return 0xC059;
                    if (bits && !q.Dev.IsBit) return 0xC05C;
                    int span = bits ? q.Points : q.Points * (q.Dev.IsBit ? 16 : 1);
                    if (q.Addr + span > Size) return 0xC056;
                    lock (memLock)
                    {
                        if (q.Cmd == 0x0401)
                        {
                            data = new byte[bits ? q.Points : q.Points * 2];
                            for (int i = 0; i < q.Points; i++)
                            {
                                if (bits) data[i] = (byte)(q.Dev.Bits[q.Addr + i] ? 1 : 0);
                                else BitConverter.GetBytes((ushort)GetWord(q.Dev, q.Addr + i * (q.Dev.IsBit ? 16 : 1))).CopyTo(data, i * 2);
                            }
                        }
                        else
                        {
                            if (q.Data.Length < (bits ? q.Points : q.Points * 2)) return 0xC061;
                            for (int i = 0; i < q.Points; i++)
                            {
                                if (bits) q.Dev.Bits[q.Addr + i] = q.Data[i] != 0;
                                else SetWord(q.Dev, q.Addr + i * (q.Dev.IsBit ? 16 : 1), BitConverter.ToUInt16(q.Data, i * 2));
                            }
                        }
                    }
                    return 0;
                case 0x0101:
                    data = new byte[18];
                    Encoding.ASCII.GetBytes(ModelName.PadRight(16).Substring(0, 16)).CopyTo(data, 0);
                    data[16] = 0x68; data[17] = 0x02;   // model code
                    return 0;
                case 0x0619:
                    Loopbacks++;
                    data = q.Data;
                    return 0;
                case 0x1001: Running = true; return 0;
                case 0x1002: Running = false; return 0;
                case 0x1006:
                    lock (memLock) foreach (Dev d in devs) { if (d.IsBit) Array.Clear(d.Bits, 0, Size); else Array.Clear(d.Words, 0, Size); }
                    Running = true;
                    return 0;
                case 0x1617: return 0;
            }
            return 0xC059;
        }
        #endregion

        #region binary framing
        /// <summary>Reads one binary request (after its first byte) and writes the reply.</summary>
        void ServeBinary(Stream s, byte first)
        {
            byte[] head = new byte[9];
            head[0] = first;
            ReadFully(s, head, 1, 8);
            byte[] body = new byte[BitConverter.ToUInt16(head, 7)];
            ReadFully(s, body, 0, body.Length);
            var q = new Req { Cmd = BitConverter.ToUInt16(body, 2), Sub = BitConverter.ToUInt16(body, 4) };
            if ((q.Cmd == 0x0401 || q.Cmd == 0x1401) && body.Length >= 12)
            {
                q.Addr = body[6] | body[7] << 8 | body[8] << 16;
                q.Dev = ByCode(body[9]);
                q.Points = BitConverter.ToUInt16(body, 10);
                q.Data = Unpack(body, 12, q.Sub == 1 ? q.Points : -1);
            }
            else if (q.Cmd == 0x0619 && body.Length >= 8)
            {
                q.Data = new byte[BitConverter.ToUInt16(body, 6)];
                Array.Copy(body, 8, q.Data, 0, Math.Min(q.Data.Length, body.Length - 8));
            }
            byte[] data;
            int end = Execute(q, out data);
            if (q.Cmd == 0x0401 && q.Sub == 1) data = Pack(data);
            if (q.Cmd == 0x0619) data = Concat(BitConverter.GetBytes((ushort)data.Length), data);
            if (end != 0) data = Concat(head, 2, 5, body, 2, 4);          // error information
            var r = new MemoryStream();
            r.Write(new byte[] { 0xD0, 0x00 }, 0, 2);
            r.Write(head, 2, 5);
            r.Write(BitConverter.GetBytes((ushort)(2 + data.Length)), 0, 2);
            r.Write(BitConverter.GetBytes((ushort)end), 0, 2);
            r.Write(data, 0, data.Length);
            s.Write(r.ToArray(), 0, (int)r.Length);
            s.Flush();
        }

        /// <summary>Bits, two points a byte, high nibble first; points &lt; 0 copies the bytes as they are.</summary>
        static byte[] Unpack(byte[] b, int off, int points)
        {
            int n = Math.Max(0, b.Length - off);
            if (points < 0) { var w = new byte[n]; Array.Copy(b, off, w, 0, n); return w; }
            var r = new byte[Math.Min(points, n * 2)];
            for (int i = 0; i < r.Length; i++) r[i] = (byte)((i % 2 == 0 ? b[off + i / 2] >> 4 : b[off + i / 2]) & 0x0F);
            return r;
        }

        static byte[] Pack(byte[] points)
        {
            var r = new byte[(points.Length + 1) / 2];
            for (int i = 0; i < points.Length; i++) r[i / 2] |= (byte)(points[i] << (i % 2 == 0 ? 4 : 0));
            return r;
        }

        static byte[] Concat(byte[] a, byte[] b) { return Concat(a, 0, a.Length, b, 0, b.Length); }

        static byte[] Concat(byte[] a, int ao, int an, byte[] b, int bo, int bn)
        {
            var r = new byte[an + bn];
            Array.Copy(a, ao, r, 0, an);
            Array.Copy(b, bo, r, an, bn);
            return r;
        }
        #endregion

        #region ASCII framing
        /// <summary>
        /// Reads one ASCII request (after its first character) and writes the reply: batch read and
        /// write only. Addresses are hex for X, Y, B, W, SB, SW and decimal for the rest; bit data
        /// is one '0'/'1' a point, word data 4 hex digits a word, high digit first.
        /// </summary>
        void ServeAscii(Stream s, byte first)
        {
            byte[] head = new byte[18];
            head[0] = first;
            ReadFully(s, head, 1, 17);
            string h = Encoding.ASCII.GetString(head);
            byte[] raw = new byte[Convert.ToInt32(h.Substring(14, 4), 16)];
            ReadFully(s, raw, 0, raw.Length);
            string b = Encoding.ASCII.GetString(raw);
            var q = new Req { Cmd = Convert.ToInt32(b.Substring(4, 4), 16), Sub = Convert.ToInt32(b.Substring(8, 4), 16) };
            int end;
            string data = string.Empty;
            if (q.Cmd != 0x0401 && q.Cmd != 0x1401) end = 0xC059;
            else
            {
                q.Dev = ByName(b.Substring(12, 2).TrimEnd('*'));
                q.Addr = q.Dev != null && q.Dev.IsHex ? Convert.ToInt32(b.Substring(14, 6), 16) : int.Parse(b.Substring(14, 6));
                q.Points = Convert.ToInt32(b.Substring(20, 4), 16);
                string d = b.Substring(24);
                q.Data = new byte[q.Sub == 1 ? d.Length : d.Length / 4 * 2];
                for (int i = 0; i < q.Data.Length; i++)
                {
                    if (q.Sub == 1) q.Data[i] = (byte)(d[i] - '0');
                    else q.Data[i] = Convert.ToByte(d.Substring(i / 2 * 4 + (i % 2 == 0 ? 2 : 0), 2), 16);
                }
                byte[] bin;
                end = Execute(q, out bin);
                var sb = new StringBuilder();
                for (int i = 0; i < bin.Length; i += q.Sub == 1 ? 1 : 2)
                    sb.Append(q.Sub == 1 ? bin[i].ToString() : BitConverter.ToUInt16(bin, i).ToString("X4"));
                data = sb.ToString();
            }
            if (end != 0) data = h.Substring(4, 10) + b.Substring(4, 8);         // error information
            string reply = "D000" + h.Substring(4, 10) + (4 + data.Length).ToString("X4") + end.ToString("X4") + data;
            byte[] bs = Encoding.ASCII.GetBytes(reply);
            s.Write(bs, 0, bs.Length);
            s.Flush();
        }
        #endregion

        #region transports
        /// <summary>Listens on 127.0.0.1:port (0 picks a free one, see Port); each client in its own thread.</summary>
        public void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        lock (open) open.Add(c);
                        new Thread(() => Serve(c.GetStream(), true)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }          // listener stopped
            }) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Answers binary frames on a serial port (a device path such as a pty works too).</summary>
        public void OpenSerial(string portName)
        {
            var sp = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
            sp.Open();
            lock (open) open.Add(sp);
            new Thread(() => Serve(sp.BaseStream, false)) { IsBackground = true }.Start();
        }

        void Serve(Stream s, bool asciiAllowed)
        {
            try
            {
                var one = new byte[1];
                while (true)
                {
                    ReadFully(s, one, 0, 1);
                    if (asciiAllowed && one[0] == '5') ServeAscii(s, one[0]);
                    else if (one[0] == 0x50) ServeBinary(s, one[0]);
                }
            }
            catch (Exception) { }              // peer gone or stand-in disposed
        }

        static void ReadFully(Stream s, byte[] b, int off, int n)
        {
            while (n > 0)
            {
                int r = s.Read(b, off, n);
                if (r <= 0) throw new EndOfStreamException();
                off += r; n -= r;
            }
        }

        public void Dispose()
        {
            if (listener != null) listener.Stop();
            lock (open) foreach (IDisposable d in open) d.Dispose();
        }
        #endregion
    }
}
