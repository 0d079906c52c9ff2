using System;

namespace Zaldalor.PLC.GP
{
    /// <summary>
    /// The panel's address and UDP port. No default port: Port must be set.
    /// </summary>
    [Serializable]
    public class GpConfig : PFConfig
    {
        public GpConfig()
        {
            Id = "GP";
        }

        public override string ToString()
        {
            return string.Format("{0} UDP", base.ToString());
        }
    }
}
