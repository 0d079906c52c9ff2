/*
 * Holds a named value as a string; IntValue reads it through NumUtils.IntV and stores an assigned
 * integer back as its decimal string.
 */
using System;

using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.BIO
{
  [Serializable]
  public class BioWord
  {
    public string Name            { get; set; }
    public string Value
    {
      get { return v; }
      set { v = value; }
    }
    public int IntValue
    {
      get { return NumUtils.IntV(Value); }
      set { Value = value.ToString(); }
    }
    /// <summary>
    /// Starts as an empty string, so a new word's Value is not null until something assigns null.
    /// </summary>
    string v                      = string.Empty;

    public override string ToString()
    {
      return string.Format("[W] {0,-20} [{1}]", Name, Value);
    }
  }

}
