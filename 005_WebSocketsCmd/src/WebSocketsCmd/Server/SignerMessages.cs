namespace WebSocketsCmd.Server
{
    public class DataResponse
    {
        public DataResponse()
        {
        }

        public DataResponse(int code, string data, string type, string error, string serial)
        {
            this.code = code;
            this.data = data;
            this.type = type;
            this.error = error;
            this.serial = serial;
        }

        public int code { get; set; }
        public string data { get; set; }
        public string type { get; set; }
        public string error { get; set; }
        public string serial { get; set; }
    }

    public class ObjData
    {
        public string data { get; set; }
        public string type { get; set; }
        public string sigOptions { get; set; }
    }

    public class SignerParameters
    {
        public string jsArr { get; set; }
        public string type { get; set; }
        public string serial { get; set; }
        public string clearPIN { get; set; }
        public string sigOptions { get; set; }
    }
}
