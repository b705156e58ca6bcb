/*
 * Sends log calls to a shared ILogConsumer, tagged with a level and with the generic type T as
 * their source. Each level method differs only in the LogLevel it passes.
 */
using DraleRel;

namespace DraleRel
{
    class Logger<T> : IDiagnosticLog
    {
        /// <summary>
        /// The consumer gets typeof(T) on every call, so the logging class is identified without
        /// being put into the values.
        /// </summary>
        private ILogConsumer dst = null;
        public Logger(ILogConsumer dest)
        {
            this.dst = dest;
        }

        public void Debug(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Debug, values);
        }

        public void Error(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Error, values);
        }

        public void Fatal(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Fatal, values);
        }

        public void Info(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Info, values);
        }

        public void Trace(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Trace, values);
        }

        public void Warn(params object[] values) {

            dst.Log(typeof(T), LogLevel.Warn, values);
        }
    }
}
