// Stand-in for a GP operator panel answering GpUdpNet's memory-link datagrams on UDP, from word
// memory that reads back what was written. A request is "42 00 00 00 00 00 | length (BE16) |
// PLC IO (26 bytes) | proper part": reads (IO byte 4 = 05) and word or bit writes (06, IO byte
// 12 = 82 or 2E). The reply repeats the first 48 bytes of the request, then for a read the
// words asked for (LE). Two-word values sit high word first, as the panel keeps them. A request
// naming a memory other than the bit memory (bits) or the word memory (words) gets no answer.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Zaldalor.Stubs.EipGpX8
{
    public sealed class GpPanel
    {
        private readonly UdpClient udp;

        public WordFiles Memory { get; private set; }

        public int Port { get; private set; }

        /// <summary>Datagrams received so far.</summary>
        public int Requests;

        private static readonly byte[] BitMemory = { 0x6F, 0x0A, 0xA8, 0xC0 }, WordMemory = { 0x17, 0x8B, 0x07, 0x0A };

        public GpPanel(int port)
        {
            Memory = new WordFiles(65536);
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            new Thread(Run) { IsBackground = true }.Start();
        }

        public ushort this[int address]
        {
            get { return Memory[0, 0, address]; }
            set { Memory[0, 0, address] = value; }
        }

        public void Stop()
        {
            udp.Close();
        }

        private void Run()
        {
            try
            {
                for (;;)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var d = udp.Receive(ref from);
                    Interlocked.Increment(ref Requests);
                    if (d.Length < 48 || d[0] != 0x42) continue;
                    var reply = Answer(d);
                    if (reply != null) udp.Send(reply, reply.Length, from);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Proper part at 34: 4 bytes, area (00 00 40 40; for a bit write 00 00, 40 + bit,
        /// 40), address (LE16), type (2 bytes), points (LE16), data (from 48). The memory ID is IO byte 8
        /// (at 16); IO byte 12 is 2C or 2E for bits.</summary>
        private byte[] Answer(byte[] d)
        {
            var memory = d[20] == 0x2C || d[20] == 0x2E ? BitMemory : WordMemory;
            if (!d.Skip(16).Take(4).SequenceEqual(memory)) return null;
            int address = d[42] | d[43] << 8, points = d[46] | d[47] << 8;
            byte[] data = new byte[0];
            if (d[12] == 0x05) data = Memory.Read(0, 0, address, points);
            else if (d[20] == 0x82) Memory.Write(0, 0, address, d, 48, points, 0xFFFF);
            else if (d[20] == 0x2E) Memory.Write(0, 0, address, d[48] != 0 ? new byte[] { 0xFF, 0xFF } : new byte[2], 0, 1, 1 << (d[40] - 0x40));
            var reply = d.Take(48).Concat(data).ToArray();
            reply[6] = (byte)((reply.Length - 8) >> 8);
            reply[7] = (byte)(reply.Length - 8);
            return reply;
        }
    }
}
