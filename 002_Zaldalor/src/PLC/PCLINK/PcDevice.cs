using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.PCLINK
{
    /// <summary>
    /// PC-link device: the D registers, which RSD reads and WSD writes.
    /// </summary>
    [Serializable]
    public class PcDevice : Device
    {
        public static PcDevice D = new PcDevice((byte)'D');

        private PcDevice(byte code)
        {
            this.code = code;
        }

        public override string ToString()
        {
            return ((char)Code).ToString();
        }
    }
}
