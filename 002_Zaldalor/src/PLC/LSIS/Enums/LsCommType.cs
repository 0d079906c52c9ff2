namespace Zaldalor.PLC.LSIS.Enums
{
    /// <summary>
    /// FEnet frame dialects, numbered as CommType.CTValue (GLOFA 1, XGT 2, XGB 3).
    /// </summary>
    public enum LsCommType
    {
        CNET_GLOFA = 1,
        CNET_XGT = 2,
        CNET_XEC = 3,
    }
}
