namespace Zaldalor.Utils
{
    /// <summary>CRC polynomials by name, in the reflected form that ChksumUtils takes.</summary>
    public static class CHKSUM_CRC
    {
        /// <summary>CRC-16 (ANSI/IBM, as Modbus uses it): x^16 + x^15 + x^2 + 1.</summary>
        public const int ANSI = ChksumUtils.POLY_16_IBM;
    }
}
