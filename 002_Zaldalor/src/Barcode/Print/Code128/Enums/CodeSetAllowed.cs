namespace Zaldalor.Barcode.Print.Code128.Enums
{
    /// <summary>
    /// The sets a character can be written in: control characters only in A, lower case and
    /// DEL only in B, the rest in either.
    /// </summary>
    public enum CodeSetAllowed
    {
        CodeA,
        CodeB,
        All
    }
}
