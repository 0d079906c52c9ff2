using System;

namespace Zaldalor.SECSFlow.Model
{
    /// <summary>
    /// Serializable pair linking an alias to a format value; both start empty, never null.
    /// </summary>
    [Serializable]
    public class AliasFormatValueModel
    {
        public string AliasValue { get; set; }
        public string Value { get; set; }
        public AliasFormatValueModel()
        {
            AliasValue = string.Empty;
            Value = string.Empty;
        }
    }
}
