// Part of the stand-in devices of stubs/S7Modbus: a loopback TCP listener that serves each client
// on its own thread, until the client closes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    public abstract class TcpDevice : IDisposable
    {
        TcpListener listener;
        public int Port { get; private set; }

        /// <summary>Port 0 takes a free one; Port tells which.</summary>
        protected void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Answers one request read from s.</summary>
        protected abstract void Serve(Stream s);

        public virtual void Dispose()
        {
            if (listener != null) listener.Stop();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() =>
                {
                    using (c)
                    {
                        try { while (true) Serve(c.GetStream()); }
                        catch (IOException) { }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        protected static byte[] ReadN(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new IOException("closed");
                got += r;
            }
            return b;
        }
    }
}
