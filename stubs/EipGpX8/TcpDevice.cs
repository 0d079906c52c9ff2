// Base of the TCP stand-in devices in stubs/EipGpX8: listens on 127.0.0.1 (port 0 takes a free
// one) and serves each client on its own thread until it hangs up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Zaldalor.Stubs.EipGpX8
{
    public abstract class TcpDevice
    {
        private readonly TcpListener listener;
        private readonly List<Socket> clients = new List<Socket>();
        private readonly List<Socket> hung = new List<Socket>();

        public int Port { get; private set; }

        protected TcpDevice(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Reads one request from s and returns the reply; null drops the client.</summary>
        protected abstract byte[] Serve(Stream s);

        private void Accept()
        {
            try
            {
                for (;;)
                {
                    var c = listener.AcceptTcpClient();
                    lock (clients) clients.Add(c.Client);
                    new Thread(() => Run(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void Run(TcpClient c)
        {
            try
            {
                var s = c.GetStream();
                for (byte[] reply; (reply = Serve(s)) != null;)
                {
                    lock (clients) if (hung.Contains(c.Client)) continue;
                    s.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception) { }
            lock (clients) { clients.Remove(c.Client); hung.Remove(c.Client); }
            c.Close();
        }

        /// <summary>Ends the device's side of every open connection: it sends nothing more
        /// there and drops what comes in, leaving the clients to close theirs.</summary>
        public void Hangup()
        {
            lock (clients)
                foreach (var c in clients)
                {
                    c.Shutdown(SocketShutdown.Send);
                    hung.Add(c);
                }
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) foreach (var c in clients) c.Close();
        }

        protected static byte[] Read(Stream s, int n)
        {
            var bs = new byte[n];
            for (int got = 0; got < n;)
            {
                int k = s.Read(bs, got, n - got);
                if (k <= 0) throw new EndOfStreamException();
                got += k;
            }
            return bs;
        }

        protected static int Le16(byte[] bs, int at)
        {
            return bs[at] | bs[at + 1] << 8;
        }

        protected static void PutLe16(List<byte> to, int v)
        {
            to.Add((byte)v);
            to.Add((byte)(v >> 8));
        }

        protected static void PutLe32(List<byte> to, int v)
        {
            PutLe16(to, v);
            PutLe16(to, v >> 16);
        }
    }
}
