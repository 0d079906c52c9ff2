using System;
using System.Runtime.InteropServices;

namespace Zaldalor.OPC.Common
{
	/// <summary>
	/// VARIANT helpers: the readable name of a variant type, and the native VariantClear that
	/// frees what a server left in a VARIANT (Windows only).
	/// </summary>
	public static class DummyVariant
	{
		[DllImport("oleaut32.dll")]
		public static extern int VariantClear(IntPtr pVariant);

		/// <summary>
		/// VT_I4 gives "VT_I4", and an array of it "VT_I4 | VT_ARRAY".
		/// </summary>
		public static string VarEnumToString(VarEnum vt)
		{
			if ((vt & VarEnum.VT_ARRAY) != 0)
				return (vt & ~VarEnum.VT_ARRAY) + " | " + VarEnum.VT_ARRAY;
			return vt.ToString();
		}
	}
}
