/*
 * Holds five settable strings with only an empty constructor, so callers assign each one and any
 * left unset stays null.
 */
namespace WebSocketsCmd.Server
{
   public class SignerParameters
    {
        public string jsArr { get; set; }
        public string type { get; set; }
        public string serial { get; set; }
        public string clearPIN { get; set; }
        public string sigOptions { get; set; }

        public SignerParameters()
        { }

    }
}
