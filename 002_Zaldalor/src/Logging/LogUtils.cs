using System;
using System.Xml;
using System.IO;
using log4net.Core;
using log4net.Layout;
using log4net.Appender;
using Zaldalor.Utils;
using System.Collections.Specialized;
using System.Reflection;
using log4net.Repository.Hierarchy;
using HLogger = log4net.Repository.Hierarchy.Logger;

namespace Zaldalor.Logging
{
    /// <summary>
    /// Static front end over log4net; logger lookup and appender handling are delegated to
    /// LoggerUtils and AppenderUtils.
    /// </summary>
    public static class LogUtils
    {
        /// <summary>
        /// Root의 로그 수준을 INFO로 설정한다.
        /// 
        /// <example>
        ///  example of application.log4net
        /// <log4net>
        /// <appender name="ConsoleAppender" type="log4net.Appender.ConsoleAppender">
        /// <layout type="log4net.Layout.PatternLayout">
        /// <conversionPattern value="%d{MM-dd HH:mm:ss.fff} %-2.2t [%-5p] %m%n"/>
        /// </layout>
        /// </appender>
        /// 
        /// <appender name="TextBoxTracer" type="TextBoxTracer">
        /// <layout type="log4net.Layout.PatternLayout">
        /// <conversionPattern value="%d{MM-dd HH:mm:ss.fff} %-2.2t [%-5p] %m%n" />
        /// </layout>
        /// </appender>
        /// 
        /// <root>
        /// <level value="DEBUG"/>
        /// <appender-ref ref="ConsoleAppender"/>
        /// <appender-ref ref="TextBoxTracer"/>
        /// </root>
        /// </log4net>
        /// </example>
        /// </summary>
        public static void Configure()
        {
            XmlDocument doc = new XmlDocument();

            // Root level INFO and no appenders, so nothing is written until one is attached, for
            // example with AddAppender.
            string cfg = "<log4net><root><level value='INFO'/></root></log4net>";

            doc.LoadXml( cfg );
            log4net.Config.XmlConfigurator.Configure( doc.DocumentElement );
        }

        /// <summary>
        /// set Log4Net settings
        /// </summary>
        /// <param name="cfgPath">configuration file pathe name</param>
        public static void Configure( string cfgPath )
        {
            // Reads the file once; later edits to it are not picked up.
            Configure( cfgPath, false );
        }

        /// <summary>
        /// set Log4Net settings with watch configuration file .
        /// </summary>
        /// <param name="cfgPath">configuration file pathe name</param>
        /// <param name="watch">if true then watch cfg file</param>
        public static void Configure( string cfgPath, bool watch )
        {
            FileInfo fi = new FileInfo( cfgPath );
            // A missing file fails the assertion before log4net is called.
            Assert.IsTrue( fi.Exists, "Not exist log4net config file {0}", cfgPath );
            if (watch) {
                // ConfigureAndWatch reloads the settings whenever the file changes; Configure
                // reads it only once.
                log4net.Config.XmlConfigurator.ConfigureAndWatch( fi );
            }
            else {
                log4net.Config.XmlConfigurator.Configure( fi );
            }
        }

        /// <summary>
        /// RootLogger
        /// </summary>
        public static HLogger RootLogger {
            get { return LoggerUtils.RootLogger; }
        }

        /// <summary>
        /// Log 전파 중지 여부를 설정
        /// 
        /// <example>
        /// LogUtils.ChangeAdditivity( "NCrawler.PageProcessor.TheaterPermalinkProcessor<Theater>", true );
        /// </example>
        /// </summary>
        /// <param name="loggerName">logger 이름</param>
        /// <param name="bl">true: 전파, false: 중지</param>
        public static void ChangeAdditivity( string loggerName, bool bl )
        {
            // True also sends this logger's events to the appenders of its ancestor loggers,
            // including root; false keeps them at this logger.
            LoggerUtils.GetLogger( loggerName ).Additivity = bl;
        }

        /// <summary>
        /// Console에 로그를 찍는 Appender를 생성한다.
        /// 
        /// <example>
        ///  example of application.log4net
        /// - root에만 Logger가 있을때
        /// <log4net>
        /// <appender name="ConsoleAppender" type="log4net.Appender.ConsoleAppender">
        /// <layout type="log4net.Layout.PatternLayout">
        /// <conversionPattern value="%d{MM-dd HH:mm:ss.fff} %-2.2t [%-5p] %m%n"/>
        /// </layout>
        /// </appender>
        /// <root>
        /// <level value="INFO"/>
        /// <appender-ref ref="ConsoleAppender"/>
        /// </root>
        /// </log4net>
        /// - logger에 Appender를 붙이고 싶을때
        /// <log4net>
        /// <root>
        /// <level value="INFO"/>
        /// </root>
        ///
        /// <logger name="LoggerName">
        /// <level value="INFO"/>
        /// <appender-ref ref="RollingFileAppender"/>
        /// </logger>
        /// </log4net>
        /// </example>
        /// 
        /// 
        /// </summary>
        /// <returns>Appender</returns>
        public static log4net.Appender.IAppender CreateConsoleAppender()
        {
            // Unnamed console appender with an Info threshold.
            return AppenderUtils.CreateConsoleAppender( null, Level.Info );
        }


