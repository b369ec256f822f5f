/*
 * Holds a path, a base64 string and an integer error, which default to null and zero, with a
 * parameterless constructor for creation by property assignment.
 */
namespace WebSocketsCmd.Server
{
    public class PluginFileInfo
    {
        public string path
        {
            get;
            set;
        }

        public string base64
        {
            get;
            set;
        }

        public int error
        {
            get;
            set;
        }

        public PluginFileInfo() { }
    }
}
