/*
 * Older UDP sender that connects one IPv4 datagram socket to the address and port in Config, so
 * Send and Receive need no address. Open must run first.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Zaldalor.UDP
{
    [Obsolete("Use UdpNet")]
    public class UdpClient
    {
        #region IO Events

        public event TAction<string> OnSendComplete;

        #endregion

        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        private readonly UdpConfig config = new UdpConfig();

        public Socket Socket
        {
            get { return socket; }
        }

        public UdpConfig Config
        {
            get { return config; }
        }

        public void Open()
        {
            socket.DontFragment = true;
            // Connecting a UDP socket only fixes the remote end; nothing is sent.
            socket.Connect(Config.IpAddress, Config.Port);
        }

        public void Send(string msg)
        {
            byte[] bs = Utils.CharsetUtils.Change(msg, Encoding.Default);
            Send(bs);
            if (OnSendComplete == null) return;
            // Fires after the bytes are handed to the socket, passing the original string.
            OnSendComplete(msg);
        }

        public int Send(byte[] bs)
        {
            return socket.Send(bs, Config.SocketFlags);
        }

        public byte[] Receive(int size)
        {
            var reply = new byte[size];
            int count = socket.Receive(reply);
            // Trims to the datagram's length: size 512 and a 20-byte datagram give 20 bytes.
            Array.Resize(ref reply, count);
            return reply;
        }

        public override string ToString()
        {
            return string.Format("UDP Client {0}", Config);
        }
    }
}
