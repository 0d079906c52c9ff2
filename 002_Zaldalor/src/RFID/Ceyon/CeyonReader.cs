/*
 * Base for Ceyon RFID readers that holds the framing control bytes and turns a reader status code
 * into readable text.
 */
using System;

namespace Zaldalor.RFID.Ceyon {
  public abstract class CeyonReader {

    /// <summary>
    /// OK is the status code that GetErrorText labels "No Error".
    /// </summary>
    internal const byte OK = 0x00;

    /// <summary>
    /// ENQ, STX, ETX, ACK and NAK carry their standard ASCII control-code values.
    /// </summary>
    internal const byte ENQ = 0x05;
    internal const byte STX = 0x02;
    internal const byte ETX = 0x03;
    internal const byte ACK = 0x06;
    internal const byte NAK = 0x15; // 21

    /// <summary>
    /// Every code yields text prefixed by its hex value. Codes past 0x2A, such as 0x2B, give
    /// "[0x2B] Unknown code".
    /// </summary>
    public string GetErrorText(byte code) {
      String txt=String.Empty;
      switch (code) {
        case 0x00: txt = "No Error"; break;
        case 0x01: txt = "Unknown Command ID"; break;
        case 0x02: txt = "Not Yet Implemented Command ID"; break;
        case 0x03: txt = "Invalid Destination Address(Device ID)"; break;
        case 0x04: txt = "Invalid System Register Address"; break;
        case 0x05: txt = "Timeout Error"; break;
        case 0x06: txt = "Invalid SLRC Register Address"; break;
        case 0x07: txt = "Out of System Register Address Range"; break;
        case 0x08: txt = "Out of SLRC Register Address Range"; break;
        case 0x09: txt = "Out of RF Channel Number"; break;
        case 0x0A: txt = "Out of Bit Range"; break;
        case 0x0B: txt = "Invalid Bit Value"; break;
        case 0x0C: txt = "Check Sum Error"; break;
        case 0x0D: txt = "Write Command Fail"; break;
        case 0x0E: txt = "Read Command Fail"; break;
        case 0x0F: txt = "Long Data Length (max 32 bytes)"; break;
        case 0x10: txt = "RF Channel Disabled"; break;
        case 0x11: txt = "SLRC Reset Error"; break;
        case 0x12: txt = "SLRC Parallel Bus Error"; break;
        case 0x13: txt = "Max Timeslot Error(max 255)"; break;
        case 0x14: txt = "Not Supported RF Protocol"; break;
        case 0x15: txt = "ICODE Wrong Command Parameter "; break;
        case 0x16: txt = "ICODE Timeout"; break;
        case 0x17: txt = "ICODE No Tag"; break;
        case 0x18: txt = "ICODE CRC Error"; break;
        case 0x19: txt = "ICODE Collision Error"; break;
        case 0x1A: txt = "ICODE SNR Error"; break;
        case 0x1B: txt = "ICODE Count Error"; break;
        // Several codes in this table map to RFU rather than to a named error, so their text
        // carries no cause.
        case 0x1C: txt = "RFU"; break;
        case 0x1D: txt = "ICODE Invalid Quit Value"; break;
        case 0x1E: txt = "ICODE Weak Collision Error"; break;
        case 0x1F: txt = "ICODE Write Fail"; break;
        case 0x20: txt = "ICODE Halt Fail"; break;
        case 0x21: txt = "ICODE Not implemented Error"; break;
        case 0x22: txt = "RFU"; break;
        case 0x23: txt = "RFU"; break;
        case 0x24: txt = "RFU"; break;
        case 0x25: txt = "RFU"; break;
        case 0x26: txt = "RFU"; break;
        case 0x27: txt = "Family Code Mismatch"; break;
        case 0x28: txt = "Application Code Mismatch"; break;
        case 0x29: txt = "ICODE Framing Error"; break;
        case 0x2A: txt = "Carrier Disabled"; break;
        default: txt = "Unknown code"; break;
      }
      // X2 pads to two uppercase hex digits, so code 10 prints as "[0x0A] Out of Bit Range".
      return String.Format("[0x{0:X2}] {1}", code, txt);
    }
  }
}
