using System;
using System.Collections.Generic;

namespace Zaldalor.MQ.SQL
{
    /// <summary>
    /// A query sent over MQ to the peer that runs SQL: the statement and its arguments go out,
    /// the same object comes back with the result filled in, or with ErrText.
    /// </summary>
    [Serializable]
    public class Fql
    {
        public string SqlStmt { get; set; }
        public List<object> Args { get; private set; }
        public string ErrText { get; set; }
        public bool NoError { get { return string.IsNullOrEmpty(ErrText); } }

        public Fql()
        {
            SqlStmt = string.Empty;
            Args = new List<object>();
        }
    }
}
