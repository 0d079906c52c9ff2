// Stand-in: the base of the PLC stand-ins that speak a line-framed ASCII protocol over TCP
// (MewtocolPlc, PcLinkController). It listens on 127.0.0.1, serves each client on its own
// thread, hands every frame up to its end byte to Answer, and keeps the PLC's word memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zaldalor.Stubs.AsciiPlc
{
    public abstract class AsciiPlc : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<char, ushort[]> memory = new Dictionary<char, ushort[]>();
        private readonly byte end;

        /// <param name="port">0 takes a free port (see Port).</param>
        /// <param name="end">The byte that ends a request frame.</param>
        protected AsciiPlc(int port, byte end)
        {
            this.end = end;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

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

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream s = client.GetStream();
                    var frame = new StringBuilder();
                    for (int b = s.ReadByte(); b >= 0; b = s.ReadByte())
                    {
                        frame.Append((char)b);
                        if (b != end) continue;
                        string reply = Answer(frame.ToString());
                        frame.Clear();
                        if (reply == null) continue;
                        byte[] bs = Encoding.ASCII.GetBytes(reply);
                        s.Write(bs, 0, bs.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
