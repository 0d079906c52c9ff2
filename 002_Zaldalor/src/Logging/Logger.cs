using System;
using System.Diagnostics;
using log4net;

namespace Zaldalor.Logging
{
    /// <summary>
    /// Per-class logger over log4net. Text given with no arguments is logged as is.
    /// </summary>
    public class Logger
    {
        private readonly ILog log;

        private Logger(Type type)
        {
            log = LogManager.GetLogger(type);
        }

        /// <summary>A logger named after the class that calls it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Logger GetLogger()
        {
            Type type = new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(Logger);
            return new Logger(type);
        }

        public bool IsDE
        {
            get { return log.IsDebugEnabled; }
        }

        public void D(string format, params object[] args) { if (log.IsDebugEnabled) log.Debug(Text(format, args)); }
        public void I(string format, params object[] args) { if (log.IsInfoEnabled) log.Info(Text(format, args)); }
        public void W(string format, params object[] args) { if (log.IsWarnEnabled) log.Warn(Text(format, args)); }
        public void E(string format, params object[] args) { if (log.IsErrorEnabled) log.Error(Text(format, args)); }
        public void I(object o) { log.Info(o); }
        public void W(object o) { log.Warn(o); }
        public void E(object o) { log.Error(o); }

        private static string Text(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
