using System.Collections.Generic;
using Zaldalor.Utils;

namespace Zaldalor.MQ
{
    /// <summary>
    /// Settings of one MQClient. IpList holds the server's addresses: each connect attempt takes
    /// the next one, and a connect that succeeds starts the list again from the first.
    /// </summary>
    public class MQConfig
    {
        int nextIp;

        /// <summary>This client's name; the server groups nodes by it.</summary>
        public string FromName { get; set; }
        /// <summary>Target of messages that name none.</summary>
        public string ToName { get; set; }
        public List<string> IpList { get; set; }
        public int Port { get; set; }
        /// <summary>Receive timeout in ms; longer than the heartbeat, whose replies keep the socket busy.</summary>
        public int TimeoutSocket { get; set; }
        /// <summary>Seconds between heartbeats; under the 60 s after which the server drops a silent node.</summary>
        public int TimeoutHeartbeat { get; set; }

        public MQConfig()
        {
            FromName = ToName = string.Empty;
            IpList = new List<string>();
            TimeoutSocket = 30000;
            TimeoutHeartbeat = 10;
        }

        public string GetNextIp()
        {
            Assert.IsTrue(IpList.Count > 0, "MQConfig's IpList Not Set");
            nextIp %= IpList.Count;
            return IpList[nextIp++];
        }

        public void ResetNextIp()
        {
            nextIp = 0;
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1}:{2}", FromName, string.Join(",", IpList), Port);
        }
    }
}
