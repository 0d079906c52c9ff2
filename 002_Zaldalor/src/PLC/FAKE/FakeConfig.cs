/*
 * A serializable PFConfig subtype that adds no members of its own.
 */
using System;

namespace Zaldalor.PLC.FAKE
{
    [Serializable]
    public class FakeConfig : PFConfig
    {
    }
}
