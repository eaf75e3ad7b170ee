/*
 * Three immutable EventArgs payloads that CLSWrapper raises: a severity and message for log
 * events, a single status code for the three status events, and a type code with a stats string
 * for collected statistics. Values are set only in the constructors.
 */
using System;

namespace LSWrapperLibrary
{
    public class CustomArgs : EventArgs
    {
        public CustomArgs(int severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public int Severity { get; private set; }
        public string Message { get; private set; }
    }

    public class CustomStatusArgs : EventArgs
    {
        public CustomStatusArgs(int status)
        {
            Status = status;
        }
        public int Status { get; private set; }
    }

    public class CustomStatsArgs : EventArgs
    {
        public CustomStatsArgs(int type, string stats)
        {
            this.Type = type;
            this.Stats = stats;
        }

        public int Type { get; private set; }
        public string Stats { get; private set; }
    }
}
