/*
 * Declares a serializable BitBlock subtype that adds no members.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.FAKE
{
  [Serializable]
  public class FakeBitBlock : BitBlock
  {
  }
}
