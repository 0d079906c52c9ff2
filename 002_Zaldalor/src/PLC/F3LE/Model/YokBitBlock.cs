/*
 * Serializable BitBlock subtype that adds only an explicit empty constructor.
 */
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.F3LE.Model
{
    [System.Serializable]
    public class YokBitBlock: BitBlock
    {
        public YokBitBlock()
        {
        }
    }
}
