/*
 * Word block for Mitsubishi devices that defaults to device W and Channel 51. It adds per-bit
 * access to its 32-bit integer value and Mitsubishi-specific encoding and address display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zaldalor.PLC.Mitsubishi.Enums;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Mitsubishi.Model
{
    [Serializable]
    public class MizWordBlock : WordBlock
    {
        //仅限于3E帧协议三菱 代码以类区分开区域
        private static readonly byte[] subCommandCodes = new byte[2]; //Q series (3E frame)

        public Int32 Channel { get; set; } //手持集中式遥控器通道 重构修改
        public MizWordBlock()
        {
            Channel = 51;
            Device = MizDevice.W;
        }

        /// <summary>
        /// Compares all 32 bits of PreValue with the current value, where index 0 is the least
        /// significant bit. Example: previous 5 (101) and current 6 (110) give [0, 1].
        /// </summary>
        public int[] GetDiffBitIndex()
        {
            int preInt = NumUtils.IntV(PreValue);
            var oldBitArray = new BitArray(new[] { preInt });
            var curBitArray = BitArray;
            var diffIdx = new List<int>();
            for (int i = 0; i < oldBitArray.Length; i++)
            {
                if (!oldBitArray[i].Equals(curBitArray[i])) diffIdx.Add(i);
            }
            return diffIdx.ToArray();
        }

        public bool GetBitValue(int bitIndex)
        {
            // bitIndex must be 0 to 31. BitArray builds a new array from IntValue on each call.
            return BitArray[bitIndex];
        }

        public BitArray BitArray
        {
            get { return new BitArray(new[] { IntValue }); }
        }

        public override byte[] Encode
        {
            get
            {
                if (IsAscii) return EncodeAscii();
                if (Point.Equals(1)) return Encode1Point();
                return Encode2Point();
            }
        }

        public override string ToString()
        {
            return string.Format("[{0}] [{1:d2}] {2,-20} [{3}] {4}", DspAddr, Point, Name, Value, LogKind());
        }

        public override string DspAddr
        {
            get
            {
                // Hex-addressed devices show "x" and four hex digits (26 gives "x001A"); others
                // show five decimal digits ("00026").
                var isHexType = ((MizDevice)Device).HexAddrType;
                return string.Format("{0}{1}{2}", Device, isHexType ? "x" : string.Empty, isHexType ? Address.ToString("X4") : Address.ToString("D5"));
            }
        }
    }
}
