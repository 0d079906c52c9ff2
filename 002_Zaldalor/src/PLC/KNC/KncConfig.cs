/*
 * PFConfig subclass whose only change is a default Port of 5000 set at construction.
 */
using System;
using Zaldalor.PLC;
using Zaldalor.PLC.X8;
using Zaldalor.PLC.X8.Model;

namespace Zaldalor.PLC.KNC
{
    [Serializable]
    public class KncConfig : PFConfig
    {
        public KncConfig()
        {            
            this.Port = 5000;
        }
    }
}
