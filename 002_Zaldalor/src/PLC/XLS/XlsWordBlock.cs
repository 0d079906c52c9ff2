namespace Zaldalor.PLC.XLS
{
    /// <summary>
    /// Word entry of a block definition, read by Group.AddWordBlock.
    /// </summary>
    public class XlsWordBlock : XlsBlock
    {
        public string Format { get; set; }
        public bool Watch { get; set; }
        public int Point { get; set; }
        public int MultipleV { get; set; }
        public string MultipleFormat { get; set; }
    }
}
