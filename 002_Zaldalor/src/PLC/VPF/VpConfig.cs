/*
 * Keeps the base configuration defaults, except that the port is set to 2004.
 */
using Zaldalor.PLC.Model;
namespace Zaldalor.PLC.VPF
{
	public class VpConfig : PFConfig
	{
		public VpConfig()
			: base()
		{
			this.Port = 2004; //system port default 2004
		}
	}
}
