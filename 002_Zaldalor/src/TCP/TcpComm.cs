/*
 * Holds the settings for one TCP connection and sets its defaults in the constructor. T5Adj and
 * T6Adj scale small timer values up to seconds.
 */
using Zaldalor.Utils;

namespace Zaldalor.TCP
{
    public class TcpComm : Foco
    {
        public bool Active { get; set; }
        public string Ip { get; set; }
        public int PortNo { get; set; }
        public int RollCnt { get; set; }
        public int RetryCnt { get; set; }
        public int T5 { private get; set; }
        public int T6 { private get; set; }

        /// <summary>
        /// A value of 50 or less is taken as seconds and multiplied by ConstUtils.ONE_SECOND; a
        /// larger one is used as is. The default 5 becomes 5 * ONE_SECOND, and 3000 stays 3000.
        /// </summary>
        internal int T5Adj
        {
            get
            {
                if (T5 <= 50)
                {
                    return T5 * ConstUtils.ONE_SECOND;
                }
                return T5;
            }
        }

        internal int T6Adj
        {
            get
            {
                if (T6 <= 50)
                {
                    return T6 * ConstUtils.ONE_SECOND;
                }
                return T6;
            }
        }

        public TcpComm()
        {
            T5 = 5;
            T6 = 10;
            RollCnt = 1;
            Ip = ConstUtils.IP_LOCAL_HOST;
            // int.MaxValue leaves the retry count effectively unbounded.
            RetryCnt = int.MaxValue;
            Active = true;
        }
    }
}
