using System;

namespace Zaldalor.PLC {
    [Serializable]//This attribute is applicable to conf class in spring.
    public class PFConfig {
        /// <summary>
        /// MonitorInterval is in milliseconds, as ToString shows. Port stays 0 unless a subclass or
        /// the configuration sets it.
        /// </summary>
        public PFConfig() {
            Id = "PLC";
            IpAddress = "127.0.0.1";
            MonitorInterval = 300;
        }
        public int MonitorInterval { get; set; }
        public string Id { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public override string ToString() {
            return string.Format("[{0}] {1}/{2} {3}ms",
                Id, IpAddress, Port, MonitorInterval);
        }
    }
}
