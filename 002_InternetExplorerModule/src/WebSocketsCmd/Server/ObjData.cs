/*
 * Holds three settable strings; the empty constructor leaves each null until it is assigned.
 */
namespace WebSocketsCmd.Server
{
   public class ObjData
    {
        public string data { get; set; }
        public string type { get; set; }
        public string sigOptions { get; set; }

        public ObjData()
        { }
    }
}
