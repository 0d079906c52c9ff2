/*
 * Maps a format type code, taken from an XML element name, to a new code-generating item object;
 * ListCode and MessageCode call it once per child node while building their trees.
 */
using System;

namespace Zaldalor.SECSFlow.Codegen
{
    class CodeFactory
    {
        /// <summary>
        /// Any code not listed, such as "a" or "I16", falls back to AsciiCode rather than failing,
        /// so unknown elements are still read as ASCII items.
        /// </summary>
        public static Zaldalor.SECSFlow.Core.Object.IFormat NewInstance(string type)
        {
            // Matching is exact and case-sensitive; a null type throws before any comparison
            // succeeds.
            if (type.Equals("A")) return new AsciiCode();
            else if (type.Equals("L")) return new ListCode();
            else if (type.Equals("BOOLEAN")) return new BooleanCode();
            else if (type.Equals("B")) return new BinaryCode();
            else if (type.Equals("I1")) return new Int1Code();
            else if (type.Equals("I2")) return new Int2Code();
            else if (type.Equals("I4")) return new Int4Code();
            else if (type.Equals("I8")) return new Int8Code();
            else if (type.Equals("U1")) return new Uint1Code();
            else if (type.Equals("U2")) return new Uint2Code();
            else if (type.Equals("U4")) return new Uint4Code();
            else if (type.Equals("U8")) return new Uint8Code();
            else if (type.Equals("F4")) return new Float4Code();
            else if (type.Equals("F8")) return new Float8Code();
            else return new AsciiCode();
        }
    }
}
