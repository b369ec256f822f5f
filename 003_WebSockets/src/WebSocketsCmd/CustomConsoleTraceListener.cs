/*
 * Writes trace events to the console with a local timestamp, any UTC offset and the managed thread
 * id, showing errors and critical events in red and warnings in yellow. The plain-message overload
 * sends its text through the formatted overload with a "{0}" format, so braces in the message
 * print literally. Write and WriteLine pass text straight to the console.
 */
using System.Diagnostics;
using System;

namespace WebSocketsCmd
{
    public class CustomConsoleTraceListener : TraceListener
    {
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Throws FormatException when the format refers to more arguments than args holds.
            string message = string.Format(format, args);

            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            string sign = (offset < TimeSpan.Zero ? "-" : "+");

            // Omitted when local time equals UTC. With a two-hour eastern offset, sign is "+" and
            // the text is " (UTC+02:00:00)".
            string utcOffset = (offset.TotalHours == 0 ? 
                string.Empty : 
                string.Format(" (UTC{0}{1})", sign, offset));

            string time = string.Format("[{0}{1}]", DateTime.Now, utcOffset);

            string fullMessage = string.Format("{0} Thread {1}: {2}", time, System.Threading.Thread.CurrentThread.ManagedThreadId, message);

            // Each colored line is followed by ResetColor, so later console output goes back to
            // the default color.
            if ((eventType == TraceEventType.Error ||
                eventType == TraceEventType.Critical))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(fullMessage);
                Console.ResetColor();
            }
            else if (eventType == TraceEventType.Warning)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(fullMessage);
                Console.ResetColor();
            }
            else
            {
                Console.WriteLine(fullMessage);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Passing the message as the only argument to "{0}" keeps braces inside it from being
            // read as placeholders.
            this.TraceEvent(eventCache, source, eventType, id, "{0}", new object[] { message });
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
