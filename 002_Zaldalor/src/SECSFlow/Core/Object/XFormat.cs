using System;

namespace Zaldalor.SECSFlow.Core.Object
{
	/// <summary>
	/// Something unknown. The formatcode X is used for messages which are not defined in this
	/// semi conductor industry standard or are defined by the individual equipment vendors. X-format messages shall not be transmitted.
	/// http://i-secs.com/toollibrary2/Contents/X-Format.html
	/// </summary>
	[Serializable]
	public class XFormat : Format
	{
		/// <summary>
		/// X-format items throw on both Encode and Decoding, so they can be neither sent nor
		/// parsed.
		/// </summary>
		public const int TYPE = 0x40;

		public override int Type { get { return TYPE; } }
		public override bool IsXFormat{ get { return true; } }

		public override string LogType { get { return "X";} }

		/// <summary>
		/// Accepts every required format.
		/// </summary>
		public override Boolean IsWellKnown( IFormat require ){ return true;  }



		internal override void Encode(Zaldalor.Utils.MemoryBuffer mb)
		{
			throw new Exception("X Type Not Support Send");
		}

		internal override Int32 Decoding(Byte[] bs_all, Int32 pos)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
