/*
 * Drives a barcode reader over a serial port set to 9600 baud, even parity, 7 data bits and one
 * stop bit, with lines ending in a carriage return. Read sends LON, takes one reply line as the
 * barcode, and tries up to RetryCount times, sending LOFF after each attempt.
 */
using System;
using System.IO.Ports;
using Zaldalor.IO;
using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.Barcode.Read {
	public class KeyenceReader : SerialComm {
		static Logger logger = Logger.GetLogger();
		
		public KeyenceReader() {
			BaudRate = 9600;
			Parity = Parity.Even;
			DataBits = 7;
			StopBits = StopBits.One;
		}
		
		public override void Open() {
			NewLine = "\r";
			base.Open();
			Assert.IsTrue(IsOpen, "Open fail:{0}", this);
			logger.I("BarCode '{0}' open success", PortName);
		}
		
		/// must use A sending mode
		public string Read() {
			for (int i = 0; i < RetryCount; i++) {
				try {
					Clean();
					WriteLine("LON");
					var got = ReadLine();
					// A reply of OK or ERROR is not taken as a barcode and starts the next
					// attempt; the finally block still sends LOFF.
					if (got.Equals("OK") || got.Equals("ERROR"))
						continue;
					logger.I("BarCode read success '{0}'", got);
					return got;
				} catch (TimeoutException e) {
					logger.W("{0} {1}", this, e.Message);
				} catch (Exception e) {
					logger.E("{0} {1}", this, e.Message);
				} finally {
					if(IsOpen) 
						WriteLine("LOFF");
				}
			}
			// If RetryCount is zero or less, the loop never runs, so only this LOFF is sent and an
			// empty string is returned.
			WriteLine("LOFF");
			logger.W("{0} read fail", this);
			return string.Empty;
		}
		public void LaserOff() {
			WriteLine("LOFF");
		}
		
		public override string ToString() {
			return string.Format("KeyenceReader {0} Retry:{1}", PortName, RetryCount);
		}
	}
}
