/*
 * Holds command strings and reply markers for a robot text protocol, plus helpers that format
 * transfer and mapping commands from stage and slot numbers.
 */
using System;

namespace Zaldalor.Robot
{
  /// <summary>
  /// CyberRobotic Robot 
  /// </summary>
  public static class CyLapUtils
  {
    public const String ACK = "-";

    public const String NAK = "ERR";

    public const String COMP = ">";

    public const String INIT = "INITIAL";

    /// <summary>
    /// SERVO_ON and SERVO_OFF are private, so no caller outside this class can use them.
    /// </summary>
    private const String SERVO_ON = "SERVOON";

    private const String SERVO_OFF = "SERVOOF";

    public const String HOME = "GOREADY";

    /// <returns>R_RSTAT[44byte]</returns>
    public const String STATUS = "R_RSTAT";

    public const String RESET = "R_RESET";

    public const String STOP = "R_RSTOP";

    public static String Get(int stage, int slot)
    {
      return Get(stage, slot, true);
    }

    public static String Get(int stage, int slot, bool low )
    {
      // The third field is 1 when low is true and 2 otherwise; Get(2, 5) gives "GETFROM 2,5,1".
      return String.Format("GETFROM {0},{1},{2}", stage, slot, low ? 1 : 2);
    }

    public static String Put(int stage, int slot)
    {
      return Put(stage, slot, true);
    }

    public static String Put(int stage, int slot, bool low )
    {
      return String.Format("PUTINTO {0},{1},{2}", stage, slot, low ? 1 : 2);
    }

    /// <returns>MAPSCAN rt[0||1:xxxxxxx...]</returns>
    public static String Mapping(int stage)
    {
      // Mapping(3) gives "MAPSCAN 3".
      return "MAPSCAN " + stage;
    }

  }
}
