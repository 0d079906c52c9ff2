/*
 * A WordBlock on the S7 DB device that flips byte order around the base encoders and decoders.
 * Each numeric encode and decode reverses the bytes in place. ASCII values carry two header bytes
 * that Encode writes and DecodeAscii skips. Encode also rewrites OrgValue to the text actually
 * sent.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.S7
{
    /// <summary>
    /// 词块。 四字节的point为长整形;两字节的为短整形
    /// 四字节的point为浮点数;两字节的为短整形
    /// 四字节的point为无符号长整形;两字节的为无符号短整形
    /// </summary>
    [Serializable]
    public class S7WordBlock : WordBlock
    {
        public S7WordBlock()
        {
            Device = S7Device.DB;
        }

        public override byte[] Encode
        {
            get
            {
                if (IsAscii)
                {
                    // count(2)*length(2)*char(2)
                    int asciiSize = Point * 2 - 2;

                    MemoryBuffer mb = new MemoryBuffer(asciiSize + 2);
                    mb.Append(asciiSize);   // multi length
                    mb.Append(asciiSize);   // real length

                    byte[] ascii = CharsetUtils.Change(OrgValue);
                    AsciiSwapChar(ascii);
                    // Only asciiSize bytes are taken, so longer text is cut to fit the words.
                    mb.Append(ascii, 0, asciiSize);

                    byte[] bs = mb.ToBytes;
                    BitUtils.ReplaceNullToSpace(bs);

                    // Moves past the two header bytes so the re-read covers only the text.
                    mb.PosChange(2);
                    // OrgValue is replaced by the text as stored in the buffer, so it matches what
                    // is written.
                    OrgValue = mb.ReadAscii(asciiSize);
                    return bs;
                }

                // A one-point value takes the base encoding reversed; anything else uses
                // Encode2Point.
                if (this.Point == 1) return Encode1Point();
                return Encode2Point();
            }
        }

        protected override string DecodeAscii(byte[] bs)
        {
            byte[] target = new byte[bs.Length - 2];
            Array.Copy(bs, 2, target, 0, target.Length);

            return base.DecodeAscii(target);
        }

        protected override byte[] Encode1Point()
        {
            byte[] bs = base.Encode1Point();
            Array.Reverse(bs);
            return bs;
        }

        protected override byte[] Encode2Point()
        {
            // little
            byte[] bs = IsFloat ? BitConverter.GetBytes(this.FloatValue) : BitConverter.GetBytes(this.MultipleV);
            
            // -> big
            Array.Reverse(bs);
            return bs;
        }

        #region Decode

        protected override string Decode1Short(byte[] bs)
        {
            // Reverses the caller's array in place before the base decoder reads it, so the bytes
            // are altered afterwards.
            Array.Reverse(bs);
            return base.Decode1Short(bs);
        }

        protected override string Decode2Int(byte[] bs)
        {
            Array.Reverse(bs);
            return base.Decode2Int(bs);
        }

        protected override string Decode1Ushort(byte[] bs)
        {
            Array.Reverse(bs);
            return base.Decode1Ushort(bs);
        }

        protected override string Decode2Float(byte[] bs)
        {
            Array.Reverse(bs);
            return base.Decode2Float(bs);
        }
        #endregion
        public override string DspAddr
        {
            get
            {
                // DbNo 5 and Address 12 print as the device text followed by "005,012".
                return string.Format("{0}{1:d3},{2:d3}", Device, Group.DbNo, Address);
            }
        }
    }
}
