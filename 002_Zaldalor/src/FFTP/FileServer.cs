/*
 * Serves file uploads and downloads over TCP. Open starts a listener on Port, and each accepted
 * connection runs ServeClient on a pool thread. ServeClient reads int action codes with ReadBeInt
 * (1 download, 2 upload) until the connection fails. Each request starts with a path length and
 * the path text in PathEncoding, which InFolder turns into an absolute path under Folder. Uploads
 * read a total size and length-prefixed chunks, then answer 0. Downloads send the size and
 * length-prefixed chunks, then wait for one int from the client. Port, Timeout, BufferSize and
 * PathEncoding are inherited, not declared here.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Zaldalor.Concurrent;
using Zaldalor.FFTP.Driver;
using Zaldalor.FileSystem;
using Zaldalor.Logging;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.FFTP
{
    public class FileServer : FF
    {
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// The folder that client paths are taken under; "." is the working folder, where relative
        /// paths went before.
        /// </summary>
        public string Folder { get; set; }

        public FileServer()
        {
            // InFolder calls GetFullPath on Folder for every request, so "." follows the process
            // working folder at request time, and a later change to Folder affects later requests.
            Folder = ".";
        }

        public void Open()
        {
            // ListenAccept loops forever, so it is handed to ThreadUtils.Invoke instead of being
            // called directly.
            ThreadUtils.Invoke(ListenAccept);
        }

        private void ListenAccept()
        {
            try
            {
                // A bind failure here, such as a port already in use, reaches the outer catch, is
                // logged, and ends the listener for good.
                var tcpListener = new TcpListener(IPAddress.Any, Port);
                tcpListener.Start();
                logger.I("TCP LISTENING {0}", Port);
                while (true)
                {
                    try
                    {
                        var tcp = tcpListener.AcceptTcpClient();
                        logger.I("TCP ACCEPTED {0} < {1}", Port, tcp.Client.RemoteEndPoint);
                        var conn = new TcpConnector();
                        conn.SetTcpClient(tcp);
                        // Applies the inherited Timeout to reads on this connection, so an idle
                        // client does not hold its pool thread indefinitely.
                        conn.ChangeRecvTimeout(Timeout);
                        // Each client gets its own pool thread so the accept loop goes straight
                        // back to waiting.
                        ThreadUtils.InvokePool(ServeClient, conn);
                    }
                    catch (SocketException e)
                    {
                        logger.E(e.Message);
                        // Pauses one second after a socket error so a repeatedly failing accept
                        // does not spin the thread.
                        LockUtils.Wait(1000);
                    }
                    catch (Exception e)
                    {
                        logger.E(e);
                    }
                }
            }
            catch (Exception e)
            {
                logger.E(e);
            }
        }

        private void ServeClient(TcpConnector conn)
        {
            try
            {
                // One connection can carry any number of requests in turn. The loop ends only
                // through an exception.
                while (true)
                {
                    int act = conn.ReadBeInt();
                    switch (act)
                    {
                        case 1:
                            HandleClientDownloadReq(conn);
                            break;
                        case 2:
                            HandleClientUploadReq(conn);
                            break;
                        default:
                            // No reply is sent for an unknown code, and the next four bytes are
                            // read as the next code.
                            logger.W("FileServer unk action code [{0}]", act);
                            break;
                    }
                }
            }
            catch (SocketException)
            {
                conn.CloseSocket();
            }
            catch (IOException)
            {
                //Client端退出 无需特别记录
                //所有的CloseSocket尝试关闭仅仅是为了确认Socket为null
                conn.CloseSocket();
            }
            catch (Exception e)
            {
                logger.E(e);
            }
        }

        private void HandleClientUploadReq(TcpConnector conn)
        {
            var sw = SwUtils.T;
            // 2. 获取上传文件的路径
            var pathByts = conn.ReadBeInt();
            // The length read just before gives the byte count of the path text.
            var path = InFolder(conn.ReadAscii(pathByts, PathEncoding));
            // 3. 删除默认路径下相同同名的文件(使用新文件替换原始文件)，如果删除失败，
            // 就更改传输文件的名称，在后面加上一个GUID
            var success = path.DeleteFileIfExist();

            if (!success)
            {
                // The original file stays in place, and the client is not told the changed name.
                path += "_FFS_DelFail" + Guid.NewGuid();
            }
            path.CreateFolder(true);

            // 4. 获取文件总长度
            int fileSize = conn.ReadBeInt();

            // 5. 依次读取来自客户端的文件数据块，并将该数据逐步写入文件中
            FileStream fs = null;
            try
            {
                // The old file was deleted, so the stream starts empty and fs.Length counts the
                // bytes received so far. A fileSize of 0 skips the loop and leaves an empty file.
                fs = File.OpenWrite(path); //不使用缓冲，因为接收速度会让写入延迟过大，所以这里也需要消除延迟
                while (fs.Length < fileSize)
                {
                    int readCount = conn.ReadBeInt();
                    // A chunk that is empty or runs past fileSize would never end the loop.
                    if (readCount <= 0 || readCount > fileSize - fs.Length)
                    {
                        // Example: with fileSize 100 and 60 bytes written, chunks of 1 to 40 are
                        // accepted, while 0 or 41 throw. ServeClient handles that IOException like
                        // a disconnect.
                        throw new IOException(string.Format("FileServer invalid chunk size [{0}]", readCount));
                    }
                    var buf = conn.ReadBytes(readCount);
                    fs.Write(buf, 0, readCount);
                    fs.Flush();
                }
                // The kb figure uses integer division, so files under 1024 bytes log as 0.
                logger.I("{0} ({1}kb) FileServer receive from client completely [{2}]", SwUtils.F(sw), fileSize/1024, path);

                fs.Dispose(); // closed before the client hears it is done
                conn.WriteBeInt(0); //告诉客户端上传完成
            }
            finally
            {
                // Covers failures inside the loop. Disposing an already disposed FileStream again
                // has no effect.
                if (fs != null) fs.Dispose();
            }
        }

        private void HandleClientDownloadReq(TcpConnector conn)
        {
            var sw = SwUtils.T;
            // 2. 获取下载文件的路径
            var pathByts = conn.ReadBeInt();
            var path = InFolder(conn.ReadAscii(pathByts, PathEncoding));
            // 3. 打开文件，获取文件长度，把文件长度发送给客户端
            using (var fs = path.OpenRead(BufferSize))
            {
                // The length is sent first so the client knows how many bytes the chunks will add
                // up to.
                var size = (int) fs.Length;
                conn.WriteBeInt(size);

                // 4. 把文件以BufferSize为单位，依次读取，并发送给客户端(不管什么大小都采用多次传输模式)
                var count = 0;
                while (count < size)
                {
                    var buff = new byte[BufferSize];
                    if (!fs.CanRead)
                    {
                        LockUtils.Wait(100);
                        continue;
                    }
                    int readCount = fs.Read(buff, 0, buff.Length);
                    // The last chunk is usually short. For example, size 10000 with BufferSize
                    // 4096 sends 4096, 4096, then 1808.
                    conn.WriteBeInt(readCount);
                    conn.WriteFlush(buff, 0, readCount);
                    count += readCount;
                }
                logger.I("{0} ({1}kb) FileServer push to client completely [{2}]", SwUtils.F(sw), size/1024, path);
            }
            // The value is ignored, but reading it keeps the stream aligned, so ServeClient's next
            // read is the next action code.
            conn.ReadBeInt(); //接收客户端确认 此时已经输出了全部文件
        }

        /// <summary>
        /// The client's path under Folder. A path that leads outside it fails the request as a
        /// missing file does.
        /// </summary>
        private string InFolder(string path)
        {
            // Ends root with exactly one separator, so a root of C:\data does not accept
            // C:\data2\x.
            var root = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses "..", and an absolute client path replaces root in Combine.
            // Both cases are then caught by the prefix check.
            var full = Path.GetFullPath(Path.Combine(root, path));
            // The comparison is ordinal and case-sensitive, so a path under root spelled with
            // different case is refused.
            if (!full.StartsWith(root, StringComparison.Ordinal))
            {
                // ServeClient catches this IOException like a disconnect and closes the
                // connection.
                throw new IOException(string.Format("FileServer path outside its folder [{0}]", path));
            }
            return full;
        }
    }
}
