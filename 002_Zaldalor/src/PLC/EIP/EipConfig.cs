/*
 * Sets the defaults for id "EIP" and port 44818 on top of the base PLC configuration; ToString
 * gives only the base text.
 */
using System;

using Zaldalor.Utils;
using Zaldalor.PLC.EIP;
using Zaldalor.PLC.EIP.Model;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.EIP
{
	[Serializable]
	public class EipConfig : PFConfig
	{
		public EipConfig()
		{
			Id = "EIP";
			Port = 44818;
		}
        public override string ToString()
        {
            return string.Format("{0}", base.ToString());
        }
    }
}
