/*
 * Manages one TCP connection as either the connecting side or the listening side, then reads and
 * writes bytes and integers over it. Connect(TcpComm) chooses the mode: the active mode retries
 * TryOnceConnectUntilTimeout over a range of ports, and the passive mode retries TryToListen,
 * which accepts one client. Every successful path ends in SetTcpClient, which stores Socket and
 * builds Reader and Writer on the client stream, so the read and write helpers work only after it.
 * Writes are serialized on lockRW and reads are not locked. State messages go to OnTcpStateChanged
 * subscribers when there are any, and otherwise to the logger.
 */
namespace Zaldalor.TCP
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Zaldalor.Concurrent;
    using Zaldalor.Logging;
    using Zaldalor.Utils;

    public class TcpConnector
    {
        static Logger logger = Logger.GetLogger();

        /// <summary>
        /// Set only by SetTcpClient and only when the socket is connected.
        /// </summary>
        internal BinaryReader Reader
        {
            get;
            set;
        }

        internal BinaryWriter Writer
        {
            get;
            set;
        }

        /// <summary>
        /// Backing field for OnTcpStateChanged, replaced only through Interlocked.CompareExchange.
        /// </summary>
        TAction<string> tcpStateChanged;

        /// <summary>
        /// Set by each TryToListen call and stopped when that call ends.
        /// </summary>
        TcpListener listener;

        /// <summary>
        /// Lock-free subscribe: retry the compare-exchange until no other thread changed tcpStateChanged in
        /// between.
        /// </summary>
        public event TAction<string> OnTcpStateChanged
        {
            add
            {
                TAction<string> current = this.tcpStateChanged;
                TAction<string> prev;
                do
                {
                    prev = current;
                    TAction<string> next = (TAction<string>)Delegate.Combine(prev, value);
                    // If another thread replaced the field meanwhile, current holds its new value
                    // and the loop retries from it.
                    current = Interlocked.CompareExchange(ref this.tcpStateChanged, next, prev);
                }
                while (current != prev);
            }
            remove
            {
                TAction<string> current = this.tcpStateChanged;
                TAction<string> prev;
                do
                {
                    prev = current;
                    // Same retry loop as add, using Delegate.Remove.
                    TAction<string> next = (TAction<string>)Delegate.Remove(prev, value);
                    current = Interlocked.CompareExchange(ref this.tcpStateChanged, next, prev);
                }
                while (current != prev);
            }
        }

        public int Port
        {
            get;
            set;
        }

        string ipAddress = ConstUtils.IP_LOCAL_HOST;

        public string IpAddress
        {
            get { return this.ipAddress; }
            set
            {
                Assert.IsFalse(string.IsNullOrEmpty(value), "IpAddress must not be null");
                string temp = value.Trim();
                // "localhost" in any letter case becomes ConstUtils.IP_LOCAL_HOST; any other text
                // is kept after trimming.
                if (temp.ToLower().Equals("localhost"))
                {
                    temp = ConstUtils.IP_LOCAL_HOST;
                }
                this.ipAddress = temp;
            }
        }

        public void Connect(TcpComm v)
        {
            if (v.Active)
            {
                IpAddress = v.Ip;
                // backup keeps the configured port; the finally block restores it, so after return
                // Port and IPClient show PortNo even when another port in the range was used.
                int backup = Port = v.PortNo;

                try
                {
                    // RetryCnt 0 makes no attempt in either mode.
                    for (int i = 0; i < v.RetryCnt; i++)
                    {
                        // Connect with T5_Dur
                        Port = NumUtils.Random(backup, backup + v.RollCnt - 1);
                        long st = SwUtils.T;
                        lock (this)
                        {
                            // The attempt raises any timeout below 1500 ms to 1500 ms and waits
                            // one second after a failure.
                            TryOnceConnectUntilTimeout(v.T5Adj);
                        }

                        if (Connected)
                        {
                            ChangeRecvTimeout(v.T6Adj);
                            break;
                        }

                        // Pads each attempt out to T5Adj: with T5Adj 5000 and an attempt that took
                        // 1800 ms, it waits 3200 ms more.
                        int left = v.T5Adj - (int)SwUtils.Elapsed(st);
                        if (left > 0)
                        {
                            LockUtils.Wait(left);
                        }
                    }
                }
                finally
                {
                    Port = backup;
                }
            }
            else /// Passive
            {
                Port = v.PortNo;
                // Each TryToListen blocks until one client connects or an error occurs; after a
                // failure it waits T5Adj before listening again.
                for (int i = 0; i < v.RetryCnt; i++)
                {
                    TryToListen();
                    if (Connected)
                    {
                        ChangeRecvTimeout(v.T6Adj);
                        return;
                    }
                    LockUtils.Wait(v.T5Adj);
                }
            }
        }

        public void WriteBeInt(int i)
        {
            // Reversing the machine-order bytes gives big-endian on a little-endian host: 1 is
            // written as 00 00 00 01.
            byte[] bs = BitConverter.GetBytes(i);
            Array.Reverse(bs);
            this.WriteFlush(bs);
        }

        public void WriteAscii(string s)
        {
            this.WriteAscii(s, Encoding.ASCII);
        }

        public void WriteAscii(string s, Encoding encode)
        {
            byte[] buf = CharsetUtils.Change(s, encode);
            WriteFlush(buf);
        }

        public virtual void WriteFlush(byte[] bs)
        {
            WriteFlush(bs, 0, bs.Length);
        }

        internal void Flush(MemoryBuffer mb)
        {
            WriteFlush(mb.ToBytes);
        }

        public void WriteFlush(byte[] bs, int offset, int size)
        {

            // Writing requires a connected socket.
            Assert.IsTrue(Connected, "Not connected");
            long swt = SwUtils.T;
            // The lock keeps concurrent writers from interleaving their bytes within one write and
            // flush.
            lock (this.lockRW)
            {
                Writer.Write(bs, offset, size);
                Writer.Flush();
            }

            // Writes that take longer than one second are logged with their size and offset.
            if (SwUtils.Gt(swt, ConstUtils.ONE_SECOND))
            {
                logger.W("TcpWrite Delay {0} {1}byte offset:{2} total:{3}", SwUtils.F(swt), size, offset, bs.Length);
            }
        }

        void WriteAsync(byte[] bs)
        {
            // Sends without taking lockRW and passes the socket as state for EndSend in the
            // callback.
            this.Socket.BeginSend(bs, 0, bs.Length, SocketFlags.None, new AsyncCallback(this.CbWriteAsync), this.Socket);
        }

        void CbWriteAsync(IAsyncResult iar)
        {
            Socket client = (Socket)iar.AsyncState;
            client.EndSend(iar);
        }

        /// <summary>
        /// Used only by WriteFlush in this class.
        /// </summary>
        readonly object lockRW = new object();

        public int CleanIn()
        {
            // Reads and discards the bytes the socket reports as available at this moment, and
            // returns their count.
            int avail = this.Socket.Available;
            if (avail > 0)
            {
                this.ReadBytes(avail);
            }
            return avail;
        }

        public int Read1Byte()
        {
            // Widens the byte to 0..255.
            return ReadByte() & 0xFF;
        }

        public byte ReadByte()
        {
            // BinaryReader.ReadByte throws EndOfStreamException when the stream ends.
            return Reader.ReadByte();
        }

        public virtual byte[] ReadBytes(int size)
        {
            // A size of zero or less returns an empty array without reading.
            if (size < 1) { return new byte[] { }; }

            byte[] bs = Reader.ReadBytes(size);
            // BinaryReader.ReadBytes returns fewer bytes only when the stream ends, and that case
            // is turned into an exception giving both counts.
            if (!bs.Length.Equals(size))
            {
                throw new EndOfStreamException(string.Format("EndOfStreamException exp[{0}] read[{1}]", size, bs.Length));
            }
            return bs;
        }

        public MemoryBuffer ReadBuf(int size)
        {
            MemoryBuffer mb = new MemoryBuffer(size);
            mb.Append(ReadBytes(size));
            // Rewinds the buffer so that callers read from its first byte.
            mb.PosChange(0);
            return mb;
        }

        /// <summary>
        /// Reads one byte at a time until the delimiter, which is consumed but left out of the
        /// result; it blocks until then, or fails on the receive timeout or at the end of the
        /// stream.
        /// </summary>
        public virtual byte[] ReadUntil(byte b)
        {
            MemoryBuffer mb = new MemoryBuffer(512);
            for (; ; )
            {
                byte r = this.ReadByte();
                if (b.Equals(r))
                {
                    break;
                }
                mb.Append(new byte[] { r });
            }
            return mb.ToBytes;
        }

        public string ReadUntilAscii(byte b)
        {
            byte[] bs = ReadUntil(b);
            BitUtils.ReplaceNullToSpace(bs);
            return CharsetUtils.Change(bs);
        }

        public string ReadAscii(int size)
        {
            return ReadAscii(size, Encoding.ASCII);
        }

        public string ReadAscii(int size, Encoding encoding)
        {
            return ReadBuf(size).ReadAscii(size, encoding);
        }

        public int ReadLeUshort()
        {
            // BinaryReader reads little-endian, so the bytes 01 00 give 1.
            return Reader.ReadUInt16();
        }

        public int ReadLeShort()
        {
            return Reader.ReadInt16();
        }

        public int ReadLeInt()
        {
            return Reader.ReadInt32();
        }

        public int ReadBeShort()
        {
            // Big-endian values are read through a two-byte MemoryBuffer.
            return ReadBuf(2).ReadBeShort();
        }

        public int ReadBeUshort()
        {
            return ReadBuf(2).ReadBeUshort();
        }

        public int ReadBeInt()
        {
            // Reads little-endian and then swaps on a little-endian host: the bytes 00 00 01 00
            // give 256.
            return IPAddress.NetworkToHostOrder(this.ReadLeInt());
        }

        public IPEndPoint IPClient
        {
            get
            {
                try
                {
                    return new IPEndPoint(IPAddress.Parse(this.IpAddress), Port);
                }
                catch (Exception exp)
                {
                    logger.E(exp.Message);
                    return ErrEp;
                }
            }
        }

        IPEndPoint ErrEp
        {
            get
            {
                return new IPEndPoint(IPAddress.Any, 0);
            }
        }

        public EndPoint EpRemote
        {
            get
            {
                if (this.Socket == null)
                {
                    return ErrEp;
                }
                try
                {
                    // RemoteEndPoint can throw once the socket is closed or disposed, and that
                    // case yields ErrEp.
                    return this.Socket.RemoteEndPoint;
                }
                catch (Exception exp)
                {
                    logger.E(exp.Message);
                    return ErrEp;
                }
            }
        }

        public virtual bool Connected
        {
            get
            {
                if (this.Socket == null)
                {
                    return false;
                }
                // Socket.Connected reflects the state as of the last socket operation, not the
                // current state of the peer.
                return this.Socket.Connected;
            }
        }

        public void StopListen()
        {
            try
            {
                // Errors from stopping the listener are logged and not raised.
                if (this.listener != null)
                {
                    this.listener.Stop();
                }
            }
            catch (Exception exp)
            {
                logger.E(exp);
            }
        }

        public void TryToListen()
        {
            try
            {
                this.ChkTcpInfo();

                // Binds on all local interfaces at Port.
                IPAddress local = IPAddress.Any; // 0.0.0.0
                this.listener = new TcpListener(local, Port);
                this.listener.Start();
                LogOrEvent("TCP LISTENING {0}", Port);

                // Blocks until one client connects; the finally block then stops the listener, so
                // each call accepts at most one client.
                TcpClient cl = listener.AcceptTcpClient();
                LogOrEvent("TCP CONNECTED {0}<{1}", Port, cl.Client.RemoteEndPoint);
                SetTcpClient(cl);
            }
            catch (SocketException ex)
            {
                LogOrEvent("TCP LISTEN ERROR PASSIVE({0}) ERRCODE:{1} {2}", Port, ex.ErrorCode, ex.Message);
                // Socket errors such as a port already in use wait one second before returning.
                LockUtils.Wait(ConstUtils.ONE_SECOND);
            }
            catch (ThreadAbortException te)
            {
                // Rethrown before the general catch, so a thread abort is not logged as an
                // ordinary error.
                throw te;
            }
            catch (Exception ex)
            {
                logger.E(ex);
                LogOrEvent("TCP LISTEN ERROR PASSIVE({0}) {1}", Port, ex.Message);
            }
            finally
            {
                this.StopListen();
            }
        }

        public Socket Socket
        {
            get;
            // Set only by SetTcpClient.
            private set;
        }

        public virtual void TryToConnect(int sleep_ms)
        {
            // int.MaxValue attempts make this retry until a connection succeeds.
            TryToConnect(int.MaxValue, sleep_ms);
        }

        public virtual void TryToConnect(int retryCount, int sleep_ms)
        {
            try
            {
                // Waits sleep_ms after each failed attempt but the last. Other exceptions are logged and return
                // without a connection.
                Assert.IsTrue(retryCount > 0, "RetryCount > 0");
                ChkTcpInfo();
                for (int i = 0; i < retryCount; i++)
                {
                    // Each attempt uses a new TcpClient; after a failure both the stored socket
                    // and this client are closed.
                    TcpClient cl = new TcpClient();
                    try
                    {
                        LogOrEvent("TCP {0} CONNECTING", IPClient);
                        cl.Connect(IPClient);
                        SetTcpClient(cl);
                        LogOrEvent("TCP {0}>{1} CONNECTED", cl.Client.LocalEndPoint, IPClient);
                        return;
                    }
                    catch (SocketException ex)
                    {
                        LogOrEvent("TCP {0} CONNECT ERROR ERRCODE:{1} {2}", IPClient, ex.ErrorCode, ex.Message);
                        CloseSocket();
                        cl.Close();
                        if (i >= retryCount - 1) { break; }
                        LockUtils.Wait(sleep_ms);
                    }
                }
            }
            catch (ThreadAbortException te)
            {
                throw te;
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
        }

        void ChkTcpInfo()
        {
            // Port must be positive before any connect or listen.
            Assert.IsTrue(Port > 0, "TCP Port Not Set");
        }

        public void SetTcpClient(TcpClient cl)
        {
            // Socket is stored even when the client is not connected; Reader and Writer are
            // replaced only when it is connected and otherwise keep their earlier values.
            this.Socket = cl.Client;
            if (Connected)
            {
                // Disables Nagle buffering and lingers for one second on close.
                cl.NoDelay = true;
                cl.LingerState = new LingerOption(true, 1);
                Writer = new BinaryWriter(cl.GetStream());
                Reader = new BinaryReader(cl.GetStream());
            }
        }

        /// <summary>
        /// Makes one blocking connect attempt; socket errors close the stored socket, and other
        /// errors are only reported.
        /// </summary>
        public void TryOneConnect()
        {
            try
            {
                ChkTcpInfo();
                TcpClient client = new TcpClient();
                LogOrEvent("TCP CONNECTING {0}", IPClient);
                client.Connect(IPClient);
                SetTcpClient(client);
                LogOrEvent("TCP CONNECTED {0}>{1}", client.Client.LocalEndPoint, IPClient);
            }
            catch (SocketException ex)
            {
                LogOrEvent("TCP CONNECT ERROR {0} ({1}) {2}", IPClient, ex.ErrorCode, ex.Message);
                CloseSocket();
            }
            catch (ThreadAbortException te)
            {
                throw te;
            }
            catch (Exception ex)
            {
                LogOrEvent("TCP CONNECT ERROR {0} {1}", IPClient, ex.Message);
            }
        }

        public virtual void TryOnceConnectUntilTimeout(int timeout)
        {
            // A timeout of 500 becomes 1500.
            if (timeout < 1500) { timeout = 1500; }
            ChkTcpInfo();
            LogOrEvent("TCP {0} CONNECTING", IPClient);

            TcpClient client = new TcpClient();
            long sw = SwUtils.T;

            IAsyncResult ias = client.BeginConnect(this.IpAddress, this.Port, null, null);
            WaitHandle wh = ias.AsyncWaitHandle;
            // The result of the wait is not used; Connected after SetTcpClient decides the
            // outcome.
            ias.AsyncWaitHandle.WaitOne(timeout, false);
            try
            {
                SetTcpClient(client);
                if (Connected)
                {
                    LogOrEvent("TCP {0}>{1} CONNECTED {2}", client.Client.LocalEndPoint, IPClient, SwUtils.F(sw));
                    // EndConnect completes the pending asynchronous connect once it has succeeded.
                    client.EndConnect(ias);
                }
                else
                {
                    LogOrEvent("TCP {0} CONNECT ERROR {1}", IPClient, SwUtils.F(sw));
                    CloseSocket();
                    client.Close();
                    LockUtils.Wait(ConstUtils.ONE_SECOND);
                }
            }
            catch (ThreadAbortException te)
            {
                throw te;
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
            finally
            {
                // The wait handle is closed on every path.
                wh.Close();
            }
        }

        void LogOrEvent(string format, params object[] args)
        {
            string message = string.Format(format, args);
            // Messages go either to the logger or to the subscribers, never to both.
            if (this.tcpStateChanged == null)
            {
                logger.I(message);
            }
            else
            {
                // DlgUtils.Invoke moves the call onto a Control's thread when the delegate targets
                // a Control.
                DlgUtils.Invoke(this.tcpStateChanged, message);
            }        
        }

        public void ChangeRecvTimeout(int ms)
        {
            // With the values used by Socket.ReceiveTimeout, 0 or -1 means no timeout.
            QuietChgRecvTimeout(this.Socket, ms);
        }

        public void ChangeTimeout(int ms)
        {
            QuietChgRecvTimeout(this.Socket, ms);
            QuietChgSendTimeout(this.Socket, ms);
        }

        public virtual void CloseSocket()
        {
            if (this.Socket == null) { return; }
            // Connected is read before closing, so the log line appears only for a socket that was
            // connected.
            bool connected = Connected;
            
            try
            {
                // Shutdown and close errors are ignored so that the close still happens.
                this.Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            	
            }

            try
            {
                this.Socket.Close();
            }
            catch (Exception)
            {
            	
            }
            if (connected)
            {
                logger.I("TCP {0} CLOSED", IPClient);
            }
        }

        void QuietChgRecvTimeout(Socket socket, int ms)
        {
            try
            {
                Assert.NotNull(socket, "Socket is null, timeout valid after conntected");
                socket.ReceiveTimeout = ms;
            }
            catch (ObjectDisposedException de)
            {
                logger.W("{0}/{1} connect fail, {2}", IpAddress, Port, de.Message);
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
        }

        void QuietChgSendTimeout(Socket socket, int ms)
        {
            try
            {
                Assert.NotNull(socket, "Socket is null, timeout valid after conntected");
                socket.SendTimeout = ms;
            }
            catch (Exception)
            {
            }
        }
    }
}
