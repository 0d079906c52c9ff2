using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.S7
{
    /// <summary>
    /// One bit of a data block; S7TcpNet writes it by its bit address, byte * 8 + bit.
    /// </summary>
    [Serializable]
    public class S7BitBlock : BitBlock
    {
        public S7BitBlock()
        {
            Device = S7Device.DB;
        }

        public override string DspAddr
        {
            get
            {
                return string.Format("{0}{1:d3},{2:d3}.{3}", Device, Group.DbNo, Address, BitIndex);
            }
        }
    }
}
