// Stand-in for the vendor's hardware dongle (a USB key read through a Windows DLL). No dongle is
// ever found: ReadDog sets a non-zero RetCode and no data, so License keeps answering "not licensed".
namespace Zaldalor.Dongle
{
    public class HardLock
    {
        /// <summary>The vendor's "no dongle" answer.</summary>
        public const int NO_DONGLE = 1;

        public int RetCode { get; private set; }
        public byte[] DogData { get; private set; }

        public void ReadDog()
        {
            RetCode = NO_DONGLE;
            DogData = new byte[0];
        }
    }

    /// <summary>The 64-bit form of the same dongle; it finds none either.</summary>
    public class HardLock64 : HardLock
    {
    }
}
