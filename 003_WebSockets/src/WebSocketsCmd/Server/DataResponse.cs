using System.Runtime.CompilerServices;

namespace WebSocketsCmd.Server
{
    public class DataResponse
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataResponse() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataResponse(int code, string data, string type, string error, string serial)
        {
            this.code = code;
            this.data = data;
            this.type = type;
            this.error = error;
            this.serial = serial;
        }
        public int code
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get; [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public string data
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get; [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public string type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get; [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public string error
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get; [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public string serial
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get; [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
    }
}
