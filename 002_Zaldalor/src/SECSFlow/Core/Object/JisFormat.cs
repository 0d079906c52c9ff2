using System;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// SECS-II JIS-8 text. It is handled as the A item is, one byte a character in the
    /// CharSet of AsciiFormat, under its own type code.
    /// </summary>
    [Serializable]
    public class JisFormat : AsciiFormat
    {
        public new const int TYPE = 0x44;

        public JisFormat() : this(string.Empty, string.Empty) { }

        public JisFormat(string name, string value) : base(name, value) { }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "J"; } }
    }
}
