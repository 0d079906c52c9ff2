/*
 * A device kind whose string form is set at construction. The two shared instances, N and A, each
 * carry their own byte code.
 */
namespace Zaldalor.PLC.EIP
{
	using System;

	using Zaldalor.PLC.Model;

	[Serializable]
	public class EipDevice : Device
	{
		private string toString = "N";

		public EipDevice(byte code, string toString)
		{
			this.code = code;
			this.toString = toString;
		}

		public override string ToString()
		{
			return toString;
		}


		public static EipDevice N = new EipDevice(0x89, "N");
		public static EipDevice A = new EipDevice(0x85, "A");

	}

}
