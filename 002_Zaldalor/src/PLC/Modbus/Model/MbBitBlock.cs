using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Modbus.Model
{
    /// <summary>
    /// One coil or discrete input; a coil is written as FF00 (on) or 0000 (off).
    /// </summary>
    [Serializable]
    public class MbBitBlock : BitBlock
    {
    }
}
