/*
 * Forwards log events to log4net, loading log4net settings from the application's "log4net"
 * configuration section when present and mapping each event level to the matching log4net call.
 */
namespace VALMEBEX.BelneLio.Log4Net
{
    public class LogProvider : VALMEBEX.BelneLio.LogProvider
    {
        public LogProvider()
        {
            // Skipping Configure when the section is absent leaves log4net's existing
            // configuration untouched.
            if (System.Configuration.ConfigurationManager.GetSection("log4net") != null)
            {
                log4net.Config.XmlConfigurator.Configure();
            }
        }

        /// <summary>
        /// Static, so every instance shares one logger named after this type.
        /// </summary>
        private static log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(LogProvider));

        protected override void DoLog(LogEvent logEvent)
        {
            // With no default branch, a level outside these five is silently dropped.
            switch (logEvent.Level)
            {
                case LogLevel.Debug:
                    Logger.Debug(logEvent.Message, logEvent.Exception);
                    break;

                case LogLevel.Info:
                    Logger.Info(logEvent.Message, logEvent.Exception);
                    break;

                case LogLevel.Warn:
                    Logger.Warn(logEvent.Message, logEvent.Exception);
                    break;

                case LogLevel.Error:
                    Logger.Error(logEvent.Message, logEvent.Exception);
                    break;

                case LogLevel.Fatal:
                    Logger.Fatal(logEvent.Message, logEvent.Exception);
                    break;
            }
        }
    }
}
