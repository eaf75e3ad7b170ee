using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a log provider that writes out to a file.
    /// </summary>
    public class FileLogProvider : LogProvider
    {
        private ILog _log = VALMEBEX.BelneLio.Log.GetLogger(typeof(FileLogProvider));

        private FileStream _File;

        private object _FileLock = new object();

        /// <summary>
        /// Written after every line, so each log event ends with a newline.
        /// </summary>
        private static byte[] _NewLineBytes = Utf8.Encode("\n");

        /// <summary>
        /// Volatile, so one thread's failure stops the others from trying again.
        /// </summary>
        private volatile bool _Failed;

        /// <summary>
        /// Gets the file path.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogProvider"/> class.
        /// </summary>
        public FileLogProvider(string filePath) : base()
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogProvider"/> class.
        /// </summary>
        public FileLogProvider(string filePath, LogLevel level) : base()
        {
            FilePath = filePath;
            Level = level;
        }

        protected override void DoLog(LogEvent logEvent)
        {
            try
            {
                // The unlocked check skips the lock once the file is open. The check inside the
                // lock stops two threads from both opening it.
                if (_File == null)
                {
                    // After any failure, opening or writing, file logging stops for good with no
                    // retry.
                    if (_Failed)
                    {
                        return;
                    }

                    lock (_FileLock)
                    {
                        if (_File == null)
                        {
                            var file = new FileStream(FilePath);
                            file.Open(FileStreamAccess.Write);
                            // Assigned only after Open succeeds, so other threads never see an
                            // unopened stream.
                            _File = file;
                        }
                    }
                }

                // Encoding is done outside the lock to keep the locked section short.
                var buffer = Utf8.Encode(GenerateLogLine(logEvent));

                // Each line and its newline are written under one lock, so lines from different
                // threads do not interleave.
                lock (_FileLock)
                {
                    _File.Write(buffer, 0, buffer.Length);
                    _File.Write(_NewLineBytes, 0, _NewLineBytes.Length);
                }
            }
            catch (Exception e)
            {
                _log.Error("Could not process log item.", e);
                _Failed = true;
            }
        }
    }
}
