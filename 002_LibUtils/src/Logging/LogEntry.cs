/*
 * Carries one log record (time, severity, source and message) as EventArgs, so it can travel
 * through an event handler. Severity numbers run from 1 for Critical to 7 for Trace.
 */
using System;

namespace LibUtils
{
    public enum Severity
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5,
        Debug = 6,
        Trace = 7,
    }

    public class LogEntry : EventArgs
    {
        public DateTime Time;
        public Severity Severity;
        public string Source;
        public string Message;

        public LogEntry(DateTime time, Severity severity, string source, string message)
        {
            Time = time;
            Severity = severity;
            Source = source;
            Message = message;
        }
    }
}
