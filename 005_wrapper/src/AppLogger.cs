/*
 * Log provider that forwards each library log event to one registered callback as an integer level
 * and a prefixed message string.
 */
using System;
using VALMEBEX.BelneLio;
namespace VALMEBEX.BelneLio
{
    public class AppLogger : LogProvider
    {
        public AppLogger(VALMEBEX.BelneLio.LogLevel level) : base()
        {
            Level = LogLevel.Debug;
        }

        public event Action<int, string> m_logCallBack;

        protected override void DoLog(VALMEBEX.BelneLio.LogEvent logEvent)
        {
            if (m_logCallBack != null)
            {
                // The level is shifted down by one, and the exception message follows " E:", which
                // stays empty when there is no exception.
                m_logCallBack((int)logEvent.LogLevel - 1, "BelneLio: " + logEvent.Message + " E:" + logEvent.Exception?.Message);
            }
        }

        /// <summary>
        /// Plain assignment replaces any earlier subscriber instead of adding to it.
        /// </summary>
        public void setLoggerHandler(Action<int, string> callback)
        {
            m_logCallBack = callback;
        }
    }
}