        /// <summary>
        /// Common.Logging ( Log4Net )  과 log 연동시 필요
        /// 참조 및 실행시에 System.IO.FileNotFoundException 과 FileLoadException 이 발생하므로,
        /// 코드로서 대체해줌
        /// 필요한 DLL: common.logging, common.logging.log4net
        /// </summary>
        public static void CommonLogging()
        {
            // Binds Common.Logging to log4net in code. The assemblies are loaded by name, so
            // without them this call throws FileNotFoundException. The adapter gets an empty
            // property collection.
            NameValueCollection properties = new NameValueCollection();

            var engine = Assembly.Load("Common.Logging");
            var adapter = Assembly.Load("Common.Logging.Log4Net");
            
            System.Type loggerFactoryType = adapter.GetType("Common.Logging.Log4Net.Log4NetLoggerFactoryAdapter");

            object[] constructorArgs = new object[] { properties };

            object loggerFactoryInstance = Activator.CreateInstance(loggerFactoryType, constructorArgs);
            
            Type logManagerType = engine.GetType("Common.Logging.LogManager");
            PropertyInfo adapterProperty = logManagerType.GetProperty("Adapter");
            // Adapter is a static property, so the first argument is ignored and the adapter
            // applies process-wide.
            adapterProperty.SetValue(adapterProperty, loggerFactoryInstance, null);                      
        }

        /// <summary>
        /// Console에 로그를 찍는 Appender를 생성한다.
        /// 
        /// <example>
        ///  example of application.log4net
        /// - root에만 Logger가 있을때
        /// <log4net>
        /// <appender name="ConsoleAppender" type="log4net.Appender.ConsoleAppender">
        /// <layout type="log4net.Layout.PatternLayout">
        /// <conversionPattern value="%d{MM-dd HH:mm:ss.fff} %-2.2t [%-5p] %m%n"/>
        /// </layout>
        /// </appender>
        /// <root>
        /// <level value="INFO"/>
        /// <appender-ref ref="ConsoleAppender"/>
        /// </root>
        /// </log4net>
        /// - logger에 Appender를 붙이고 싶을때
        /// <log4net>
        /// <root>
        /// <level value="INFO"/>
        /// </root>
        ///
        /// <logger name="LoggerName">
        /// <level value="INFO"/>
        /// <appender-ref ref="RollingFileAppender"/>
        /// </logger>
        /// </log4net>
        /// </example>
        /// 
        /// </summary>
        /// <param name="name">Appender 이름</param>
        /// <returns>Appender</returns>
        public static log4net.Appender.IAppender CreateConsoleAppender( string name )
        {
            return AppenderUtils.CreateConsoleAppender( name, Level.Info );
        }

        /// <summary>
        /// Log 출력 수준을 설정한다. 
        /// 
        /// <example>
        /// LogUtils.ChangeLevel( Level.Info );
        /// </example>
        /// </summary>
        /// <param name="level">출력 수준</param>
        public static void ChangeLevel( Level level )
        {
            // Loggers without their own level inherit the root level, so this affects all of them.
            LoggerUtils.ChangeLevel( RootLogger, level );
        }

        /// <summary>
        /// Log 출력 수준을 설정한다. 
        /// 
        /// <example>
        /// LogUtils.ChangeLevel( "NCrawler.PageProcessor.TheaterPermalinkProcessor<Theater>", Level.Info );
        /// </example>
        /// </summary>
        /// <param name="loggerName">logger 이름</param>
        /// <param name="level">출력 수준</param>
        public static void ChangeLevel( string loggerName, Level level )
        {
            LoggerUtils.ChangeLevel( LoggerUtils.GetLogger( loggerName ), level );
        }


        /// <summary>
        /// appender의 출력 수준을 설정한다. 
        /// 
        /// <example>
        /// LogUtils.ChangeThreshold( "TextBoxTracer", Level.Info );
        /// </example>
        /// </summary>
        /// <param name="appenderName">적용시킬 appender 이름</param>
        /// <param name="level">출력 수준</param>
        public static void ChangeThreshold( string appenderName, Level level )
        {
            // Works on the root logger; for an appender attached to a named logger, use the
            // overload that takes loggerName.
            AppenderUtils.ChangeThreshold( RootLogger, appenderName, level );
        }

