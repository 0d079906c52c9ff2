/*
 * Empty obsolete subclass of OrderedDictionary that adds no members; using it compiles with a
 * warning.
 */
namespace Zaldalor.Collections
{
    using System;

    [Obsolete("Use Zaldalor.Collections.OrderedDictionary")]
    public class ListOrderedDictionary<TKey, TValue> : OrderedDictionary<TKey, TValue>
    {
    }
}
