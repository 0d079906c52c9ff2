/*
 * Checks a FileServer and FileClient over loopback against a temporary folder. A random
 * 300000-byte file is uploaded, then downloaded back, and both copies are compared byte for byte
 * along with the progress events. Paths the server refuses, whether missing or outside its folder,
 * must leave the async calls with no completion and no file, and the Sync calls must throw. A
 * hand-built request with a zero-length chunk must make the server close the connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;
using Zaldalor.FFTP;
using Zaldalor.Tests.Support;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class FftpTests
    {
        /// <summary>
        /// Probes with a one-off TCP connect to the loopback port. The connection is closed at once
        /// by the using, and a SocketException counts as not listening.
        /// </summary>
        private static bool Accepts(int port)
        {
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        [Fact]
        public void UploadThenDownload_BytesEqualWithProgress_MissingPathFails()
        {
            // The GUID in "N" format makes a fresh folder name for each run.
            string dir = Path.Combine(Path.GetTempPath(), "fftp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Seed 7 makes the data repeatable. 300000 bytes is four full 65536-byte buffers
            // (262144) plus 37856, which is five pieces and matches the five progress events
            // asserted below.
            var data = new byte[300000];
            new Random(7).NextBytes(data);
            string local = Path.Combine(dir, "local.bin");
            File.WriteAllBytes(local, data);

            var server = new FileServer { Port = FreePort.Tcp(), BufferSize = 64 * 1024, Folder = dir };
            server.Open();
            // The server listens on its own thread: wait until it accepts.
            for (int i = 0; i < 50 && !Accepts(server.Port); i++) Thread.Sleep(100);
            var client = new FileClient { Port = server.Port, BufferSize = 64 * 1024 };
            // Progress is collected across every transfer made by this client, so the counts below
            // are cumulative.
            var progress = new ConcurrentQueue<ProgressInfo>();
            // Set only by OnCompleted, and reset before a transfer so each Wait sees that transfer
            // alone.
            var done = new ManualResetEventSlim();
            client.OnProgressChanged += p => progress.Enqueue(p);
            client.OnCompleted += (r, l) => done.Set();

            // The "server" subfolder is never created here, so the read-back below only succeeds
            // if the upload creates it.
            string remote = Path.Combine(dir, "server", "up.bin");
            client.Upload(remote, local);
            Assert.True(done.Wait(10000));
            Assert.Equal(data, File.ReadAllBytes(remote));
            Assert.Equal(5, progress.Count);
            Assert.Equal(100, progress.ToArray()[4].ProgressPercentage);

            done.Reset();
            string back = Path.Combine(dir, "back", "down.bin");
            client.Download(remote, back);
            Assert.True(done.Wait(10000));
            Assert.Equal(data, File.ReadAllBytes(back));
            // Five events from the upload plus five from the download.
            Assert.Equal(10, progress.Count);

            // The server drops the connection on a path it cannot open: the client gets no file.
            done.Reset();
            string none = Path.Combine(dir, "none.bin");
            client.Download(Path.Combine(dir, "missing.bin"), none);
            // OnCompleted never fires within 1500 ms.
            Assert.False(done.Wait(1500));
            Assert.False(File.Exists(none));
            // Nor on a path that leads out of its folder.
            File.WriteAllBytes(dir + "x.bin", data);
            // Relative to the server folder this names dir + "x.bin", a sibling of the folder
            // rather than a file inside it.
            client.Download(Path.Combine("..", Path.GetFileName(dir) + "x.bin"), none);
            Assert.False(done.Wait(1500));
            Assert.False(File.Exists(none));
            File.Delete(dir + "x.bin");
            // The transfer after a failed one runs on a new connection.
            client.Download(remote, back);
            // done was not reset, because neither failed Wait set it.
            Assert.True(done.Wait(10000));
            client.Close();

            // The Sync variants throw a failed transfer to the caller.
            var sync = new FileClient { Port = server.Port, BufferSize = 64 * 1024 };
            // ThrowsAny also accepts subclasses of IOException.
            Assert.ThrowsAny<IOException>(() => sync.DownloadSync(Path.Combine(dir, "missing.bin"), none));
            Assert.ThrowsAny<IOException>(() => sync.UploadSync(Path.Combine("..", "up.bin"), local));
            sync.Close();

            // An empty upload chunk ends the request instead of spinning.
            var raw = new Zaldalor.TCP.TcpConnector { IpAddress = "127.0.0.1", Port = server.Port };
            // One connect attempt with a 3-second limit, and a 3-second read timeout so a silent
            // server cannot hang the test.
            raw.TryOnceConnectUntilTimeout(3000);
            raw.ChangeRecvTimeout(3000);
            byte[] path = System.Text.Encoding.UTF8.GetBytes(Path.Combine(dir, "zero.bin"));
            raw.WriteBeInt(2);
            raw.WriteBeInt(path.Length);
            raw.WriteFlush(path);
            raw.WriteBeInt(10);
            // The zero-length chunk that the comment above refers to.
            raw.WriteBeInt(0);
            // The server closing the socket shows up as end of stream, not as a reply or a
            // timeout.
            Assert.Throws<EndOfStreamException>(() => raw.ReadBeInt());
        }
    }
}
