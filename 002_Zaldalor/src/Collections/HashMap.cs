/*
 * Wraps a Dictionary<K,V> behind IDictionary<K,V> and forwards each member to an inner map created
 * with a starting capacity of 256 or a given capacity. Add(K, V), ContainsKey, Remove(K), Clear
 * and Count run under one private lock object. Add replaces the value of a key that already exists
 * instead of rejecting it. The index helpers at the end walk Keys or Values to the n-th entry, so
 * a key and a value read with the same index belong to one entry while the map is unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zaldalor.Utils;

namespace Zaldalor.Collections
{
    /// <summary>
    /// Dictionary에서 상속받지 않고 Facade Class로 Wrapping
    /// </summary>
    /// <typeparam name="K"></typeparam>
    /// <typeparam name="V"></typeparam>
    [Serializable]
    public class HashMap<K, V> : IDictionary<K, V>
    {
        /// <summary>
        /// Inner map that holds every entry; each member of the class reads or changes it directly.
        /// </summary>
        private Dictionary<K, V> hm;

        /// <summary>
        /// Starts with room for 256 entries, so the map does not resize while it fills up to that
        /// size.
        /// </summary>
        public HashMap()
        {
            hm = new Dictionary<K, V>(256);
        }

        public HashMap(int capacity)
        {
            hm = new Dictionary<K, V>(capacity);
        }

        #region IDictionary<K,V> 멤버

        /// <summary>
        /// Guards the inner map for Add(K, V), ContainsKey, Remove(K), Clear and Count.
        /// </summary>
        private readonly object lock1 = new object();

        public void Add(K key, V value)
        {
            lock (lock1)
            {
                // 기존 키가 있으면 수정한다.
                if (hm.ContainsKey(key))
                {
                    // Removing the key first lets the following Dictionary.Add succeed, because
                    // Dictionary.Add rejects a key that is already present. Both steps sit inside
                    // one lock, so no other locked call sees the key missing between them.
                    hm.Remove(key);
                }
                hm.Add(key, value);
            }
        }

        /// <summary>
        /// True when Count is zero; it reads Count and so takes the lock.
        /// </summary>
        public Boolean Empty { get { return Count.Equals(0); } }

        public bool ContainsKey(K key)
        {
            lock (lock1)
            {
                return hm.ContainsKey(key);
            }
        }

        public ICollection<K> Keys
        {
            get
            {
                return hm.Keys;
            }
        }

        public bool Remove(K key)
        {
            lock (lock1)
            {
                return hm.Remove(key);
            }
        }

        public bool TryGetValue(K key, out V value)
        {
            return hm.TryGetValue(key, out value);
        }

        public ICollection<V> Values
        {
            get { return hm.Values; }
        }

        public V this[K key]
        {
            get
            {
                return hm[key];
            }
            set
            {
                hm[key] = value;
            }
        }

        #endregion

        #region ICollection<KeyValuePair<K,V>> 멤버
        /// <summary>
        /// Routes through Add(K, V), so a pair whose key is already present replaces the stored
        /// value.
        /// </summary>
        public void Add(KeyValuePair<K, V> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Removes all items from the System.Collections.Generic.IDictionary`2.
        /// </summary>
        public void Clear()
        {
            lock (lock1)
            {
                hm.Clear();
            }
        }

        public bool Contains(KeyValuePair<K, V> item)
        {
            return hm.ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<K, V>>)hm).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// 엘리먼트수를 얻는다.
        /// </summary>
        public int Count
        {
            get
            {
                lock (lock1)
                {
                    return hm.Count;
                }
            }
        }

        /// <summary>
        /// ReadOnly인지를 판단한다. 항상 FALSE
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<K, V> item)
        {
            return hm.Remove(item.Key);
        }

        #endregion

        #region IEnumerable<KeyValuePair<K,V>> 멤버
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            return hm.GetEnumerator();
        }
        #endregion

        #region IEnumerable 멤버

        IEnumerator IEnumerable.GetEnumerator()
        {
            return hm.GetEnumerator();
        }
        #endregion

        #region API
        /// <summary>
        /// Key는 모르고 Index만 아는 상태에서 Value 가져오기.
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public V GetIdxValue(int idx)
        {
            Assert.IsTrue(idx < Count, "Index more than count");
            // Counts along Values in enumeration order until the position equals idx, so idx 2
            // returns the third value. A negative idx never matches and ends with default(V).
            int count = 0;
            foreach (V val in Values)
            {
                if (count.Equals(idx))
                {
                    return val;
                }
                ++count;
            }
            return default(V);
        }

        /// <summary>
        /// Value는 모르고 Index만 아는 상태에서 Key 가져오기.
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public K GetIdxKey(int idx)
        {
            Assert.IsTrue(idx < Count, "Index More Than Count");
            // Same walk as GetIdxValue, but over Keys. Keys and Values enumerate the inner map in
            // the same order, so GetIdxKey(i) and GetIdxValue(i) give the key and value of one
            // entry.
            int count = 0;
            foreach (K key in Keys)
            {
                if (count.Equals(idx))
                {
                    return key;
                }
                ++count;
            }
            return default(K);
        }
        #endregion
    }
}
