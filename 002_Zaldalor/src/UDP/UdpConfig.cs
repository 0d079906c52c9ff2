/*
 * Holds a UDP endpoint's address, port and socket flags; ToString shows "address/port" without the
 * flags.
 */
using System.Net.Sockets;

namespace Zaldalor.UDP
{
    public class UdpConfig
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public SocketFlags SocketFlags { get; set; }

        public override string ToString()
        {
            return string.Format("{0}/{1}", IpAddress, Port);
        }
    }
}
