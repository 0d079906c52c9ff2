/*
 * Helpers that build, look up, reconfigure, attach and detach log4net appenders on a hierarchy
 * logger, finding each appender by its name. Threshold and layout changes apply only when the
 * named appender derives from AppenderSkeleton; for any other appender, or when no appender has
 * that name, they do nothing.
 */
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using HLogger = log4net.Repository.Hierarchy.Logger;

namespace Zaldalor.Logging {
	static class AppenderUtils {

		public static IAppender CreateConsoleAppender(string name, Level level) {
			ConsoleAppender ca = new ConsoleAppender();
			ca.Layout = LogUtils.DefaultLayout;
			ca.Threshold = level;
			ca.Name = name;
			return ca;
		}

		public static IAppender GetAppender(HLogger logger,string name) {
			return logger.GetAppender(name);
		}
		private static bool HasAppender(HLogger logger,string name) {
			return (null != GetAppender(logger,name));
		}

		public static void ChangeThreshold(HLogger logger, string appenderName,Level level) {
			IAppender ia = GetAppender(logger,appenderName);
			if (ia is AppenderSkeleton) {
				//============
				AppenderSkeleton skeleton = ia as AppenderSkeleton;
				skeleton.Threshold = level;
			}
		}

		public static void ChangeLayout(HLogger logger, string appenderName, string pattern) {
			IAppender ia = GetAppender(logger,appenderName);
			if (ia is AppenderSkeleton) {
				AppenderSkeleton skeleton = ia as AppenderSkeleton;
				skeleton.Layout = new log4net.Layout.PatternLayout(pattern);
			}
		}


		/// <summary>
		/// Adding works once per name: if the logger already holds an appender with this name, the
		/// new one is neither activated nor attached. ActivateOptions runs before attaching because
		/// log4net option handlers take effect only after activation.
		/// </summary>
		public static void  AddAppender(HLogger logger, IAppender appender) {
			bool has = HasAppender(logger, appender.Name);
			if (has) return; //Already has
			//------------
			if (appender is log4net.Core.IOptionHandler) {
				(appender as log4net.Core.IOptionHandler).ActivateOptions();
			}
			logger.AddAppender(appender);
		}

		public static void RemoveAppender(HLogger logger, string name) {
			try {
				IAppender a = logger.RemoveAppender(name);
				a.Close();
			} catch (System.Exception ) {
			}
		}
	}
}
