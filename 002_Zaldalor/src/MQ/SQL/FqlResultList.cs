/*
 * Extends Fql with a serializable list of query results of type T.
 */
using System.Collections.Generic;

namespace Zaldalor.MQ.SQL
{
    [System.Serializable]
    public class FqlResultList<T>: Fql
    {
        public IList<T> QueryList { get; set; }
    }
}
