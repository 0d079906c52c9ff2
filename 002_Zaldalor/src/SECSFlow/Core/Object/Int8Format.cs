/*
 * SECS I8 item (type 0x60) holding Length signed 64-bit values as a space-separated decimal string
 * in OriginValue, each sent as 8 big-endian bytes. Decoding fills OriginValue from the wire bytes.
 * Encode writes the header and then the values, and rewrites OriginValue from the bytes it
 * produced.
 */
using System;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;
using Zaldalor.Logging;
using System.Text;

namespace Zaldalor.SECSFlow.Core.Object
{
	/// <summary>
	/// Format Int8
	/// </summary>
	[Serializable]
	public class Int8Format : Format
	{
		public const int TYPE = 0x60;
		public override int Type { get { return TYPE; } }
		public override string LogType { get { return "I8"; } }
		internal override int Multiple { get { return 8; } }

		public Int8Format()
			: this(string.Empty, 0)
		{

		}

		public Int8Format(long value)
			: this(string.Empty, value)
		{

		}

		public Int8Format(string name, long value)
		{
			Name = name;
			Length = 1;
			OriginValue = value.ToString();
		}

		[Obsolete("Deprecated Use Int8Format(string name, int value)")]
		public Int8Format(int length, string name, int value)
			: this(name, value)
		{
			
		}

		internal override int Decoding(byte[] bs_all, int pos)
		{
			int size = Length * 8;
			byte[] bs = new byte[size];
			Array.Copy(bs_all, pos, bs, 0, size);
			OriginValue = ArrayToOrgValue(bs);

			// Returns the position after this item, e.g. Length 2 at pos 10 copies 16 bytes and
			// returns 26.
			return pos + size;
		}

		private string ArrayToOrgValue(byte[] bs8)
		{
			MemoryBuffer mbuff = new MemoryBuffer(bs8.Length);
			mbuff.Append(bs8);
			mbuff.ResetSeek();

			StringBuilder sb = new StringBuilder(bs8.Length * 5);
			for (int i = 0; i < Length; i++)
			{
				sb.Append(mbuff.ReadBeLong());
				sb.Append(" ");
			}

			return sb.ToString().TrimEnd();
		}

		internal override void Encode(MemoryBuffer mb)
		{
			mb.Append(new byte[] { EncodeAddedLengthType });
			mb.Append(EncodeFormatLength);

			Arrays = new byte[Length * 8];
			bool isValueEmpty = OriginValue.Equals(string.Empty);
			if (!isValueEmpty)
			{
				string[] ss = Value.Split(' ');
				// Fewer tokens than Length are padded with zero values and extra tokens are
				// ignored; an empty OriginValue sends all zeros. A double space gives an empty
				// token, which Convert.ToInt64 rejects with FormatException.
				int lmt = Length > ss.Length ? ss.Length : Length;

				MemoryBuffer mbuff = new MemoryBuffer(Arrays.Length);
				for (int i = 0; i < lmt; i++)
				{
					mbuff.AppendBeLong(Convert.ToInt64(ss[i]));
				}
				for (int i = lmt; i < Length; i++)
				{
					mbuff.AppendBeLong(0);
				}

				Arrays = mbuff.ToBytes;
			}
			mb.Append(Arrays);

			if (!HasAlias)
			{
				OriginValue = ArrayToOrgValue(Arrays);
			}
		}
	}
}
