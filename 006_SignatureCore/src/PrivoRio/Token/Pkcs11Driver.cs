/*
 * Holds three values about driver libraries with no logic of its own: a string and two string
 * lists.
 */
using System.Collections.Generic;

namespace PrivoRio.Token
{
    public class Pkcs11Driver
    {
        private string _dllList;
        /// <summary>
        /// Neither list has an initializer, so both stay null until a caller assigns them.
        /// </summary>
        private List<string> _dllListNotPkcs11;
        private List<string> _dllFound;

        public string dllList
        {
            get { return _dllList; }
            set { this._dllList = value; }
        }

        public List<string> dllListNotPkcs11
        {
            get { return _dllListNotPkcs11; }
            set { this._dllListNotPkcs11 = value; }

        }

        public List<string> dllFound
        {
            get { return _dllFound; }
            set { this._dllFound = value; }
        }        
    }
}
