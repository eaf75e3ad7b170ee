/*
 * Checks that a log call reaches every registered provider and that each provider keeps only what
 * passes its own level. A file provider at Warn and a log4net provider at Debug get the same
 * debug, warn and error calls. The file is then read back and the log4net memory appender's events
 * are inspected. The default level and the provider list are static, so the finally block puts
 * both back for the other tests.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class LogTests
    {
        [Fact]
        public void ProvidersWriteWhatPassesTheirLevelAndDropTheRest()
        {
            var path = Path.Combine(Path.GetTempPath(), "belnelio-log-" + Guid.NewGuid().ToString("N") + ".log");
            var file = new FileLogProvider(path, LogLevel.Warn);
            var appender = new log4net.Appender.MemoryAppender();
            // The appender is attached to the log4net repository of the assembly holding
            // Log4Net.LogProvider, so that is where the provider's output is looked for below.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Log4Net.LogProvider).Assembly), appender);
            var log4 = new Log4Net.LogProvider { Level = LogLevel.Debug };
            // The default level is saved here because it is static state; the finally block
            // restores it after it is lowered to Debug.
            var level = Log.DefaultLogLevel;
            Log.DefaultLogLevel = LogLevel.Debug;
            Log.RegisterProvider(file);
            Log.RegisterProvider(log4);
            try
            {
                var log = Log.GetLogger(typeof(LogTests));
                log.Debug("debug line");
                log.Warn("warn line");
                log.Error("error line", new InvalidOperationException("boom"));
                // Flushed while both providers are still registered, before they are removed and
                // the file is opened.
                Log.Flush();
            }
            finally
            {
                Log.UnregisterProvider(file);
                Log.UnregisterProvider(log4);
                Log.DefaultLogLevel = level;
            }

            string text;
            // FileShare.ReadWrite lets the file open even if another handle to it is still open
            // for writing.
            using (var reader = new StreamReader(new System.IO.FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                text = reader.ReadToEnd();
            }
            Assert.DoesNotContain("debug line", text);
            Assert.Contains("warn line", text);
            Assert.Contains("error line", text);
            // "boom" is only in the exception's message, so this shows the exception is written
            // along with the error line.
            Assert.Contains("boom", text);

            var events = appender.GetEvents().Select(e => e.RenderedMessage).ToArray();
            // Unlike the Warn-level file, the Debug-level log4net provider must have kept the
            // debug line.
            Assert.Contains("debug line", events);
            Assert.Contains("error line", events);
        }
    }
}
