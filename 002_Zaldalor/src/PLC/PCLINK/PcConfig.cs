/*
 * Extends PFConfig with a unit number and a delay, defaulting to Id "ID", port 5000, unit 1 and
 * delay 100; ToString adds the unit number to the base text.
 */
using System;

namespace Zaldalor.PLC.PCLINK
{
    [Serializable]
    public class PcConfig : PFConfig
    {
        public PcConfig()
        {
            Id = "ID";
            Port = 5000;

            UnitNo = 1;
            DelayTime = 100;
        }
        public int DelayTime
        {
            get;
            set;
        }
        public int UnitNo
        {
            get;
            set;
        }
        public override string ToString()
        {
            return string.Format("{0} UnitNo:{1}", base.ToString(), UnitNo);
        }
    }
}
