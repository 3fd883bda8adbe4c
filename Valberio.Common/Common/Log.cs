/*
 * Provides a process-wide log whose Write hands the format and arguments to Added subscribers
 * unformatted, leaving the formatting to GetMessage on the event args.
 */
using System;

namespace Valberio.Common
{
    public class Log
    {
        private static Log defaultLog;
        public event EventHandler<LogEventArgs> Added = delegate { };
        
        static Log()
        {
            defaultLog = new Log();
        }
        
        public static Log Default
        {
            get { return defaultLog; }
        }

        public void Write(string format, params object[] args)
        {
            // Nothing is stored; with no subscribers, the message goes only to the empty default
            // handler.
            Added(this, new LogEventArgs(format, args));
        }
    }
    
    public class LogEventArgs : EventArgs
    {
        private string format;
        private object[] args;	// contain many arguments
        
        public LogEventArgs(string format, params	object[] args)
        {
            this.format = format;
            this.args = args;
        }
        
        public string Format { get { return format; } }
        public object[] Args { get { return args; } }

        public string GetMessage()
        {
            // Throws FormatException if the placeholders in format refer to more args than were
            // given.
            return string.Format(format, args);
        }
    }
}
