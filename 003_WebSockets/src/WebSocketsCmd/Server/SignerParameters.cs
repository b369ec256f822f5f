using System.Runtime.CompilerServices;

namespace WebSocketsCmd.Server
{
    public class SignerParameters
    {
        private string jsArrValue;
        private string typeValue;
        private string serialValue;
        private string clearPinValue;
        private string sigOptionsValue;

        public string jsArr
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return jsArrValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                jsArrValue = value;
            }
        }

        public string type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return typeValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                typeValue = value;
            }
        }

        public string serial
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return serialValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                serialValue = value;
            }
        }

        public string clearPIN
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return clearPinValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                clearPinValue = value;
            }
        }

        public string sigOptions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return sigOptionsValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                sigOptionsValue = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SignerParameters()
        {
        }
    }

}
