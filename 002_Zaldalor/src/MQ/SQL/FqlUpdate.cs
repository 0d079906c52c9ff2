/*
 * A serializable request type whose only data is a count of affected rows.
 */
using System;

namespace Zaldalor.MQ.SQL
{
    /// <summary>
    /// 更新数量
    /// </summary>
    [Serializable]
    public class FqlUpdate : Fql
    {
        public int AffectedRowCount { get; set; }
    }
}
