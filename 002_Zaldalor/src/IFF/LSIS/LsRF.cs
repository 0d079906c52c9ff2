using Zaldalor.IO;
using Zaldalor.Utils;

namespace Zaldalor.IFF.LSIS
{
    /// <summary>
    /// Base of the LSIS RF readers: the serial line "COM"+PortNo (9600 8N1) in H, and the
    /// checksum of the sensor packet.
    /// </summary>
    public abstract class LsRF : IffComm
    {
        public SerialComm H { get; private set; }

        public LsRF()
        {
            PortNo = 1;
            H = new SerialComm();
        }

        protected void Open()
        {
            Assert.AreNotEqual(0, this.PortNo, "PortNo Not Set");
            H.PortName = "COM" + PortNo;
            H.Open();
            // Bounds each byte read, in ms, from T6 as adjusted by AdjTimeout.
            H.ReadTimeout = AdjTimeout(this.T6);
        }

        protected void Close()
        {
            H.QuietClose();
        }

        protected void Write(byte[] bs)
        {
            H.Write(bs);
        }

        protected byte[] ReadBytes(int size)
        {
            return H.ReadBytes(size);
        }

        /// <summary>
        /// Appends one byte: the sum of every byte already in the packet, wrapping at 256. The
        /// packet's length byte (its third) counts this checksum byte too.
        /// </summary>
        protected void MakeChecksum(MemoryBuffer pkt)
        {
            byte sum = 0;
            foreach (byte b in pkt.ToBytes) sum += b;
            pkt.Append(sum);
        }
    }
}
