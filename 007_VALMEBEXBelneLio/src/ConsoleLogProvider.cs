/*
 * Writes each log event as a single console line built by GenerateLogLine, optionally coloured by
 * level. With Colorize on, the colours are set, the line is written and the colours are reset
 * under one lock, so concurrent calls through this provider cannot mix their colours. Plain lines
 * are written without the lock. Fatal appears white on red, Error red, Warn yellow, Info white,
 * Debug green and Verbose gray, all other levels on black.
 */
namespace VALMEBEX.BelneLio
{
    public class ConsoleLogProvider : LogProvider
    {
        /// <summary>
        /// The lock object is per instance, so two providers writing coloured lines can still
        /// interleave their colour changes.
        /// </summary>
        private object ConsoleLock = new object();
        private bool _Colorize = true;

        public ConsoleLogProvider()
        {
        }

        /// <summary>
        /// Sets the minimum Level. The parameterless constructor leaves whatever default the base
        /// class has.
        /// </summary>
        public ConsoleLogProvider(LogLevel level)
        {
            this.Level = level;
        }

        protected override void DoLog(LogEvent logEvent)
        {
            var value = GenerateLogLine(logEvent);
            if (Colorize)
            {
                lock (ConsoleLock)
                {
                    System.Console.BackgroundColor = GetBackgroundColor(logEvent.Level);
                    System.Console.ForegroundColor = GetForegroundColor(logEvent.Level);
                    System.Console.WriteLine(value);
                    // Resetting restores the console defaults so that later output from other code
                    // is not left coloured.
                    System.Console.ResetColor();
                }
            }
            else
            {
                System.Console.WriteLine(value);
            }
        }

        public bool Colorize
        {
            get { return _Colorize; }
            set { _Colorize = value; }
        }

        /// <summary>
        /// Only Fatal gets a red background, which sets it apart from Error, whose text is red on
        /// black.
        /// </summary>
        private System.ConsoleColor GetBackgroundColor(LogLevel level)
        {
            if (level == LogLevel.Fatal)
            {
                return System.ConsoleColor.Red;
            }
            return System.ConsoleColor.Black;
        }

        private System.ConsoleColor GetForegroundColor(LogLevel level)
        {
            if (level == LogLevel.Verbose)
            {
                return System.ConsoleColor.Gray;
            }
            else if (level == LogLevel.Debug)
            {
                return System.ConsoleColor.Green;
            }
            else if (level == LogLevel.Info)
            {
                return System.ConsoleColor.White;
            }
            else if (level == LogLevel.Warn)
            {
                return System.ConsoleColor.Yellow;
            }
            else if (level == LogLevel.Error)
            {
                return System.ConsoleColor.Red;
            }
            else if (level == LogLevel.Fatal)
            {
                return System.ConsoleColor.White;
            }
            // Any level not matched above falls back to white text.
            return System.ConsoleColor.White;
        }
    }
}
