/*
 * Holds five strings, each behind a get/set property that stores and returns its backing field
 * unchanged, with no checks or conversion, so callers fill the values in after construction.
 */
namespace WebSocketsCmd.Server
{
    public class SignerParameters
    {
        /// <summary>
        /// These backing fields are read and written only through the matching properties below.
        /// </summary>
        private string jsArrValue;
        private string typeValue;
        private string serialValue;
        private string clearPinValue;
        private string sigOptionsValue;

        public string jsArr
        {
            get
            {
                return jsArrValue;
            }
            set
            {
                jsArrValue = value;
            }
        }

        public string type
        {
            get
            {
                return typeValue;
            }
            set
            {
                typeValue = value;
            }
        }

        public string serial
        {
            get
            {
                return serialValue;
            }
            set
            {
                serialValue = value;
            }
        }

        /// <summary>
        /// clearPIN keeps whatever string it is given, including null or empty, exactly as passed.
        /// </summary>
        public string clearPIN
        {
            get
            {
                return clearPinValue;
            }
            set
            {
                clearPinValue = value;
            }
        }

        public string sigOptions
        {
            get
            {
                return sigOptionsValue;
            }
            set
            {
                sigOptionsValue = value;
            }
        }

        /// <summary>
        /// The constructor assigns nothing, so every property reads null until it is set.
        /// </summary>
        public SignerParameters()
        {
        }
    }

}
