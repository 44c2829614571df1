// Replacement for the logging library net.Yw.cmlog.log (not to be had here): one console line a call, with time and class.
using System;

namespace net.Yw.cmlog.log
{
    public class Log
    {
        private readonly string name;

        public Log(Type type)
        {
            name = type.Name;
        }

        public void debug(string message, params object[] args)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} DEBUG {1} - {2}", DateTime.Now, name, args.Length > 0 ? string.Format(message, args) : message);
        }
    }

    public static class LogFactory
    {
        public static Log getLog<T>(Type type)
        {
            return new Log(type);
        }
    }
}
