/*
 * Static helpers for ADO.NET: building SQLite and MySQL connection strings, opening and closing a
 * DbConnection, and running one non-query statement. BulkUpdate and Close log exceptions instead
 * of throwing them. BulkUpdate returns -1 when the statement fails.
 */
using System;
using System.Data.Common;
using System.IO;

using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.SQL
{
    public static class SqlUtils
    {
        private static Logger logger = Logger.GetLogger();

        public static string GetConnectionStringSQLite(string path)
        {
            // The SQLite file must already exist; otherwise the assert throws before any string is
            // built.
            Assert.IsTrue(File.Exists(path), "Not Exist SQLite DB File [{0}]", path);
            return string.Format("data source={0}", path);
        }

        public static string GetConnectionStringMySQL(string ip, string dbName, string uid, string passwd)
        {
            return string.Format("server={0};database={1};uid={2};pwd={3};", ip, dbName, uid, passwd);
        }

        public static DbConnection Open(DbConnection dc)
        {
            dc.Open();
            return dc;
        }

        public static int BulkUpdate(DbConnection dc, string sql)
        {
            // Stays -1 if the command throws, so callers can tell a failure apart from zero
            // affected rows.
            int updatedcount = -1;
            try
            {
                long T = SwUtils.T;
                using (DbCommand dcmd = dc.CreateCommand())
                {
                    dcmd.CommandText = sql;
                    updatedcount = dcmd.ExecuteNonQuery(); 
                }

                // Only statements for which SwUtils.Gt reports more than 1000 since T are logged,
                // as warnings.
                if (SwUtils.Gt(T, 1000))
                {
                    logger.W("{0} SqlUtils BulkUpdate [{1}] Count:[{2}]", 
                        SwUtils.F(T), sql, updatedcount); 
                }
            }
            catch (Exception ex)
            {
                logger.E(ex); 
            }
            return updatedcount;
        }

        /// <summary>
        /// A null connection is accepted, and errors from Close are logged rather than thrown.
        /// </summary>
        public static void Close(DbConnection dc)
        {
            try
            {
                if (dc != null)
                {
                    dc.Close();
                }
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
        }
    }
}
