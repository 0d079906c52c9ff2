/*
 * Turns a string into Code 128 symbol values: a start code picked from the first two characters,
 * then the per-character codes from Code128Code, a modulo-103 weighted checksum and a stop code.
 * All of it is built once in the constructor.
 */
using System.Collections;
using System.Collections.Generic;
using Zaldalor.Barcode.Print.Code128.Enums;
using Zaldalor.Utils;

namespace Zaldalor.Barcode.Print.Code128
{
    class Code128Content
    {
        private int[] mCodeList; 

        public Code128Content(string asciiData)
        {
            mCodeList = StringToCode128(asciiData);
        }

        public int[] Codes
        {
            get
            {
                return mCodeList;
            }
        }

        private int[] StringToCode128(string asciiData)
        {
            byte[] sbin = CharsetUtils.Change(asciiData);
            CodeSetAllowed codeSetAllowed = sbin.Length > 0 ? Code128Code.CodesetAllowedForChar(sbin[0]) : CodeSetAllowed.All;
            CodeSetAllowed codeSetAllowed2 = sbin.Length > 1 ? Code128Code.CodesetAllowedForChar(sbin[1]) : CodeSetAllowed.All;

            CodeSet currSet = GetBestStartSet(codeSetAllowed, codeSetAllowed2);
            ArrayList list = new ArrayList(sbin.Length + 3);

            list.Add(Code128Code.StartCodeForCodeSet(currSet));
            for (int i = 0; i < sbin.Length; i++)
            {
                int c = sbin[i];
                // The next byte, or -1 after the last one, goes to CodesForChar; currSet is passed
                // by ref, so a set switch made there carries into later characters.
                int nextChar = sbin.Length > i + 1 ? sbin[i + 1] : -1;
                list.AddRange(Code128Code.CodesForChar(c, nextChar, ref currSet));
            }

            // The start code has weight 1 and each later code is weighted by its list position.
            // Start 100 followed by codes 10 and 20 gives 100+10+40=150, and 150 % 103 = 47.
            int checksum = (int)list[0];
            for (int i = 1; i < list.Count; ++i)
            {
                checksum += i * (int)list[i];
            }
            list.Add(checksum % 103); 
            list.Add(Code128Code.StopCode());
            return list.ToArray(typeof(int)) as int[];
        }


        /// <summary>
        /// Scores the first two characters, +1 for each that is A-only and -1 for each that is
        /// B-only. Only a positive total gives Code A, so a tie or empty input starts in Code B.
        /// </summary>
        private CodeSet GetBestStartSet(CodeSetAllowed allow1, CodeSetAllowed allow2)
        {
            int chars = 0;
            chars += (CodeSetAllowed.CodeA == allow1 ? 1 : 0);
            chars += (allow1 == CodeSetAllowed.CodeB ? -1 : 0);
            chars += (CodeSetAllowed.CodeA == allow2 ? 1 : 0);
            chars += (allow2 == CodeSetAllowed.CodeB ? -1 : 0);
            return chars > 0 ? CodeSet.CodeA : CodeSet.CodeB;
        }
 
    }
}
