/*
 * Serializable FINS bit block that adds nothing to BitBlock.
 */
namespace Zaldalor.PLC.FINS {
  using System;
  using Zaldalor.PLC.Model;
  using Zaldalor.Utils;

  [Serializable]
  public class FinsBitBlock : BitBlock {
  }
}
