using Zaldalor.Barcode.Print.Code128.Enums;

namespace Zaldalor.Barcode.Print.Code128
{
    /// <summary>
    /// Code128 symbol values for sets A and B: start and stop codes, the value of each ASCII
    /// character, and the shift or set switch when a character is not in the current set.
    /// </summary>
    static class Code128Code
    {
        public const int SHIFT = 98;
        public const int CODE_A = 101; // switch to A, from B
        public const int CODE_B = 100; // switch to B, from A
        public const int START_A = 103;
        public const int START_B = 104;
        public const int STOP = 106;

        public static int StartCodeForCodeSet(CodeSet cs)
        {
            return cs == CodeSet.CodeA ? START_A : START_B;
        }

        public static int StopCode()
        {
            return STOP;
        }

        /// <summary>0..31 only in A, 96..127 only in B, 32..95 in both.</summary>
        public static CodeSetAllowed CodesetAllowedForChar(int charAscii)
        {
            if (charAscii < 32) return CodeSetAllowed.CodeA;
            if (charAscii >= 96) return CodeSetAllowed.CodeB;
            return CodeSetAllowed.All;
        }

        public static bool CharCompatibleWithCodeset(int charAscii, CodeSet cs)
        {
            CodeSetAllowed allowed = CodesetAllowedForChar(charAscii);
            return allowed == CodeSetAllowed.All
                || (allowed == CodeSetAllowed.CodeA) == (cs == CodeSet.CodeA);
        }

        /// <summary>Set A: 32..95 give 0..63 and 0..31 give 64..95. Set B: 32..127 give 0..95.</summary>
        public static int CodeValueForChar(int charAscii, CodeSet cs)
        {
            if (cs == CodeSet.CodeA && charAscii < 32) return charAscii + 64;
            return charAscii - 32;
        }

        /// <summary>
        /// The values for one character in currSet. A character of the other set is shifted when
        /// the next one fits the current set again (or there is none), else the set is switched
        /// and currSet changes.
        /// </summary>
        public static int[] CodesForChar(int charAscii, int lookAheadAscii, ref CodeSet currSet)
        {
            if (CharCompatibleWithCodeset(charAscii, currSet))
                return new int[] { CodeValueForChar(charAscii, currSet) };

            CodeSet other = currSet == CodeSet.CodeA ? CodeSet.CodeB : CodeSet.CodeA;
            if (lookAheadAscii != -1 && !CharCompatibleWithCodeset(lookAheadAscii, currSet))
            {
                currSet = other;
                return new int[] { other == CodeSet.CodeA ? CODE_A : CODE_B, CodeValueForChar(charAscii, other) };
            }
            return new int[] { SHIFT, CodeValueForChar(charAscii, other) };
        }
    }
}
