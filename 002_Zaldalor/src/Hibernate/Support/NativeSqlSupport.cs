/*
 * Keeps the old bulk-read names callable by forwarding each to the inherited query overload that
 * takes a row mapper, passing no SQL parameters.
 */
using System;
using System.Collections.Generic;
using Spring.Data.Generic;

namespace Zaldalor.Hibernate.Support
{
    [Obsolete("Use Zaldalor.SQL.NativeSqlSupport")]
    public sealed class NativeSqlSupport : Zaldalor.SQL.NativeSqlSupport
    {
        [Obsolete("Use QueryForObject")]
        public T BulkReadOne<T>(string sql, IRowMapper<T> rowMapper)
        {
            // A string or value-type T skips the mapper and reads column zero.
            return this.QueryForObject<T>(sql, rowMapper);
        }

        [Obsolete("Use QueryForList")]
        public IList<T> BulkReadList<T>(string sql, IRowMapper<T> rowMapper)
        {
            return this.QueryForList<T>(sql, rowMapper);
        }
    }
}
