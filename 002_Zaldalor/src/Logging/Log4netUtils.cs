/*
 * Runs log4net setup at run time against the default repository. BasicConfig loads an empty
 * <log4net/> configuration and sets a repository threshold. Later calls look up loggers by name,
 * change their levels, and attach or detach appenders on a named logger or on the root. Every call
 * goes through LogManager.GetRepository(), so all of them act on the one repository it returns.
 * The appender searches end in Assert.Fail when nothing matches.
 */
using System;
using System.Xml;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Zaldalor.Utils;

namespace Zaldalor.Logging
{

    /// <summary>
    /// AssemblyInfo에 포함되지 않으며 Application에서 해당Repository 선언이 필수
    /// log4net.Config.XmlConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly())); //상단에 1회 설정으로 사용하면됨
    /// </summary>
    [Obsolete("Use LogUtils")]
    public static class Log4netUtils
    {
        public static void BasicConfig()
        {
            BasicConfig(Level.Info);
        }

        public static void BasicConfig(Level level)
        {
            XmlDocument doc = new XmlDocument();
            
            // An empty log4net element configures no loggers or appenders, so the threshold set
            // below is the only setting applied.
            doc.LoadXml("<log4net/>");
            log4net.Config.XmlConfigurator.Configure(doc.DocumentElement); 

            // The threshold filters events for the whole repository ahead of any logger level:
            // with Level.Info, Debug events are dropped even from a logger set to Debug.
            GetRepository().Threshold = level;            
        }


        public static void ChangeLogLevel(string loggerName, Level level)
        {
            // The repository's GetLogger creates a logger that does not exist yet, so naming an
            // unknown logger creates it with this level.
            GetLogger(loggerName).Level = level;
        }

        public static void ChangeLogLevel(Level level)
        {
            // Loggers without a level of their own inherit the root's level.
            GetRootLogger().Level = level;
        }

        /// <summary>로거이름의 존재여부 확인</summary>
        public static bool HasLogger(string loggerName)
        {
            return LoggerUtils.HasLogger(loggerName);
        }

        /// <summary>에펜더 참조를 공유하는 로거 추가하기 (존재여부 확인)</summary>
        /// <param name="loggerName">로거이름</param>
        /// <param name="appender">에펜더 이름</param>
        public static void AddNewLogger(string loggerName, FileAppender appender)
        {
            AddNewLogger(loggerName, appender, false);
        }

        /// <summary>에펜더 참조를 공유하는 로거 추가하기</summary>
        /// <param name="loggerName">로거이름</param>
        /// <param name="appender">에펜더 이름</param>
        public static void AddNewLogger(string loggerName, FileAppender appender, bool additivity)
        {
            // When HasLogger reports the name as present, nothing changes, so an existing logger
            // keeps its appenders and additivity.
            if (HasLogger(loggerName))
            {
                return;
            }

            // Any appender already attached under the same name is detached and closed before the
            // given one is added.
            RemoveAppender(GetLogger(loggerName), appender.Name);
            AddAppender(loggerName, appender);
            // With additivity false, events stop at this logger and do not also reach the root's
            // appenders; the two-argument overload passes false.
            GetLogger(loggerName).Additivity = additivity;
        }

        public static log4net.Repository.Hierarchy.Logger GetLogger(string loggerName)
        {
            var rep = GetRepository();
            // The as-cast yields null if the repository hands back a logger of another type.
            return rep.GetLogger(loggerName) as log4net.Repository.Hierarchy.Logger;
        }

        public static log4net.Repository.Hierarchy.Logger GetRootLogger()
        {
            // The direct cast throws InvalidCastException if the default repository is not a
            // Hierarchy.
            Hierarchy h = (Hierarchy) (GetRepository());
            return h.Root;
        }

        public static void AddAppender(string loggerName, IAppender appender)
        {
            AddAppender(GetLogger(loggerName), appender);
        }

        public static void AddAppender(log4net.Repository.Hierarchy.Logger logger, IAppender appender)
        {
            // The appender is activated before it is attached, so its options, such as the file
            // path, are set up before the first event arrives.
            if (appender is IOptionHandler)
            {
                (appender as IOptionHandler).ActivateOptions(); //File Path 초기화
            }
            logger.AddAppender(appender);
        }

        public static void AddAppender(IAppender appender)
        {
            AddAppender(GetRootLogger(), appender);
        }

        public static void RemoveAppender(string appenderName)
        {
            RemoveAppender(GetRootLogger(), appenderName);
        }

        public static void RemoveAppender(log4net.Repository.Hierarchy.Logger logger, string appenderName)
        {            
            try
            {
                // An unknown name makes RemoveAppender return null, and the Close call then
                // throws; the empty catch turns this into a silent no-op.
                IAppender ap = logger.RemoveAppender(appenderName);
                ap.Close();                                
            }
            catch(Exception)
            {
            }
        }

        private static ILoggerRepository GetRepository()
        {
            return log4net.LogManager.GetRepository();
        }
        
        public static IAppender GetAppender(string appenderName)
        {
            var reps = GetRepository();
            foreach (IAppender a in reps.GetAppenders())
            {
                // The comparison is exact and case-sensitive, and the first match in the
                // repository's order wins.
                if (a.Name.Equals(appenderName))
                {
                    return (a);
                }
            }
            // The null return is reached only if Assert.Fail returns instead of throwing.
            Assert.Fail("Not Found '{0}' FileAppender", appenderName);
            return null;
        }

        public static FileAppender GetFileAppender(ILoggerRepository repository)
        {
            foreach (IAppender a in repository.GetAppenders())
            {
                // The is-test also matches subclasses such as RollingFileAppender, and the first
                // one found is returned.
                if (a is FileAppender)
                {
                    return a as FileAppender;
                }
            }
            Assert.Fail("Not Found FileAppender");
            return null;
        }
    }
}
