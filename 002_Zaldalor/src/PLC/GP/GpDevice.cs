/*
 * A device identified only by its name, which ToString returns. SIO is one shared instance.
 */
using Zaldalor.PLC.Model;
namespace Zaldalor.PLC.GP
{
	public class GpDevice : Device
	{
		public static GpDevice SIO = new GpDevice("SIO"); // PC10g
		string name;
		public GpDevice(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return name;
		}
	}
}
