// The plug-in's string table (the obfuscator's lost StringResources class), holding only the ids its code uses.
// Each id is an offset in the original string heap (4-byte length, then UTF-16 text), so the gap to the next id gives
// the length: (next - id - 4) / 2. The values are 002's Main.Handle literals, which fit those lengths; where 002 has none,
// the plainest value of that length: "ping"/"pong" (heartbeat), "Sent" (log line), and "/" for the WebSocket path (last id).
namespace StringResources
{
    internal static class StringResources
    {
        /// <summary>
        /// Callers rely on the exact text: the three request keys, "*" as the separator between
        /// result and callback, and "/" as the only accepted WebSocket path. An unknown id returns
        /// null.
        /// </summary>
        public static string GetTrans(int id)
        {
            switch (id)
            {
                case 42494: return "1";
                case 65722: return "*";
                case 66104: return "app";
                case 66352: return "functionID";
                case 66376: return "funcCallback";
                case 66404: return "args";
                case 66416: return "getLastError";
                case 66444: return "ping";
                case 66456: return "pong";
                case 66468: return "Can not parse json"; // 18 characters: 002's "Can not parse json input" cut to fit
                case 66508: return "License not set for: ";
                case 66554: return "SignalReturn:";
                case 66584: return "Plugin version: ";
                case 66620: return "Sent";
                case 66632: return "file:\\";
                case 66648: return "/";
            }
            return null;
        }
    }
}
