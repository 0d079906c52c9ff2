using System;
using System.Collections.Generic;

namespace Zaldalor.Collections
{
	/// <summary>
	/// Dictionary which can handle double put.
	/// No exception will be thrown if put key which is already in dictionary.
	/// </summary>
    [Obsolete("Use Zaldalor.Collections.HashMap")]
	 [Serializable()]
	public class QueueDictionary<TKey,TValue> : Dictionary<TKey,TValue>
	{
		/// <summary>
        /// Put without error, remove first if it exists already. 
		/// </summary>
        public void QuietAdd(TKey k, TValue v)
        {
            // Remove then Add, so a duplicate key replaces the old value instead of making
            // Dictionary.Add throw ArgumentException.
            if (base.ContainsKey(k))
            {
                base.Remove(k);
            } // if 
            base.Add(k, v);
        }
	}
}
