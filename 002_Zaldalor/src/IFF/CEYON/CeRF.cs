/*
 * Base for one channel-addressed reader type. Read and Write wrap an address and size in an
 * IffObject, pass it to the subclass's Read or Write(IffObject), and hand back the read text or
 * the NoError flag. AdjustChNo may shift ChNo into a second channel range.
 */
using System;

using Zaldalor.Utils;
using Zaldalor.Logging;

namespace Zaldalor.IFF.CEYON
{
    public abstract class CeRF : IffComm
    {
        public int ChNo { get; set; }
        /// <summary>
        /// 2011-07-04 CeRF Comm Chk 내장이므로 실제 필요하지 않아짐.
        /// </summary>
        [Obsolete("Deprecated")]
        public int RetryCnt { get; set; }
        public int ReaderID { get; set; }

        /// <summary>
        /// Defaults: port 1, channel 128, reader ID 1.
        /// </summary>
        public CeRF()
        {
            PortNo = 1;
            ChNo = 128;
            ReaderID = 1;
        }

        protected int AdjustChNo(int i)
        {
            // If NumUtils.RangeCheck rejects ChNo against the bounds 128 and 131, ChNo is returned
            // unchanged. Otherwise it is moved up by 16, so channel 130 becomes 146.
            if (!NumUtils.RangeCheck(ChNo, 128, 131))
                return ChNo;

            return ChNo + 16;
        }

        public string Read(int addr, int size)
        {
            IffObject iffObj = new IffObject() { Addr = addr, Size = size };
            // The subclass's Read fills iffObj.ReadV, which is returned below.
            Read(iffObj);
            return iffObj.ReadV;
        }

        public bool Write(int addr, int size, string v)
        {
            IffObject iffObj = new IffObject() { Addr = addr, Size = size, WriteV = v };
            Write(iffObj);
            return iffObj.NoError;
        }
    }
}