        /// <summary>
        /// appender의 출력 수준을 설정한다. 
        /// 
        /// <example>
        /// LogUtils.ChangeThreshold( "NCrawler.PageProcessor.TheaterPermalinkProcessor<Theater>", "TextBoxTracer", Level.Info );
        /// </example>
        /// </summary>
        /// <param name="loggerName">logger 이름</param>
        /// <param name="appenderName">적용시킬 appender 이름</param>
        /// <param name="level">출력 수준</param>
        public static void ChangeThreshold( string loggerName, string appenderName, Level level )
        {
            HLogger logger = LoggerUtils.GetLogger( loggerName );

            AppenderUtils.ChangeThreshold( logger, appenderName, level );
        }

        /// <summary>
        /// 로그 Layot을 생성한다.
        /// </summary>
        /// <returns>default layout</returns>
        public static ILayout DefaultLayout {
            // Builds a new layout on each access. Pattern: month-day time with milliseconds,
            // thread name fitted to two characters, level padded to five, message, newline.
            get { return CreateLayout( "%d{MM-dd HH:mm:ss.fff} %-2.2t %-5p %m%n" ); }
        }

        /// <summary>
        /// 로그 Layot을 생성한다.
        /// </summary>
        /// <param name="pattern">지정한 pattern</param>
        /// <returns>ILayout</returns>
        public static ILayout CreateLayout( string pattern )
        {
            return new PatternLayout( pattern );
        }

        /// <summary>
        /// RootLogger에 appender를 붙인다.
        /// 
        /// <example>
        /// LogUtils.AddAppender( appender );
        /// </example>
        /// </summary>
        /// <param name="appender">설정할 appender</param>
        public static void AddAppender( IAppender appender )
        {
            AppenderUtils.AddAppender( RootLogger, appender );
        }

        /// <summary>
        /// 지정된 logger에 appen를 붙인다.
        /// 
        /// <example>
        /// LogUtils.AddAppender("NCrawler.PageProcessor.TheaterPermalinkProcessor<Theater>", appender);
        /// </example>
        /// </summary>
        /// <param name="loggerName">logger 이름</param>
        /// <param name="appender">설정할 appender</param>
        public static void AddAppender( string loggerName, IAppender appender )
        {
            AddAppender( loggerName, appender, true );
        }

        /// <summary>
        /// 지정된 logger에 appen를 붙인다.
        /// 
        /// <example>
        /// LogUtils.AddAppender("NCrawler.PageProcessor.TheaterPermalinkProcessor<Theater>", appender, true);
        /// </example>
        /// </summary>
        /// <param name="loggerName">logger 이름</param>
        /// <param name="appender">설정할 appender</param>
        /// <param name="additivity">log event 전파 설정</param>
        public static void AddAppender( string loggerName, IAppender appender, bool additivity )
        {
            // An unnamed appender takes the logger's name, so it can later be removed by that
            // name.
            if (String.IsNullOrEmpty( appender.Name )) {
                appender.Name = loggerName;
            }
            HLogger logger = LoggerUtils.GetLogger( loggerName );
            // Additivity is set before the appender is attached. The two-argument overload passes
            // true, so events still reach the root appenders as well.
            logger.Additivity = additivity;

            AppenderUtils.AddAppender( logger, appender );
        }

        /// <summary>
        /// RootLogger에서 appender를 제거한다.
        /// 
        /// <example>
        /// LogUtils.RemoveAppender( "TextBoxTracer");
        /// </example>
        /// </summary>
        /// <param name="name">appender</param>
        public static void RemoveAppender( string name )
        {
            // Removes only from the root logger; use the two-argument overload for appenders
            // attached to a named logger.
            AppenderUtils.RemoveAppender( RootLogger, name );
        }

        /// <summary>
        /// 지정된 logger에 appen를 제거한다.
        /// 
        /// <example>
        /// LogUtils.RemoveAppender("NCrawler.PageProcessor.TheaterPermalinkProcessor<Theater>", "TextBoxTracer");
        /// </example>
        /// </summary>
        /// <param name="loggerName">logger 이름</param>
        /// <param name="appenderName">appender</param>
        public static void RemoveAppender( string loggerName, string appenderName )
        {
            HLogger logger = LoggerUtils.GetLogger( loggerName );
            AppenderUtils.RemoveAppender( logger, appenderName );
        }
    }
}
