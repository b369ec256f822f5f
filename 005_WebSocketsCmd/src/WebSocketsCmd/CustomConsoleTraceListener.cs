using System;
using System.Diagnostics;
using System.Threading;

namespace WebSocketsCmd
{
    public class CustomConsoleTraceListener : TraceListener
    {
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType,
            int id, string format, params object[] args)
        {
            string msg = string.Format(format, args);

            TimeSpan currentTZOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            string sign = currentTZOffset < TimeSpan.Zero ? "-" : "+";
            string postfix = currentTZOffset.TotalHours == 0 ? string.Empty : $"({sign}{currentTZOffset})";

            string fullMsg = $"{DateTime.Now}{postfix} thread:{Thread.CurrentThread.ManagedThreadId} {msg}";

            switch (eventType)
            {
                case TraceEventType.Critical:
                case TraceEventType.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(fullMsg);
                    Console.ResetColor();
                    break;
                case TraceEventType.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(fullMsg);
                    Console.ResetColor();
                    break;
                default:
                    Console.WriteLine(fullMsg);
                    break;
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string message)
        {
            TraceEvent(eventCache, source, eventType, id, "{0}", new object[] { message });
        }

        public override void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public override void Write(string message)
        {
            Console.Write(message);
        }
    }
}
