/*
 * Holds serial port settings built on the System.IO.Ports enums. They start at 9600 baud, 8 data
 * bits, no parity, one stop bit and no handshake, and every property can be overwritten after
 * construction.
 */
using System.IO.Ports;

namespace Zaldalor.IO
{
    public class SpDetail : Foco
    {
        public SpDetail()
        {
            BaudRate = 9600;
            DataBits = 8;
            Parity = Parity.None;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }
        public int BaudRate
        {
            get;
            set;
        }

        public Parity Parity
        {
            get;
            set;
        }
        public StopBits StopBits
        {
            get;
            set;
        }
        public int DataBits
        {
            get;
            set;
        }

        public Handshake Handshake
        {
            get;
            set;
        }
    }
}
