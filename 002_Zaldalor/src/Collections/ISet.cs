using System.Collections.Generic;

namespace Zaldalor.Collections
{
    public interface ISet<T>
    {
        bool Add(T o);
        bool Remove(T o);
        bool HasValue(T o);
        void Clear();
        ICollection<T> Values { get; }
        bool Empty { get; }
        int Count { get; }
    }
}
