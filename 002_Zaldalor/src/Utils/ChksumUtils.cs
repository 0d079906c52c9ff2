/*
 * Computes table-driven CRC-8 and CRC-16 checksums. A GenTable method builds a 256-entry table
 * from a polynomial once, and the matching Crc method then processes the data with one table
 * lookup per byte. The 16-bit pair works least significant bit first from a start value the caller
 * chooses. The 8-bit pair works most significant bit first from zero.
 */
using System;

namespace Zaldalor.Utils
{

    /// <summary>
    /// Checksum을 계산합니다.
    /// </summary>
    public class ChksumUtils
    {
        /// <summary>
        /// 16bits -> 0xA001
        /// </summary>
        public const UInt16 POLY_16_IBM = 0xA001;

        public static ushort Crc16IBM(UInt16[] table, int initCrcV, byte[] bs)
        {
            // The start value is cut to 16 bits, so 0x1FFFF becomes 0xFFFF.
            UInt16 crc16V = (UInt16)initCrcV;
            for (int i = 0; i < bs.Length; ++i)
            {
                // The low byte of crc XOR the data byte selects the entry; the high byte shifts
                // down and is XORed with that entry.
                var idx = (UInt16)(crc16V ^ bs[i]); // Extract index
                crc16V = (UInt16)((crc16V >> 8) ^ table[idx & 0xff]);
            }
            return crc16V;
        }

        public static byte Crc8(byte[] table, byte[] bs)
        {
            // Starts at 0 and applies no final XOR. The index crc ^ b stays within 0 to 255, so
            // the table must have 256 entries.
            byte crc8V = 0;
            foreach (byte b in bs)
            {
                crc8V = table[crc8V ^ b];
            }
            return crc8V;
        }

        /// <summary>
        /// PolyValue ( 2^8 = 256) 
        /// </summary>
        /// <param name="poly"></param>
        /// <returns></returns>
        public static byte[] Crc8GenTable(int poly)
        {
            byte[] table = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int next = i;
                for (int j = 0; j < 8; j++)
                {
                    if ((next & 0x80) != 0)
                    {
                        // next can exceed 8 bits here, and the later cast to byte keeps only the
                        // low 8. With poly 0x07, i = 1 reaches 0x80 after seven shifts; the eighth
                        // gives 0x100 ^ 0x07, so table[1] becomes 0x07.
                        next = (next << 1) ^ poly;
                    }
                    else
                    {
                        next <<= 1;
                    }
                }
                table[i] = (byte)next;
            }
            return table;
        }

        /// <remarks>자릿수 낮은 0x8001을 사용하거나, 0xA001을 사용함. MSB ~ LSB 순서 방향 바꿔가면서...</remarks>
        /// <param name="poly">초기값 (0x8005)</param>
        public static UInt16[] Crc16GenTable(int poly)
        {
            UInt16[] table = new UInt16[256];
            const int BITS_PER_BYTE = 8;
            for (UInt16 i = 0; i < table.Length; i++)
            {
                UInt16 next = 0, cur = i;
                for (byte j = 0; j < BITS_PER_BYTE; j++)
                {
                    // Bits of i are fed in least significant bit first and compared with next's
                    // low bit. When they differ, next shifts right and is XORed with the
                    // polynomial, so the table expects the bit-reversed form such as POLY_16_IBM.
                    if (((next ^ cur) & 0x0001) != 0)
                        next = (UInt16)((next >> 1) ^ poly);
                    else
                        next >>= 1;

                    cur >>= 1;
                }
                table[i] = next;
            }
            return table;
        }
    }
}
