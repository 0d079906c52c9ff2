/*
 * Runs a length-prefixed file transfer over one reused TcpConnector, in either direction. Each
 * public method checks its paths, connects through TryTcp, and then runs _download or _upload. The
 * plain methods run the transfer through ThreadUtils.Invoke and only log failures, while the Sync
 * methods run it on the caller's thread and rethrow. Every request starts with a big-endian int
 * opcode (1 to download, 2 to upload), then the path length in bytes, then the path encoded with
 * PathEncoding. The file size follows, then chunks that each carry their own length, and one
 * closing int as acknowledgement.
 */
using System;
using System.IO;

using Zaldalor.Concurrent;
using Zaldalor.FileSystem;
using Zaldalor.Logging;
using Zaldalor.QO;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.FFTP
{
    public class FileClient : FF
    {
        private static Logger logger = Logger.GetLogger();

        /// <summary>
        /// Raised after every chunk with the total size and the bytes moved so far.
        /// </summary>
        public event TAction<ProgressInfo> OnProgressChanged; 
        /// <summary>
        /// Raised with (remote, local) only after a transfer finishes without an exception.
        /// </summary>
        public event TAction<string, string> OnCompleted; 
        public string IpAddress { get; set; }
        /// <summary>
        /// A single connection shared by every transfer on this client; TryTcp reuses it while it
        /// stays connected.
        /// </summary>
        private TcpConnector tcp = new TcpConnector(); 
        
        public FileClient()
        {
            IpAddress = "127.0.0.1";
        }

        public void Download(string remotepath, string localpath)
        {
            Assert.IsFalse(string.IsNullOrEmpty(remotepath), "remotepath must not be null");
            Assert.IsFalse(string.IsNullOrEmpty(localpath), "localpath must not be null");

            // The local file is removed first because File.OpenWrite does not truncate, and the
            // receive loop measures progress by fs.Length starting from zero.
            FileUtils.DeleteFileIfExist(localpath);
            // Connecting here on the caller's thread means a failed connect throws to the caller
            // even for the background transfer.
            TryTcp();
            ThreadUtils.Invoke(_download, remotepath, localpath, false);
        }

        public void DownloadSync(string remotepath, string localpath)
        {
            Assert.IsFalse(string.IsNullOrEmpty(remotepath), "remotepath must not be null");
            Assert.IsFalse(string.IsNullOrEmpty(localpath), "localpath must not be null");
            // The Sync variants refuse attached handlers, so the event list must be empty before
            // they are called.
            Assert.IsNull(OnCompleted, "DownloadSync not support OnCompleted");
            Assert.IsNull(OnProgressChanged, "DownloadSync not support OnProgressChanged");
            
            FileUtils.DeleteFileIfExist(localpath);
            TryTcp(); 
            _download(remotepath, localpath, true); 
        }

        public void Upload(string remotepath, string localpath)
        {
            Assert.IsFalse(string.IsNullOrEmpty(remotepath), "remotepath must not be null");
            Assert.IsFalse(string.IsNullOrEmpty(localpath), "localpath must not be null");
            Assert.IsTrue(File.Exists(localpath), "Not exist localpath file [{0}]", localpath);

            TryTcp();
            ThreadUtils.Invoke(_upload, remotepath, localpath, false);
        }

        public void UploadSync(string remotepath, string localpath)
        {
            Assert.IsFalse(string.IsNullOrEmpty(remotepath), "remotepath must not be null");
            Assert.IsFalse(string.IsNullOrEmpty(localpath), "localpath must not be null");
            Assert.IsTrue(File.Exists(localpath), "Not exist localpath file [{0}]", localpath);
            Assert.IsNull(OnCompleted, "UploadSync not support OnCompleted");
            Assert.IsNull(OnProgressChanged, "UploadSync not support OnProgressChanged");

            TryTcp();
            _upload(remotepath, localpath, true);        
        }

        /// <summary>
        /// Does nothing while connected; otherwise connects with a 3000 ms attempt and asserts
        /// success before applying the receive timeout.
        /// </summary>
        private void TryTcp()
        {
            if(tcp.Connected)
            {
                return;
            }
            tcp.IpAddress = IpAddress;
            tcp.Port = Port;
            tcp.TryOnceConnectUntilTimeout(3000);
            Assert.IsTrue(tcp.Connected, "FileClient [{0}/{1}] connect fail", IpAddress, Port);
            tcp.ChangeRecvTimeout(Timeout);
        }

        /// <summary>
        /// A failure closes the connection, so the next transfer starts on a new one; the Sync
        /// variants also throw it to the caller.
        /// </summary>
        private void _upload(string remote, string local, bool sync)
        {
            try
            {
                // Opcode 2 asks the server to receive a file.
                long T = SwUtils.T;
                var mb = new MemoryBuffer(64);
                mb.AppendBeInt(2);

                // The length sent is the encoded byte count, which can differ from the character
                // count for non-ASCII paths.
                var remotebytes = CharsetUtils.Change(remote, PathEncoding);
                mb.AppendBeInt(remotebytes.Length);
                mb.Append(remotebytes);
                tcp.WriteFlush(mb.ToBytes);

                using (FileStream fs = FileUtils.OpenRead(local, BufferSize))
                {
                    // The size goes out as a 32-bit big-endian int, before any chunk.
                    int filesize = (int)fs.Length;
                    tcp.WriteBeInt(filesize);
                    int accum = 0; 
                    while (accum < filesize)
                    {
                        // Each chunk holds up to BufferSize bytes and is preceded by the count
                        // actually read. With a 10000-byte file and BufferSize 4096, the chunks
                        // are 4096, 4096 and 1808, reporting progress at 4096, 8192 and 10000.
                        var filebytes = new byte[BufferSize];
                        if (!fs.CanRead)
                        {
                            LockUtils.Wait(100);
                            continue;
                        }
                        int actualread = fs.Read(filebytes, 0, filebytes.Length);
                        tcp.WriteBeInt(actualread);
                        tcp.WriteFlush(filebytes, 0, actualread);
                        accum += actualread; 

                        InvokeState(filesize, accum);
                    } // while
                    logger.I("{0} ({1}kb) FileClient upload complete [{2}]",
                       SwUtils.F(T), filesize / 1024, local); 
                }
                // Blocks for the server's int reply before reporting completion; the value itself
                // is not checked.
                tcp.ReadBeInt();
                DlgUtils.Invoke(OnCompleted, remote, local);
            }
            catch (IOException ex)
            {
                logger.W("FileClient upload IOException {0}", ex.Message); 
                // Closing the socket makes the next TryTcp open a new connection.
                tcp.CloseSocket();
                if (sync) throw;
            }
            catch (Exception ex)
            {
                logger.E(ex);
                tcp.CloseSocket();
                if (sync) throw;
            }
        }


        private void _download(string remote, string local, bool sync)
        {
            try
            {
                long T = SwUtils.T;

                var mb = new MemoryBuffer(64);
                // Opcode 1 asks the server to send a file.
                mb.AppendBeInt(1);
                var remotebytes = CharsetUtils.Change(remote, PathEncoding); 
                mb.AppendBeInt(remotebytes.Length);
                mb.Append(remotebytes); 
                tcp.WriteFlush(mb.ToBytes); 

                FileUtils.CreateFolder(local, true); 

                // The server answers with the total size before the first chunk.
                int filesize = tcp.ReadBeInt();

                using (FileStream fs = File.OpenWrite(local))
                {
                    // The loop ends once the file on disk reaches the announced size.
                    while (fs.Length < filesize)
                    {
                        int actualsize = tcp.ReadBeInt();
                        // A chunk must be positive and no larger than what remains. With filesize
                        // 10000 and 8192 bytes written, only 1 to 1808 is accepted; a zero length
                        // would otherwise never advance the loop.
                        Assert.IsTrue(actualsize > 0 && actualsize <= filesize - fs.Length,
                            "FileClient invalid chunk size [{0}]", actualsize);
                        byte[] actual = tcp.ReadBytes(actualsize);

                        fs.Write(actual, 0, actualsize);
                        fs.Flush();

                        int accum = (int)fs.Length;
                        InvokeState(filesize, accum);
                    } // while
                    logger.I("{0} ({1}kb) FileClient download complete [{2}]",
                        SwUtils.F(T), filesize/1024, local);
                    // An int 0 tells the server the whole file arrived.
                    tcp.WriteBeInt(0);
                    LockUtils.Wait(100);
                }
                DlgUtils.Invoke(OnCompleted, remote, local);
            }
            catch(IOException ex)
            {
                logger.W("FileClient download IOException {0}", ex.Message);
                tcp.CloseSocket();
                if (sync) throw;
            }
            catch (Exception ex)
            {
                logger.E(ex);
                tcp.CloseSocket();
                if (sync) throw;
            }
        }

        /// <summary>
        /// Wraps the two counts in a ProgressInfo and passes it to OnProgressChanged through
        /// DlgUtils.
        /// </summary>
        private void InvokeState(int all, int accm)
        {
            var progress = new ProgressInfo()
            {
                TotalSize = all,
                AccumSize = accm,
            }; 

            DlgUtils.Invoke<ProgressInfo>(OnProgressChanged, progress); 
        }

        /// <summary>
        /// After this, the next transfer reconnects through TryTcp.
        /// </summary>
        public void Close()
        {
            tcp.CloseSocket(); 
        }
    }
}
