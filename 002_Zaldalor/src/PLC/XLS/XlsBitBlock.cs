/*
 * XlsBlock with a bit index and two flags, AutoOff and MccBitOn, held as plain settable
 * properties.
 */
namespace Zaldalor.PLC.XLS
{
    public class XlsBitBlock : XlsBlock
    {
        public int BitIndex
        {
            get;
            set;
        }

        public bool AutoOff
        {
            get;
            set;
        }

        public bool MccBitOn
        {
            get;
            set;
        }
    }
}
