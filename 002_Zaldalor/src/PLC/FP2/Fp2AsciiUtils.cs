/*
 * Converts between binary word bytes and ASCII hex text, applying pair and four-byte reversals on
 * both sides. Encode and Decode undo each other: bytes 0x12 0x34 become the text "1234" and back.
 * Both methods reverse parts of the array they are given in place.
 */
using Zaldalor.Utils;
using System;

namespace Zaldalor.PLC.FP2
{
        /// <summary>
        /// Utilities class for fp Ascii mode.
        /// </summary>
    static class Fp2AsciiUtils
    {
        /// <summary>
        /// Decoding in 16 bits.
        /// </summary>
        /// <param name="org">original</param>
        /// <returns>byte array</returns>
        internal static byte[] DecodeAsciiModeWord( byte[] org )
        {
            // Two hex characters make each output byte. For "1234", the pair swaps give "2143",
            // the four-character reversal gives "3412", parsing gives 0x34 0x12, and the final
            // swap returns 0x12 0x34.
            int len = org.Length / 2;

            for (int idx = 0; idx < len; idx++) {
                Array.Reverse( org, idx * 2, 2 );
            }

            for (int idx = 0; idx < len / 2; idx++) {
                Array.Reverse( org, idx * 4, 4 );
            }

            byte[] ret = new byte[ len ];
            for (int i = 0; i < ret.Length; i++) {
                byte[] tmp = new byte[ 2 ];
                Array.Copy( org, i * 2, tmp, 0, 2 );

                string tmpStr = CharsetUtils.Change(tmp);
                // Each character pair must be hex digits, or Int32.Parse throws FormatException.
                ret [i] = (Byte)Int32.Parse( tmpStr, System.Globalization.NumberStyles.HexNumber );
            }
            for (int idx = 0; idx < ret.Length / 2; idx++) {
                Array.Reverse( ret, idx * 2, 2 );
            }
            return ret;
        }

        /// <summary>
        /// Encoding in 16 bits.
        /// </summary>
        /// <param name="org">original in binary</param>
        /// <returns>encoded hex</returns>
        internal static byte[] EncodeAsciiModeWord( byte[] org )
        {
            // For 0x12 0x34, the bytes are swapped to 0x34 0x12 and written as "3412"; the pair
            // swaps give "4321" and the four-character reversal gives "1234".
            byte[] ret = new byte[ org.Length * 2 ];

            for (int idx = 0; idx < org.Length / 2; idx++) {
                Array.Reverse( org, idx * 2, 2 );
            }

            for (int i = 0; i < org.Length; i++) {
                byte one = org [i];

                string toHex = one.ToString( "X2" );
                byte[] tmp = CharsetUtils.Change(toHex);
                ret [i * 2] = tmp [0];
                ret [i * 2 + 1] = tmp [1];
            }

            for (int idx = 0; idx < org.Length; idx++) {
                Array.Reverse( ret, idx * 2, 2 );
            }

            for (int idx = 0; idx < org.Length / 2; idx++) {
                Array.Reverse( ret, idx * 4, 4 );
            }


            return ret;
        }
    }
}
