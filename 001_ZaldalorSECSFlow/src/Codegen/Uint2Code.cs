using System;

namespace Zaldalor.SECSFlow.Codegen
{
    public class Uint2Code : Zaldalor.SECSFlow.Core.Object.Uint2Format
    {
        /// <summary>
        /// Unnamed items give an empty string; the outline gets nothing from this type.
        /// </summary>
        public override string LogFormat()
        {
            return base.Name.Length > 0 ? string.Format("msg[\"{0}\"].Value", base.Name) : string.Empty;
        }


        public override string TreeString()
        {
            return string.Empty;
        }
    }
}
