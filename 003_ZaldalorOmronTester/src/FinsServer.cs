using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.OmronTester
{
    /// <summary>
    /// The FINS/TCP side of the simulated PLC, over MapUtils memory: the node address handshake
    /// (command 0), and FINS frames (command 2) with memory area read 01 01 and write 01 02.
    /// One thread per client.
    /// </summary>
    public class FinsServer
    {
        private static Logger logger = Logger.GetLogger();
        private static readonly byte[] HEADER_FINS = { (byte)'F', (byte)'I', (byte)'N', (byte)'S' };

        private TcpListener listener;
        private int clients;
        private int lastNode = 10;

        public FinsServer(int port)
        {
            Port = port;
            Node = 1;
        }

        /// <summary>The TCP port; after Start, the one really bound (port 0 takes a free one).</summary>
        public int Port { get; private set; }

        /// <summary>This PLC's node number, told to each client in the handshake.</summary>
        public int Node { get; set; }

        public int ClientCount { get { return clients; } }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            logger.I("FINS/TCP listening on {0}", Port);
            ThreadUtils.Invoke(_ThListen);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void _ThListen()
        {
            while (true)
            {
                TcpClient cl;
                try
                {
                    cl = listener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    logger.I("FINS/TCP listener stopped: {0}", e.Message);
                    return;
                }
                var h = new TcpConnector();
                h.SetTcpClient(cl);
                ThreadUtils.Invoke(_ThClient, h);
            }
        }

        private void _ThClient(TcpConnector h)
        {
            Interlocked.Increment(ref clients);
            EndPoint ep = h.EpRemote;
            logger.I("FINS client {0} connected", ep);
            try
            {
                while (true)
                {
                    byte[] head = h.ReadBytes(4);
                    Assert.IsTrue(head[0] == 'F' && head[1] == 'I' && head[2] == 'N' && head[3] == 'S', "Not a FINS frame");
                    byte[] body = h.ReadBytes(h.ReadBeInt());
                    int command = body[3];
                    if (command == 0) NodeAddress(h, body);
                    else if (command == 2) Frame(h, body);
                    else Assert.Fail("FINS/TCP command {0} not supported", command);
                }
            }
            catch (Exception e)
            {
                logger.I("FINS client {0} closed: {1}", ep, e.Message);
            }
            finally
            {
                Interlocked.Decrement(ref clients);
                h.CloseSocket();
            }
        }

        /// <summary>
        /// Answers the client's node (a new one when it asks with 0) and this PLC's node.
        /// </summary>
        private void NodeAddress(TcpConnector h, byte[] body)
        {
            int node = body[11];
            if (node == 0) node = Interlocked.Increment(ref lastNode);
            logger.I("FINS node address request, client node {0}", node);
            var mb = new MemoryBuffer(24);
            mb.Append(HEADER_FINS);
            mb.AppendBeInt(16);
            mb.AppendBeInt(1);
            mb.AppendBeInt(0);
            mb.AppendBeInt(node);
            mb.AppendBeInt(Node);
            h.WriteFlush(mb.ToBytes);
        }

        /// <summary>
        /// body: command (4), error (4), FINS header (10), MRC, SRC, area, address (2), bit,
        /// count (2), then the data of a write. The reply swaps the header's addresses and
        /// carries the end code, then the data of a read.
        /// </summary>
        private void Frame(TcpConnector h, byte[] body)
        {
            int mrc = body[18], src = body[19];
            int area = body[20];
            int address = body[21] << 8 | body[22];
            int bit = body[23];
            int count = body[24] << 8 | body[25];
            logger.I("FINS {0:X2}{1:X2} area {2:X2} address {3} bit {4} count {5} from node {6}",
                mrc, src, area, address, bit, count, body[15]);

            byte[] data = new byte[0];
            int end = 0;
            if (mrc == 1 && src == 1)
            {
                data = MapUtils.ReadMemory(area, address, count, bit);
            }
            else if (mrc == 1 && src == 2)
            {
                var bs = new byte[body.Length - 26];
                Array.Copy(body, 26, bs, 0, bs.Length);
                if (MapUtils.IsBitDevice(area)) MapUtils.WriteBitMemory(area, address, bit, bs[0] != 0);
                else MapUtils.WriteWordMemory(area, address, bs);
            }
            else
            {
                end = 0x0401; // undefined command
            }

            var mb = new MemoryBuffer(32 + data.Length);
            mb.Append(HEADER_FINS);
            mb.AppendBeInt(22 + data.Length);
            mb.AppendBeInt(2);
            mb.AppendBeInt(0);
            mb.Append(new byte[] { 0xC0, 0, 2, body[14], body[15], body[16], body[11], body[12], body[13], body[17] });
            mb.Append(new byte[] { (byte)mrc, (byte)src });
            mb.AppendBeUshort(end);
            mb.Append(data);
            h.WriteFlush(mb.ToBytes);
        }
    }
}
