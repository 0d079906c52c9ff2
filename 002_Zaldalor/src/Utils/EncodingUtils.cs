/*
 * Empty obsolete subclass of CharsetUtils that adds no members; using it compiles with a warning.
 */
namespace Zaldalor.Utils
{
    using System;

    [Obsolete("Use CharSetUtils")]
    public class EncodingUtils : CharsetUtils
    {
    }
}
