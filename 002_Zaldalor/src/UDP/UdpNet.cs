/*
 * Wraps a UdpClient for a single peer. Connect creates a client with a default remote endpoint,
 * while Listen and ListenIP bind a local endpoint. Either way the endpoint is kept in ep:
 * ReceiveAll overwrites it with each datagram's sender, and Reply sends to it. Port must be set
 * before either setup call, and the given receive timeout in ms applies to every receive.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.UDP
{
    public class UdpNet
    {
        private System.Net.Sockets.UdpClient client = null;
        private IPEndPoint ep = null;

        public string IpAddress { get; set; }

        public int Port { get; set; }

        private static Logger logger = Logger.GetLogger();
        

        public UdpNet()
        {
            // This address is the default until it is changed; Listen replaces it with the
            // any-address.
            IpAddress = ConstUtils.IP_LOCAL_HOST;
        }

        public void Connect(int recd_timeout)
        {
            Assert.IsFalse(Port.Equals(0), "Port not set");
            client = new System.Net.Sockets.UdpClient();
            client.DontFragment = true;
            ep = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
            // The timeout is in milliseconds, and 0 means receives wait without limit.
            client.Client.ReceiveTimeout = recd_timeout;
            client.Connect(ep);
        }

        public void Listen(int recd_timeout)
        {
            IpAddress = IPAddress.Any.ToString();
            ListenIP(recd_timeout);
        }

        public void ListenIP(int recd_timeout)
        {
            Assert.IsFalse(Port.Equals(0), "Port not set");
            ep = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
            client = new System.Net.Sockets.UdpClient(ep);
            client.Client.ReceiveTimeout = recd_timeout;
        }

        public void QuietClose()
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                logger.E(e);
            }
            finally
            {
                // Closed even when the shutdown fails, as it does for a listener.
                if (client != null) client.Close();
            }
        }

        public void Send(string s)
        {
            byte[] bs = CharsetUtils.Change(s);
            Send(bs);
        }

        public void Send(byte[] bs)
        {
            int i = 0;
            do
            {
                // Each pass sends the whole array; the loop ends once the summed counts reach
                // bs.Length.
                i += client.Send(bs, bs.Length);
            } while (i < bs.Length);
        }

        public void Reply(byte[] bs)
        {
            int i = 0;
            do
            {
                // The target is ep, which is the last sender after a ReceiveAll, or otherwise the
                // endpoint set at setup.
                i += client.Send(bs, bs.Length, ep);
            } while (i < bs.Length);
        }

        public byte[] Receive(int size)
        { //suporrt only UdpClient.Connect(IP)
           
            // Whole datagrams are appended until the length reaches size, so two 80-byte datagrams
            // for size 100 leave 160 bytes. A receive timeout throws SocketException out of this
            // loop.
            MemoryBuffer r = new MemoryBuffer(size); //fetch all
            do
            {
                r.Append(ReceiveAll());
            } while (r.Length < size);

            return r.ToBytes;
        }

        public byte[] ReceiveAll()
        { //support all
            // ep is passed by reference and replaced with the sender's endpoint.
            return client.Receive(ref ep);
        }

        override public string ToString()
        {
            return String.Format("UdpNet");
        }
    }
}
