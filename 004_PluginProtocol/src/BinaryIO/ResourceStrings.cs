// The pieces Util.cs calls that the obfuscator had generated: a start-up hook and a string table.
// Written in their plainest harmless form: the hooks do nothing, the table holds the one message Util.cs reads.

namespace BinaryIO
{
    partial class EndianBinaryIO
    {
        internal static void Y6woPmxKtt3St3wrSgb(object instance)
        {
        }
    }
}

namespace qid1GCjUKCbpfsVlTG
{
    internal static class Bootstrap
    {
        internal static void BFPW5NozPNv7h()
        {
        }
    }
}

namespace kafH0k7GxlflQInVHl
{
    internal static class ResourceStrings
    {
        internal static string nmqWSTmxkh(int id)
        {
            switch (id)
            {
                case 2516:
                    // ReadExactBytes: the stream ended before {0} bytes could be read
                    return "Unable to read {0} bytes from stream";
                default:
                    return string.Empty;
            }
        }
    }
}
