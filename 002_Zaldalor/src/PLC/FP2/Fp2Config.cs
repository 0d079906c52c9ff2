/*
 * Extends PFConfig with PC and PLC node numbers. Defaults are nodes 1 and 2, ID "FP2C" and port
 * 4097.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.PLC.FP2
{
    [Serializable]
    public class Fp2Config : PFConfig
    {
        #region API        
        public Fp2Config()
        {
            PcNode = 1;
            PlcNode = 2;
            Id = "FP2C";
            Port = 4097;
        }

        /// <summary>
        /// PC 모듈 Address
        /// </summary>
        public int PcNode { get; set; }

        /// <summary>
        /// FP2 모듈 Address
        /// </summary>
        public int PlcNode { get; set; }

        public override string ToString()
        {
            string node = string.Format("PC:{0}->PLC:{1}", PcNode, PlcNode);            
            // With the defaults this gives "FP2C <base text> PC:1->PLC:2".
            return string.Format("{0} {1} {2}", "FP2C", base.ToString(), node);
        }
        #endregion
    }
}
