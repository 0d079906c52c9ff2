namespace Zaldalor.Barcode.Print.Code128.Enums
{
    /// <summary>The Code128 character set a symbol value is read in.</summary>
    public enum CodeSet
    {
        CodeA,
        CodeB
    }
}
