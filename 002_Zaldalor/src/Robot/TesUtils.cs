/*
 * Holds fixed command words and single-byte reply codes as constants, and formats the
 * parameterized commands as a verb, a space and comma-separated integers. Every command word here
 * is seven characters long.
 */
namespace Zaldalor.Robot
{
    public static class TesUtils
    {
        public const int BYTE_ERROR = 69;
        public const int BYTE_ACCEPT = 45;
        public const int BYTE_DATA = 42;
        public const int BYTE_COMPLETE = 62;

        //REQ
        public const string INITIAL = "INITIAL";
        public const string SERVO_ON = "SERVOON", SERVO_OFF = "SERVOOF";
        public const string ARM_FOLD = "ARMFOLD", ARM_HOME = "GOREADY";
        public const string REQ_STATUS = "R_RSTAT", REQ_RESET = "R_RESET", REQ_PAUSE = "R_PAUSE", REQ_STOP = "R_RSTOP", REQ_RESUME = "R_RESUM";

        #region COMMAND
        /// <summary>
        /// ArmGet(1, 3, 0) gives "GETFROM 1,3,0"; no ranges are checked, so negative numbers are
        /// formatted as they are.
        /// </summary>
        public static string ArmGet(int station, int slot, int arm_no)
        {
            return string.Format("GETFROM {0},{1},{2}", station, slot, arm_no);
        }
        public static string ArmPut(int station, int slot, int arm_no)
        {
            return string.Format("PUTINTO {0},{1},{2}", station, slot, arm_no);
        }
        #endregion

        public static string Mapping(int station)
        {
            // Mapping(2) gives "MAPSCAN 2".
            return string.Concat("MAPSCAN ", station);
        }

    }
}
