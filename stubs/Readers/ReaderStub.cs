// Stand-in base for the reader devices (barcode readers, RF tag readers): a TCP server on
// 127.0.0.1 that hands each connection to the device's Serve. A serial reader is reached through
// socat, which links a pty (e.g. ./COM7) to that TCP port.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ReaderStubs
{
    public abstract class ReaderStub : IDisposable
    {
        TcpListener listener;
        Process socat;
        string link;

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1:port (0 = a free port) and serves each connection on its own thread.</summary>
        public ReaderStub Start(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => { using (client) Run(client.GetStream()); }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { } // listener stopped
            }) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>Makes the pty link (a path such as "COM7") whose bytes reach this device, through socat.</summary>
        public ReaderStub LinkPty(string path)
        {
            link = Path.GetFullPath(path);
            File.Delete(link);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} tcp:127.0.0.1:{Port}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
            if (!File.Exists(link)) throw new IOException("socat made no pty at " + link);
            return this;
        }

        void Run(Stream s)
        {
            try { Serve(s); }
            catch (Exception) { } // peer gone or stand-in stopped
        }

        /// <summary>Answers the frames read from s until the peer closes it.</summary>
        protected abstract void Serve(Stream s);

        protected static byte Next(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        protected static byte[] Next(Stream s, int n)
        {
            var bs = new byte[n];
            for (int i = 0; i < n; i++) bs[i] = Next(s);
            return bs;
        }

        protected static void Send(Stream s, byte[] bs)
        {
            s.Write(bs, 0, bs.Length);
            s.Flush();
        }

        public void Dispose()
        {
            if (socat != null)
            {
                try { socat.Kill(); socat.WaitForExit(2000); } catch (InvalidOperationException) { }
                File.Delete(link);
            }
            listener?.Stop();
        }

        /// <summary>
        /// ReaderStubs.exe keyence|toray|ceyon|lsis [tcpPort] [ptyLink] [barcode]: runs one device
        /// until Enter is pressed, e.g. "ceyon 1470" or "keyence 0 COM7 ABC123". A Ceyon reader with a
        /// pty link answers the RS232 variant of the ASCII mode.
        /// </summary>
        static void Main(string[] args)
        {
            ReaderStub dev;
            string code = args.Length > 3 ? args[3] : null;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "keyence": dev = new KeyenceStub { Code = code }; break;
                case "toray": dev = new TorayStub { Code = code }; break;
                case "ceyon": dev = new CeyonRfStub { Rs232 = args.Length > 2 }; break;
                case "lsis": dev = new LsisRfStub(); break;
                default: Console.Error.WriteLine("ReaderStubs.exe keyence|toray|ceyon|lsis [tcpPort] [ptyLink] [barcode]"); return;
            }
            using (dev.Start(args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                if (args.Length > 2) dev.LinkPty(args[2]);
                Console.WriteLine("{0} on 127.0.0.1:{1}{2}; Enter stops", args[0], dev.Port, args.Length > 2 ? " and " + args[2] : "");
                Console.ReadLine();
            }
        }
    }
}
