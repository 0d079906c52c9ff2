/*
 * Modbus group whose bit or word kind follows its Device when one is set. It is capped at 2000
 * points for bits and 125 for words, the standard Modbus per-request limits, and creates Modbus
 * word and bit block types for its entries.
 */
using System;
using Zaldalor.Utils;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Modbus.Model
{
    [Serializable]
    public class MbGroup : Group
    {
        private const int MAX_BIT_POINT = 2000;
        private const int MAX_WORD_POINT = 125;

        /// <summary>
        /// Nullable; ToString prints -1 when no value is set.
        /// </summary>
        public int? UnitNo { get; set; }
        public override bool IsBit
        {
            get
            {
                // Without a Device, the base class decides.
                if (Device != null)
                {
                    return Device.IsBit;
                }

                return base.IsBit;
            }
        }


        internal override int MaxPointSize
        {
            get
            {
                int n = 0;
                if (IsBit)
                {
                    n = MAX_BIT_POINT;
                }
                else
                {
                    n = MAX_WORD_POINT;
                }

                Assert.IsTrue(n > 0, "MaxPointSize is 0");
                return n;
            }
        }



        protected override WordBlock NewWordInstance
        {
            get { return new MbWordBlock(); }
        }
        protected override BitBlock NewBitInstance
        {
            get { return new MbBitBlock(); }
        }
        public override string ToString()
        {
            return string.Format("[{0}] [{1}][{2}:{3}] UnitNo[{4}]", 
                Name.PadRight(8),
                IsBit ? "B" : "W",
                Device,
                FromAddress,
                UnitNo.HasValue ? UnitNo.Value : -1);
        }
    }
}
