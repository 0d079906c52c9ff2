/*
 * Network helpers: a ping check that shares one Ping object, and a list of local MAC addresses.
 * IsPingOK holds a lock so callers use the shared Ping one at a time. GetAllMacAddress formats
 * each interface's physical address as dash-separated hex.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using Zaldalor.Logging;

namespace Zaldalor.Utils
{
    public static class NetworkUtils
    {
        private static readonly Logger logger = Logger.GetLogger();

        private static readonly object lock1 = new object();

        private static Ping ping;

        static NetworkUtils()
        {
            ping = new Ping();
            GC.KeepAlive(ping);
        }

        public static bool IsPingOK(string ipAddress, int ms)
        {
            lock (lock1)
            {
                // ipAddress must be a literal address; IPAddress.Parse does not resolve host
                // names.
                var ip = IPAddress.Parse(ipAddress);
                // ms is the timeout in milliseconds. Any status other than Success returns false
                // after a warning.
                var pr = ping.Send(ip, ms);
                if (!pr.Status.Equals(IPStatus.Success))
                {
                    logger.W("[{0}] Ping Fail Within ({1}ms) ReasonCode [{2}]", ipAddress, ms, pr.Status);
                }
                return pr.Status.Equals(IPStatus.Success);
            }
        }

        /// <summary>
        /// 获取所有本地网卡的Mac地址
        /// </summary>
        public static IList<string> GetAllMacAddress()
        {
            IList<string> ret = new List<string>();
            IPGlobalProperties.GetIPGlobalProperties();

            var nicSet = NetworkInterface.GetAllNetworkInterfaces();
            if (nicSet == null || nicSet.Length < 1)
                Assert.Fail("No network interfaces found.");
            foreach (var adapter in nicSet)
            {
                adapter.GetIPProperties();
                var physicalAddress = adapter.GetPhysicalAddress();
                string macAddress = string.Empty;
                byte[] addressBytes = physicalAddress.GetAddressBytes();
                // Builds two hex digits per byte joined by dashes, so bytes 00 1A 2B give
                // "00-1A-2B".
                for (int j = 0; j < addressBytes.Length; j++)
                {
                    macAddress += addressBytes[j].ToString("X2");
                    if (j != addressBytes.Length - 1) macAddress += "-";
                }
                // Interfaces with an empty physical address give an empty string and are left out.
                if (macAddress.Trim().Length < 1) continue;
                ret.Add(macAddress.Trim());
            }
            return ret;
        }
    }
}
