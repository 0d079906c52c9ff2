namespace Zaldalor.PLC.LSIS.Enums
{
    /// <summary>
    /// Texts of the FEnet status codes that a PLC returns in a NAK reply.
    /// </summary>
    public static class LsErrorCode
    {
        public static string GetErrorText(int code)
        {
            switch (code)
            {
                case 0x0001: return "More than 16 blocks in one request";
                case 0x0002: return "Unknown data type";
                case 0x0003: return "Device not supported";
                case 0x0004: return "Device address out of range";
                case 0x0005: return "Data size over the limit";
                default: return string.Format("Unknown error code 0x{0:X4}", code);
            }
        }
    }
}
