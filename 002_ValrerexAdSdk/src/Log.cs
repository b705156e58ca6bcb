/*
 * Logger for one component. It puts the component name in front of each line and writes it to the
 * console, filtered by a single level that every instance shares.
 */
namespace Valrerex.AdSdk
{
    internal class Log
    {
        private string mPrefix;

        private void Print(LogLevel level, string format, params object[] args)
        {
            LogLevel globalLogLevel = LogLevel;
            // Messages at the Disabled level are never printed. Any message whose level compares
            // greater than the shared LogLevel is dropped.
            if (level == LogLevel.Disabled || level > globalLogLevel)
                return;
            // Callers also pass ready-made text, which may hold braces, with no arguments.
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            System.Console.WriteLine(mPrefix + ": " + text);
        }

        /// <summary>
        /// Because this is static, setting it from any provider changes the filtering for every
        /// logger.
        /// </summary>
        internal static LogLevel LogLevel { get; set; }

        internal Log(string prefix)
        {
            mPrefix = prefix;
        }

        internal void Debug(string format, params object[] args)
        {
            Print(LogLevel.Debug, format, args);
        }

        internal void Info(string format, params object[] args)
        {
            Print(LogLevel.Info, format, args);
        }

        internal void Error(string format, params object[] args)
        {
            Print(LogLevel.Error, format, args);
        }
    }
}
