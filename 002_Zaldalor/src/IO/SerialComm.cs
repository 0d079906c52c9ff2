/*
 * Wraps a SerialPort, held in H, with asserted byte-level reads and writes, and serves as a base
 * class for device readers. Port settings are pass-through properties, and Open and Close go
 * straight to the port. Every read or write first asserts that the port is open. Int and short
 * writes turn values into fixed-size byte arrays, reversed for big-endian order, and all writes
 * end in Write(params byte[]). Reads pull single bytes under the port's read timeout, so a silent
 * device surfaces as a TimeoutException from SerialPort.
 */
using System;
using System.Linq;
using System.Text;
using Zaldalor.Utils;
using System.IO.Ports;
using Zaldalor.Logging;

namespace Zaldalor.IO
{
    public class SerialComm
    {
        private static Logger logger = Logger.GetLogger();

        /// <summary>
        /// Defaults to 3. Nothing in this class reads it; subclasses use it as their attempt count.
        /// </summary>
        public int RetryCount { get; set; }
        public SerialPort H { get; set; }

        public SerialComm()
        {
            RetryCount = 3;
            this.H = new SerialPort();
            // ReadByte gives up after ReadTimeout and throws TimeoutException, which ReadBytes and
            // ReadUntil pass on to their caller.
            this.H.WriteTimeout = 5000;
            this.H.ReadTimeout = ConstUtils.ONE_SECOND;
        }

        public bool IsOpen
        {
            get { return this.H.IsOpen; }
        }

        public int ReadTimeout
        {
            get { return this.H.ReadTimeout; }
            set
            {
                // Zero is rejected; pass -1 (SerialPort.InfiniteTimeout) to wait without limit, as
                // the assert message says.
                Assert.AreNotEqual(0, value, "Use infinite -1");
                this.H.ReadTimeout = value;
            }
        }

        public string NewLine
        {
            get { return this.H.NewLine; }
            set { this.H.NewLine = value; }
        }

        public string PortName
        {
            get { return this.H.PortName; }
            set { this.H.PortName = value; }
        }

        public bool DiscardNull
        {
            get { return this.H.DiscardNull; }
            set { this.H.DiscardNull = value; }
        }

        public int BaudRate
        {
            get { return this.H.BaudRate; }
            set { this.H.BaudRate = value; }
        }

        public Parity Parity
        {
            get { return this.H.Parity; }
            set { this.H.Parity = value; }
        }

        public int DataBits
        {
            get { return this.H.DataBits; }
            set { this.H.DataBits = value; }
        }

        public StopBits StopBits
        {
            get { return this.H.StopBits; }
            set { this.H.StopBits = value; }
        }
        public Handshake Handshake
        {
            get { return this.H.Handshake; }
            set { this.H.Handshake = value; }
        }

        /// <summary>
        /// Virtual, so a subclass can set values such as NewLine before calling base.Open.
        /// </summary>
        public virtual void Open()
        {
            this.H.Open();
        }

        public virtual void Close()
        {
            this.H.Close();
        }
        /// <summary>close not throw exception</summary>
        public void QuietClose()
        {
            try
            {
                this.Close();
            }
            catch (Exception e)
            {
                // Any exception from Close, including one from an override, is logged and not
                // rethrown.
                logger.E(e);
            }
        }

        public bool IsReadDataExist
        {
            get { return H.BytesToRead > 0; }
        }

        /// <summary>
        /// just dispose not close
        /// </summary>
        public void Dispose()
        {
            this.H.Dispose();
        }

        /// <summary>clean in and out buffer</summary>
        public virtual void Clean()
        {
            // Drops unread input and unsent output. Readers call it before sending a command so
            // that stale bytes are not taken as the reply.
            this.CleanIn();
            CleanOut();
        }

        /// <summary>clean incoming buffer</summary>
        public void CleanIn()
        {
            this.H.DiscardInBuffer();
        }

        /// <summary>clean outgoing buffer</summary>
        public void CleanOut()
        {
            this.H.DiscardOutBuffer();
        }


        #region WriteXxx
        /// <summary>LittleEndian 4</summary>
        public void WriteLeInt(int i)
        {
            // BitConverter.GetBytes returns host byte order (see BitConverter.IsLittleEndian); the
            // Be variants reverse that same array.
            byte[] bs = BitConverter.GetBytes(i);
            this.Write(bs);
        }


        /// <summary>LittleEndian 2</summary>
        public void WriteLeShort(int i)
        {
            // Values outside the short range fail here instead of wrapping in the cast, where
            // 40000 would become -25536.
            bool isRangeIn = NumUtils.RangeCheck(i, short.MinValue, short.MaxValue);
            Assert.IsTrue(isRangeIn, "Out of range:{0}", i);
            short s = (short)i;
            byte[] bs = BitConverter.GetBytes(s);
            this.Write(bs);
        }


        /// <summary>BigEndian 4</summary>
        public void WriteBeInt(int i)
        {
            byte[] bs = BitConverter.GetBytes(i);
            Array.Reverse(bs);
            this.Write(bs);
        }


