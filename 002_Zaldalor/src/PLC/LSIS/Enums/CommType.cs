/*
 * Closed set of three LSIS communication types: the private constructor allows only the static
 * instances, and ToString maps codes 1 to 3 to their names.
 */
namespace Zaldalor.PLC.LSIS.Enums
{
	public class CommType
	{
		public static CommType GLOFA = new CommType(1);
		public static CommType XGT = new CommType(2);
		public static CommType XGB = new CommType(3);

		private CommType(int i)
		{
			CTValue = i;
		}

		internal int CTValue { get; private set; }

		public override string ToString()
		{
			switch (CTValue)
			{
				case 1:	return "GLOFA";
				case 2:	return "XGT";
				case 3: return "XGB";
				default: return "UNK";
			}
		}
	}
}
