/*
 * Makes a new byte array with the same bytes as the source; an empty source gives a new empty
 * array.
 */
using System;

namespace Zaldalor.MQ {
    internal static class MQUtils {
        public static byte[] ArrayCopy(byte[] src) {
            int len = src.Length;
            if (len.Equals(0)) {
                return new byte[0];
            }
            byte[] r = new byte[len];
            Array.Copy(src, r, len);
            return r;
        }
    }
}