        /// <summary>BigEndian 2</summary>
        public void WriteBeShort(int i)
        {
            bool isRangeIn = NumUtils.RangeCheck(i, short.MinValue, short.MaxValue);
            Assert.IsTrue(isRangeIn, "Out of range:{0}", i);
            short s = (short)i;
            byte[] bs = BitConverter.GetBytes(s);
            Array.Reverse(bs);
            this.Write(bs);
        }



        #endregion
        #region ReadXxx
        /// <summary>BigEndian 2</summary>
        public int ReadBeShort()
        {
            // Reversing makes the first received byte the high byte. On a little-endian host, 0x01
            // 0x02 reads as 0x0102 = 258, and 0xFF 0xFF reads as -1.
            byte[] bs = this.ReadBytes(2);
            Array.Reverse(bs);
            return BitConverter.ToInt16(bs, 0);
        }

        /// <summary>BigEndian 2</summary>
        public int ReadBeUshort()
        {
            // Unsigned variant: 0xFF 0xFF gives 65535, which still fits the int return type.
            byte[] bs = this.ReadBytes(2);
            Array.Reverse(bs);
            return BitConverter.ToUInt16(bs, 0);
        }

        /// <summary>BigEndian 4</summary>
        public int ReadBeInt()
        {
            byte[] bs = this.ReadBytes(4);
            Array.Reverse(bs);
            return BitConverter.ToInt32(bs, 0);
        }


        /// <summary>LittleEndian 2</summary>
        public int ReadLeShort()
        {
            byte[] bs = this.ReadBytes(2);
            return BitConverter.ToInt16(bs, 0);
        }

        /// <summary>LittleEndian 4</summary>
        public int ReadLeInt()
        {
            byte[] bs = this.ReadBytes(4);
            return BitConverter.ToInt32(bs, 0);
        }

        /// <summary>read ascii</summary>
        public string ReadAscii(int size)
        {
            return ReadAscii(size, Encoding.ASCII);
        }


        /// <summary>read ascii with encoding</summary>
        public string ReadAscii(int size, Encoding encoding)
        {
            byte[] bs = this.ReadBytes(size);
            return CharsetUtils.Change(bs, encoding);
        }


        /// <summary>read size bytes</summary>
        public byte[] ReadBytes(int size)
        {
            Assert.IsTrue(this.IsOpen, "{0} Not Opened", this.PortName);

            // A size of 0 returns an empty array without reading. If any byte times out, the
            // method throws, and the bytes already read are not returned.
            byte[] bs = new byte[size];
            for (int i = 0; i < size; i++)
            {
                bs[i] = (byte)this.H.ReadByte();
            }

            return bs;
        }


        /// <summary>read until byte</summary>
        public byte[] ReadUntil(byte b)
        {
            // Returns the bytes before the first b; b itself is consumed but left out, so
            // 'A','B',13 with b = 13 yields 'A','B'. Only b, or an exception from Read1Byte such
            // as a timeout, ends the loop.
            MemoryBuffer mb = new MemoryBuffer(256);

            while (true)
            {
                byte one = (byte)this.Read1Byte();
                if (b.Equals(one))
                {
                    break;
                }
                mb.Append(one);
            }

            return mb.ToBytes;
        }






        #endregion
        #region Write
        /// <summary>write string</summary>
        public void Write(string s)
        {
            byte[] bs = CharsetUtils.Change(s);
            this.Write(bs);
        }


        /// <summary>write 1 byte</summary>
        public void Write(int i)
        {
            // Only 0 to 255 pass, so the byte cast cannot truncate; 256 fails here instead of
            // being sent as 0.
            bool isRangeIn = NumUtils.RangeCheck(i, 0, 255);
            Assert.IsTrue(isRangeIn, "arg 0~255:{0}", i);
            byte b = (byte)i;
            this.Write(new byte[] { b });
        }


        /// <summary>write one or more byte</summary>
        public virtual void Write(params byte[] bs)
        {
            // Every typed write ends here. These checks reject a null array, an empty array or a
            // closed port before anything is sent.
            Assert.NotNull(bs, "Illegal argument bs is null");
            Assert.IsTrue(bs.Length > 0, "Illegal argument bs length 0");
            Assert.IsTrue(this.IsOpen, "{0} Not Opened", this.PortName);

            this.H.Write(bs, 0, bs.Length);
        }
        #endregion

        #region SerialPort Member
        public void WriteLine(string s)
        {
            Assert.IsTrue(this.IsOpen, "{0} Not Opened", this.PortName);

            // SerialPort.WriteLine appends the NewLine string, which subclasses may set, for
            // example to CR.
            H.WriteLine(s);
        }

        public string ReadLine()
        {
            Assert.IsTrue(this.IsOpen, "{0} Not Opened", this.PortName);

            // Blocks until NewLine arrives or the read timeout throws; the terminator is not part
            // of the returned string.
            return H.ReadLine();
        }


        public int Read1Byte()
        {
            Assert.IsTrue(this.IsOpen, "{0} Not Opened", this.PortName);

            return H.ReadByte();
        }


        #endregion
    }
}
