/*
 * An EIP-namespace BitBlock that adds nothing to its base.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.EIP.Model
{
    [Serializable]
    public class EipBitBlock : BitBlock
    {
        public EipBitBlock() { }
    }
}
