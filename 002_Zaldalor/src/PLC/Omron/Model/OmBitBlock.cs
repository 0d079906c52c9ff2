using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Omron.Model
{
    /// <summary>
    /// Omron bit; FINS writes it as one byte (BitBlock.Encode).
    /// </summary>
    [Serializable]
    public class OmBitBlock : BitBlock
    {
    }
}
