using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Zaldalor.Tests.Support
{
    /// <summary>
    /// A socat pty pair standing in for a serial cable: links A and B in a temp folder. The test
    /// process runs under stubs/serial/ptyshim.so (test.sh) so SerialPort can open them.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        public string A { get; private set; }
        public string B { get; private set; }

        public PtyPair()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            A = Path.Combine(dir, "A");
            B = Path.Combine(dir, "B");
            socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", A, B)) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            try { socat.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>A free TCP/UDP port on loopback.</summary>
    public static class FreePort
    {
        public static int Tcp()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
