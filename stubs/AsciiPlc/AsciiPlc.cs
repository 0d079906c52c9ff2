// Stand-in: the base of the PLC stand-ins that speak a line-framed ASCII protocol over TCP
// (MewtocolPlc, PcLinkController). On the TCP server of stubs/EipGpX8 (127.0.0.1, one thread a
// client), it hands every frame up to its end byte to Answer and keeps the PLC's word memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zaldalor.Stubs.EipGpX8;

namespace Zaldalor.Stubs.AsciiPlc
{
    public abstract class AsciiPlc : TcpDevice, IDisposable
    {
        private readonly Dictionary<char, ushort[]> memory = new Dictionary<char, ushort[]>();

        /// <param name="port">0 takes a free port (see Port).</param>
        protected AsciiPlc(int port) : base(port)
        {
        }

        /// <summary>The byte that ends a request frame.</summary>
        protected abstract byte End { get; }

        /// <summary>Words per device.</summary>
        protected abstract int Size { get; }

        /// <summary>The reply to one frame (end byte included), or null for none.</summary>
        protected abstract string Answer(string frame);

        /// <summary>A word of a device's memory, by the device's letter.</summary>
        public int this[string device, int address]
        {
            get { lock (memory) return Area(device[0])[address]; }
            set { lock (memory) Area(device[0])[address] = (ushort)value; }
        }

        protected ushort[] Area(char device)
        {
            ushort[] words;
            if (!memory.TryGetValue(device, out words)) memory[device] = words = new ushort[Size];
            return words;
        }

        /// <summary>Runs a read or write of the memory under its lock.</summary>
        protected T Locked<T>(Func<T> job)
        {
            lock (memory) return job();
        }

        /// <summary>Reads frames until one gets a reply; null (the client left) drops it.</summary>
        protected override byte[] Serve(Stream s)
        {
            var frame = new StringBuilder();
            for (int b = s.ReadByte(); b >= 0; b = s.ReadByte())
            {
                frame.Append((char)b);
                if (b != End) continue;
                string reply = Answer(frame.ToString());
                if (reply != null) return Encoding.ASCII.GetBytes(reply);
                frame.Clear();
            }
            return null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
