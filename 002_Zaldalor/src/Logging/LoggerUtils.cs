/*
 * Static helpers over the default log4net repository, fetched anew on each use through
 * LogManager.GetRepository: they test whether a logger exists, get or create one, set its level
 * and return the root.
 */
using System;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Core;
using log4net;

namespace Zaldalor.Logging
{
    internal static class LoggerUtils
    {
        public static bool HasLogger(string loggerName)
        {
            ILoggerRepository repo = Repository;
            return null != repo.Exists(loggerName);
        }

        public static log4net.Repository.Hierarchy.Logger GetLogger(String loggerName)
        {
            ILoggerRepository repo = Repository;
            // log4net creates the logger if it does not exist; the as cast yields null for a
            // logger of another type.
            return repo.GetLogger(loggerName) as log4net.Repository.Hierarchy.Logger;
        }

        public static void ChangeLevel(log4net.Repository.Hierarchy.Logger logger, Level level)
        {
            logger.Level = level;
        }


        static ILoggerRepository Repository
        {
            get
            {
                return LogManager.GetRepository();
            }
        }

        public static log4net.Repository.Hierarchy.Logger RootLogger
        {
            get
            {
                // Throws InvalidCastException when the default repository is not a Hierarchy.
                Hierarchy repo = (Hierarchy)Repository;
                return repo.Root;
            }
        }
    }
}
