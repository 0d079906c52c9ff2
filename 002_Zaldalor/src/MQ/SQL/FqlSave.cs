/*
 * A serializable request that carries an object to save and its target table name, which is empty
 * by default.
 */
using System;

namespace Zaldalor.MQ.SQL
{
    /// <summary>
    /// 保存（创建新记录或更新当前记录）
    /// </summary>
    [Serializable]
    public class FqlSave : Fql
    {
        public object Obj { get; set; }

        public string TableName { get; set; }

        public FqlSave()
        {
            this.TableName = string.Empty;
        }
    }
}
