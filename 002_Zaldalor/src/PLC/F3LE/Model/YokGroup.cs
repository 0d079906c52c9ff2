/*
 * A Group whose point limit is 256 for bit groups and 64 otherwise. Its factory properties make
 * the base create YokWordBlock and YokBitBlock instances.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.F3LE.Model
{
    [Serializable]
    public class YokGroup : Group
    {
        internal override int MaxPointSize
        {
            get { return (IsBit ? 256 : 64); }
        }

        protected override WordBlock NewWordInstance
        {
            get { return new YokWordBlock(); }
        }

        protected override BitBlock NewBitInstance
        {
            get { return new YokBitBlock(); }
        }
    }
}
