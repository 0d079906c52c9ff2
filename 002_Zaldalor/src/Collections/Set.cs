/*
 * Keeps unique items as the keys of an inner dictionary, each mapped to one shared placeholder, so
 * add, remove and lookup are all key operations. SortedSet swaps in a SortedDictionary, so Values
 * comes back in key order.
 */
using System;
using System.Collections.Generic;

namespace Zaldalor.Collections {

  /// <summary>
  /// 本类非线程安全。
  /// </summary>
  [Serializable]
  public class Set<T> : ISet<T> {
    /// <summary>
    /// The same object is stored under every key; only the keys carry meaning.
    /// </summary>
    private static readonly object placeholderObject = new object();
    protected IDictionary<T, object> hash;

    public Set() {
      this.hash = new HashMap<T, object>();
    }

    public Set(int capacity) {
      this.hash = new HashMap<T, object>(capacity);
    }

    public bool Add(T o) {
      // An item already present returns false here, so hash.Add is never reached with a duplicate
      // key.
      if(HasValue(o)) return false;

      hash.Add(o, placeholderObject);
      return true;
    }

    public bool Remove(T o) {
      return hash.Remove(o);
    }

    /// <summary>
    /// 许多情况下，也即判断一个对象的hashcode、然后判断cmp。
    /// 这样非常快，因为他反解析了对于链表的遍历
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public bool HasValue(T o) {
      return hash.ContainsKey(o);
    }

    public void Clear() {
      hash.Clear();
    }

    public ICollection<T> Values {
      get { return hash.Keys; }
    }

    public bool Empty {
      get { return this.Count.Equals(0); }
    }

    public int Count {
      get { return hash.Count; }
    }
  }

  [Serializable]
  public class SortedSet<T> : Set<T> {
    public SortedSet() : base() {
      // The base constructor has already built a HashMap; this replaces it.
      hash = new SortedDictionary<T, object>();
    }
  }
}
