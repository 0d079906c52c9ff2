/*
 * Holds connection settings with defaults of id "Fenet", port 2004 and the XGT communication type,
 * and adds the type to the base description.
 */
using System;
using Zaldalor.PLC.LSIS.Enums;

namespace Zaldalor.PLC.LSIS
{
    [Serializable]
    public class LsConfig : PFConfig
    {
        public LsConfig()
        {
            Id = "Fenet";
            Port = 2004;
            CommType = CommType.XGT;
        }
        public CommType CommType { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}", base.ToString(), CommType);
        }
    }
}
