/*
 * Runtime variable record, built on Foco, that pairs a name with an untyped value.
 */
using System;
using Zaldalor.SQL;

namespace Zaldalor.WF.Core
{
    /// <summary>
    /// 运行时变量
    /// </summary>
    public class Variable : Foco
    {
        #region Properties

        public String Name
        {
            get;
            set;
        }

        public Object Value
        {
            get;
            set;
        }
        #endregion
    }
}
