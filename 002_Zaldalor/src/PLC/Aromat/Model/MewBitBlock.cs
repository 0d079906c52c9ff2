/*
 * A serializable BitBlock subtype that adds no members of its own.
 */
using System;


using Zaldalor.Utils;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Aromat.Model
{
    [Serializable()]
    public class MewBitBlock : BitBlock
    {
        public MewBitBlock()
        {

        }
    }
}
