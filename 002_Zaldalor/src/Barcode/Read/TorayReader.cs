/*
 * Drives a serial barcode reader at 9600 baud, 8 data bits, no parity, one stop bit and no
 * handshake. Read clears both port buffers, sends a fixed read command and collects the reply up
 * to a carriage return. A reply starting with "R" is treated as a NAK and retried; any other reply
 * has its framing cut off and the text is returned. Timeouts and other exceptions are logged and
 * retried too, up to RetryCount attempts, after which Read returns an empty string.
 */
using System;
using System.IO.Ports;
using Zaldalor.Logging;
using Zaldalor.Utils;
using Zaldalor.IO;

namespace Zaldalor.Barcode.Read
{
    public class TorayReader : SerialComm
    {
        private static Logger logger = Logger.GetLogger();

        public TorayReader()
        {
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        public override void Open()
        {
            this.NewLine = "\r";
            base.Open();
            Assert.IsTrue(IsOpen, "{0} open fail", this);
            logger.I("{0} open success", PortName);
        }

        /// <summary>read bcr string</summary>
        public string Read()
        {
            for (int curr_retry = 0; curr_retry < RetryCount; curr_retry++)
            {
                try
                {
                    long t = SwUtils.T;
                    byte[] readCmd = new byte[] { 0x1b, 0x50, 0x00, 0xff, 0xd };

                    // Discarding leftover bytes first keeps a late reply from an earlier attempt
                    // from being taken as this attempt's reply.
                    this.Clean();
                    this.Write(readCmd);
                    byte[] bs = this.ReadUntil(0xd); // '\r' = 13

                    logger.I("{0} {1}'s curr_retry:'{2}' data:{3}",
                         SwUtils.F(t),
                         this,
                         curr_retry,
                         HexaUtils.ToString(bs));

                    string str = CharsetUtils.Change(bs);
                    string ackNak = str.Substring(0, 1);

                    if (ackNak.Equals("R"))
                    {
                        logger.W("Nak received:{0}", str);
                        if (bs[1] == 0x11)
                        {
                            logger.W("2D decode error");
                        }
                        continue;// goto retry
                    }

                    // success
                    int len = str.Length - 1 - 2 - 1;
                    // ReadUntil has already dropped the CR. len then skips the three leading
                    // characters and the last one, so a 10-character reply yields the 6 characters
                    // at index 3 to 8.
                    string res = str.Substring(3, len);
                    logger.I("{0} success '{1}'", this, res);
                    return res;
                }
                catch (TimeoutException e)
                {
                    logger.W("{0} {1}", this, e.Message);
                    continue; // goto retry
                }
                catch (Exception e)
                {
                    logger.E("{0} {1}", this, e);
                    continue; // goto retry
                }
            }

            logger.W("{0} Read Fail", this);
            return string.Empty;// retry fail
        }//func Read



        public override string ToString()
        {
            return string.Format("TorayReader {0} Retry:{1}", this.PortName, this.RetryCount);
        }


    }
}
