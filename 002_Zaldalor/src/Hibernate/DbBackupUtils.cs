/*
 * Exports or imports every IHibernateDao held by a Spring context to or from one folder, by
 * calling each DAO's own _export or _import. A DAO that throws is logged, and the rest still run.
 */
using System;
using Zaldalor.FileSystem;
using Zaldalor.Logging;
using Spring.Context;

namespace Zaldalor.Hibernate {

    public static class DbBackupUtils {

        static Logger logger = Logger.GetLogger();

        public static void Export(IApplicationContext ctx, String dir) {
            // Export creates the folder first; Import does not.
            FileUtils.CreateFolder(dir, false);
            var daos = ctx.GetObjectsOfType(typeof(IHibernateDao));
            foreach (System.Collections.DictionaryEntry en in daos) {
                try {
                    var dao = (IHibernateDao)en.Value;
                    dao._export(dir);
                } catch (Exception e) { logger.E(e); }
            }
        }

        public static void Import(IApplicationContext ctx, String dir) {
            var daos = ctx.GetObjectsOfType(typeof(IHibernateDao));
            foreach (System.Collections.DictionaryEntry en in daos) {
                try {
                    var dao = (IHibernateDao)en.Value;
                    dao._import(dir);
                } catch (Exception e) { logger.E(e); }
            }
        }

    }
}
