using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Zaldalor.OSView
{
    public static class Management
    {
        /// <summary>MAC addresses of the network adapters that have one, as "AA:BB:CC:DD:EE:FF".</summary>
        public static List<string> MacAddressList()
        {
            var list = new List<string>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length != 6) continue;
                list.Add(System.BitConverter.ToString(mac).Replace('-', ':'));
            }
            return list;
        }
    }
}
