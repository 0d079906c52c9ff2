using System;

namespace Zaldalor.SECSFlow.Model
{
    /// <summary>
    /// Serializable pair of an alias name and its value, both initialised to empty strings.
    /// </summary>
    [Serializable]
    public class AliasMessageNameModel
    {
        public string AliasName { get; set; }
        public string Value { get; set; }
        public AliasMessageNameModel()
        {
            AliasName = string.Empty;
            Value = string.Empty;
        }
    }
}
