/*
 * Abstract base for device links that use ASCII control framing. Subclasses implement Read and may
 * override Write, which does nothing by default. Timer values T5, T6 and T8 are plain settings;
 * AdjTimeout turns a timeout setting into milliseconds.
 */
using Zaldalor.Utils;
using Zaldalor.Logging;

namespace Zaldalor.IFF
{
    public abstract class IffComm
    {
        protected static Logger logger = Logger.GetLogger();

        public int T5 { get; set; }
        public int T6 { get; set; }
        public int T8 { get; set; }

        public int PortNo { get; set; }

        /// <summary>
        /// Standard ASCII control codes: ENQ, STX, ETX, ACK and NAK.
        /// </summary>
        protected const byte ENQ = 0x05;
        protected const byte STX = 0x02;
        protected const byte ETX = 0x03;
        protected const byte ACK = 0x06;
        protected const byte NAK = 0x15;

        public IffComm()
        {
            T6 = 2;
        }

        public virtual void Write(IffObject iff)
        {
        }

        public abstract void Read(IffObject iff);

        protected int AdjTimeout(int i)
        {
            // Values below 1 map to -1, the same value as Timeout.Infinite. Values in the 1–10
            // range count as seconds, so 5 becomes 5000. Larger values pass through unchanged.
            if (i < 1) return -1;
            if (NumUtils.RangeCheck(i, 1, 10)) return i * 1000;
            return i;
        }
    }
}
