/*
 * Defines the read and write command codes as fixed two-byte arrays held by singletons with a
 * private constructor.
 */
namespace Zaldalor.PLC.LSIS.Enums
{
    class Command
    {
        internal static Command READ = new Command(new byte[] { (byte)'T', 0x00 });
        internal static Command WRITE = new Command(new byte[] { (byte)'X', 0x00 });

        byte[] codes;
        Command(byte[] codes)
        {
            this.codes = codes;
        }

        /// <summary>
        /// Returns the shared array itself, so any write into it changes the command for every
        /// user.
        /// </summary>
        internal byte[] Codes { get { return codes; } }
    }
}
