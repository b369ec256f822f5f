/*
 * Finds a PKCS#11 token on a Windows machine and reads the certificates stored on it. The driver
 * state (configured list, drivers that found a token, files that failed to load as PKCS#11) is
 * held in one Pkcs11Driver object, loaded from a local JSON file in the constructor and written
 * back by SaveDllFound. CheckToken probes candidate drivers in priority order through DetectToken,
 * which records the winning driver and slot in curDllName and curSlotID. Callers then pass those
 * values to GetObjectCerts to read the certificates.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using PrivoRio.Model;
using PrivoRio.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Newtonsoft.Json;

namespace PrivoRio.Token
{
    public class Pkcs11CryptoToken
    {
        /// <summary>
        /// Shared state for every probe and save, serialized whole to the config file; its dllList
        /// is a comma-separated list of driver base names, without the ".dll" suffix.
        /// </summary>
        Pkcs11Driver pkcs11Driver;

        /// <summary>
        /// Fallback for dllList, used by CheckToken when neither the config file nor the
        /// constructor argument supplied one.
        /// </summary>
        private static string defaultPkcs11Driver = "";


        /// <summary>
        /// Base name of the driver that last found a token; set only by a successful DetectToken.
        /// </summary>
        private string _curDllName;
        public string curDllName { get => _curDllName; set => _curDllName = value; }
        /// <summary>
        /// Slot of the first token reported by that driver; it is the slotID to pass to
        /// GetObjectCerts.
        /// </summary>
        private ulong _curSlotID;
        public ulong curSlotID { get => _curSlotID; set => _curSlotID = value; }

        /// <summary>
        /// Builds the driver state from the config file if one exists. A non-empty dllList argument
        /// then replaces whatever list the file held.
        /// </summary>
        public Pkcs11CryptoToken(string dllList )
        {
            // Default instance, kept if the file is missing, empty, unparsable or deserializes to
            // null.
            pkcs11Driver = new Pkcs11Driver();

            byte[] objectJson = PrivoRio.Common.FileUtils.ReadFileToByte(GeneralService.GetFileConfigLocal());
            if (objectJson != null)
            {
                // Encoding.Default is also used when the file is written in SaveDllFound, so the
                // text round-trips with the same encoding.
                string jsonString = Encoding.Default.GetString(objectJson);
                try
                {
                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        Pkcs11Driver tmpPkcs11Driver = JsonConvert.DeserializeObject<Pkcs11Driver>(jsonString);
                        if (tmpPkcs11Driver != null)
                        {
                            pkcs11Driver = tmpPkcs11Driver;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A corrupt config is only logged; construction still succeeds with the
                    // default or partly set driver object.
                    Utils.LOG("DeserializeObject", ex.Message);
                }
            }

            if (!string.IsNullOrEmpty(dllList))
            {
                pkcs11Driver.dllList = dllList;
            }
        }

        /// <summary>
        /// Lấy danh sách các token hiện có trong máy tính
        /// </summary>
        /// <param name="pkcs11Driver"></param>
        /// <returns></returns>
        public static List<TokenInfo> GetListTokenInfo(string pkcs11Driver)
        {
            // Because of the early return in the loop, the list holds at most one TokenInfo, from
            // the first slot reporting a token.
            List<TokenInfo> listToken = new List<TokenInfo>();
            try
            {
                // The name is a base name resolved against the system directory; for example "abc"
                // loads System32\abc.dll.
                using (Pkcs11 pkcs11 = new Pkcs11(Path.Combine(Environment.SystemDirectory, pkcs11Driver + ".dll"), AppType.SingleThreaded))
                {
                    List<Slot> slots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    foreach (Slot slot in slots)
                    {
                        SlotInfo slotInfo = slot.GetSlotInfo();
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            TokenInfo token = slot.GetTokenInfo();
                            listToken.Add(token);
                            return listToken;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return listToken;
        }


        /// <summary>
        /// Lấy về danh sách các chứng chỉ trong Token
        /// </summary>
        /// <param name="pkcs11Driver"></param>
        /// <param name="slotID"></param>
        /// <returns></returns>
        public List<X509Certificate2> GetObjectCerts(string pkcs11Driver, ulong slotID)
        {
            // Certificates parsed before an exception stay in the list, so a failure partway
            // returns a partial result rather than nothing.
            List<X509Certificate2> xList = new List<X509Certificate2>();
            try
            {
                using (Pkcs11 pkcs11 = new Pkcs11(Path.Combine(Environment.SystemDirectory, pkcs11Driver + ".dll"), AppType.SingleThreaded))
                {
                    pkcs11.GetInfo();
                    Utils.LOG(System.Reflection.MethodBase.GetCurrentMethod().Name, "GetObjectCerts pkcs11Driver " + pkcs11Driver);
                    List<Slot> slots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    foreach (Slot slot in slots)
                    {
                        SlotInfo slotInfo = slot.GetSlotInfo();
                        // Only the slot whose ID matches slotID is read, and only if a token is
                        // present in it.
                        if (slotInfo.SlotId == slotID && slotInfo.SlotFlags.TokenPresent)
                        {
                            TokenInfo token = slot.GetTokenInfo();

                            // A read-only public session is enough, because certificates are
                            // searched as public token objects and no login is done.
                            using (Session session = slot.OpenSession(SessionType.ReadOnly))
                            {
                                // Define CKA_CLASS attribute with value CKO_CERTIFICATE
                                List<ObjectAttribute> attributes = new List<ObjectAttribute>();
                                attributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                // CKA_TOKEN true restricts the search to objects stored on the
                                // token, excluding session objects.
                                attributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));

                                session.FindObjectsInit(attributes);
                                // At most 100 handles are taken from a single FindObjects call;
                                // certificates beyond that are not returned.
                                List<ObjectHandle> foundObjects = session.FindObjects(100);
                                session.FindObjectsFinal();
                                foreach (ObjectHandle foundObject in foundObjects)
                                {
                                    List<CKA> ckaAttributes = new List<CKA>() { CKA.CKA_VALUE, CKA.CKA_ID };
                                    // Index 0 is CKA_VALUE, the DER certificate bytes, because it
                                    // is first in the requested list; the CKA_ID value is fetched
                                    // but not used.
                                    ObjectAttribute attrValue = session.GetAttributeValue(foundObject, ckaAttributes)[0];
                                    X509Certificate2 x = new X509Certificate2(attrValue.GetValueAsByteArray());

                                    xList.Add(x);
                                }
                                session.CloseSession();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            return xList;
        }

        /// <summary>
        /// Kiem tra token qua danh sach dll, bo qua cac dll da kiem tra
        /// </summary>
        /// <returns></returns>
        public int DetectTokenByList(string[] dllList, List<string> dllListChecked)
        {
            // Returns 1 as soon as one driver finds a token, 0 if none do or the array is null or
            // empty, and -1 if an exception escapes.
            try
            {
                if (dllList != null && dllList.Length > 0)
                {
                    // With a checked list, drivers already tried earlier are skipped. With null,
                    // every name in the array is probed.
                    if (dllListChecked != null)
                    {
                        foreach (string driverName in dllList)
                        {
                            if (!dllListChecked.Contains(driverName))
                            {
                                int status = DetectToken(driverName);
                                if (status == 1)
                                {
                                    return status;
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (string driverName in dllList)
                        {
                            int status = DetectToken(driverName);
                            if (status == 1)
                            {
                                return status;
                            }
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("DetectToken", ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Kiem tra thong tin cua token thong qua thu vien dll
        /// </summary>
        /// <param name="dllName"></param>
        /// <returns></returns>
        public int DetectToken(string dllName)
        {
            // Returns 1 when the named library exists in the system directory and reports a token,
            // 0 otherwise, and -1 on an exception.
            try
            {
                if (!string.IsNullOrEmpty(dllName))
                {
                    if (File.Exists(Path.Combine(Environment.SystemDirectory, dllName + ".dll")))
                    {
                        // GetListTokenInfo returns at most one entry, so this loop handles only
                        // the first token and returns from inside it.
                        List<TokenInfo> _tokenInfo = GetListTokenInfo(dllName.Trim());
                        foreach (TokenInfo info in _tokenInfo)
                        {
                            // The name is recorded in dllFound, and the file is rewritten only if
                            // it was not already listed.
                            SaveDllFound(dllName);

                            curDllName = dllName;
                            curSlotID = info.SlotId;

                            Utils.LOG("DetectToken", "Success dllName = " + dllName);
                            return 1;
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("DetectToken", ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Tim token theo thu tu uu tien:
        /// 1 DLL da tim thay trong config file
        /// 2 DLL trong registry
        /// 3 DLL trong danh sach config
        /// 4 DLL tren he thong co tim kiem duoc
        /// </summary>
        /// <returns></returns>
        public int CheckToken()
        {
            // Each stage excludes names tried in earlier stages and returns 1 at the first token
            // found. The final status comes from the system-directory scan.
            try
            {
                int status = 0;
                if (pkcs11Driver.dllFound != null && pkcs11Driver.dllFound.Count > 0)
                {
                    // dllFound is replaced by a descending-sorted copy, and that order is kept
                    // when the state is saved later.
                    pkcs11Driver.dllFound = sortListDriverName(pkcs11Driver.dllFound);

                    foreach (string driverName in pkcs11Driver.dllFound)
                    {
                        status = DetectToken(driverName);
                        if (status == 1)
                        {
                            return status;
                        }
                    }
                }

                // Registry drivers already in dllFound are left out here, so no driver is probed
                // twice in these first two stages.
                List<string> dllListCsp = GetCspDriverList(pkcs11Driver.dllFound);
                if (dllListCsp != null && dllListCsp.Count > 0)
                {
                    dllListCsp = sortListDriverName(dllListCsp);

                    foreach (string driverName in dllListCsp)
                    {
                        status = DetectToken(driverName);
                        if (status == 1)
                        {
                            return status;
                        }
                    }
                }

                if (string.IsNullOrEmpty(pkcs11Driver.dllList))
                {
                    pkcs11Driver.dllList = defaultPkcs11Driver;
                }

                // Collects every name tried so far, without duplicates, so the configured-list
                // stage skips them.
                List<string> dllListChecked = new List<string>();
                if (pkcs11Driver.dllFound != null)
                {
                    foreach (string dllName in pkcs11Driver.dllFound)
                    {
                        if (!dllListChecked.Contains(dllName))
                        {
                            dllListChecked.Add(dllName);
                        }
                    }
                }

                foreach (string dllName in dllListCsp)
                {
                    if (!dllListChecked.Contains(dllName))
                    {
                        dllListChecked.Add(dllName);
                    }
                }

                // Names are trimmed so that a list like "a, b" yields "a" and "b".
                string[] dllListConfig = Array.ConvertAll(pkcs11Driver.dllList.Split(','), name => name.Trim());
                status = DetectTokenByList(dllListConfig, dllListChecked);
                if (status == 1)
                {
                    return status;
                }

                // The scan exclusion list combines configured and already-checked names, so a
                // system-directory file is probed only if no earlier stage covered it.
                List<string> listTmpDllConfig = new List<string>(dllListConfig);
                foreach (string dllName in dllListChecked)
                {
                    if (!listTmpDllConfig.Contains(dllName))
                    {
                        listTmpDllConfig.Add(dllName);
                    }
                }

                List<string> dllListNative = GetDriverListOnPC(listTmpDllConfig);
                dllListNative = sortListDriverName(dllListNative);

                // With a null checked list every scanned name is probed, since the scan has
                // already removed the excluded ones.
                status = DetectTokenByList(dllListNative.ToArray(), null);
                foreach (string driverName in dllListNative)
                {
                    // Every PKCS#11-loadable file found by the scan is appended to dllList,
                    // whether or not it had a token, so the saved list grows to include it.
                    pkcs11Driver.dllList += ',' + driverName;
                }

                // The whole state is saved even when no token was found, which also persists new
                // dllListNotPkcs11 entries from the scan.
                SaveDllFound(pkcs11Driver);
                Utils.LOG("DetectToken", "Token status = " + status.ToString());
                return status;
            }
            catch (Exception ex)
            {
                Utils.LOG("DetectToken", ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Sorts the list ascending in place, then returns a reversed copy, giving descending
        /// order; for example ["b","c","a"] becomes ["c","b","a"]. The argument itself is left in
        /// ascending order.
        /// </summary>
        private List<string> sortListDriverName(List<string> listDriver)
        {
            try
            {
                listDriver.Sort();

                List<string> temp = new List<string>(); ;
                for (int i = listDriver.Count - 1; i >= 0; i--)
                {
                    temp.Add(listDriver[i]);
                }

                return temp;
            }
            catch (Exception ex)
            {

            }
            // Reached only if sorting throws; the list is then returned in whatever order it is
            // in.
            return listDriver;
        }

        /// <summary>
        /// Luu vao trong file config file dll tim thay
        /// </summary>
        /// <param name="dllName"></param>
        public void SaveDllFound(string dllName)
        {
            try
            {
                if (pkcs11Driver.dllFound == null)
                {
                    pkcs11Driver.dllFound = new List<string>();
                }

                // Duplicate names are ignored, so repeated detections with a known driver cause no
                // file write.
                if (!pkcs11Driver.dllFound.Contains(dllName))
                {
                    pkcs11Driver.dllFound.Add(dllName);
                    SaveDllFound(pkcs11Driver);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("SaveDllFound", ex.Message);
            }
        }

        /// <summary>
        /// Luu vao trong file config file dll tim thay by pkcs11Driver
        /// </summary>
        /// <param name="pkcs11Driver"></param>
        public void SaveDllFound(Pkcs11Driver pkcs11Driver)
        {
            // The parameter shadows the field, so whichever object the caller passes is the one
            // serialized.
            try
            {
                // The write runs on a new background thread, so this method returns before the
                // file is saved and a process exit may abandon the write.
                Thread thread = new Thread(delegate ()
                {
                    Thread.CurrentThread.IsBackground = true;
                    string jsonString = JsonConvert.SerializeObject(pkcs11Driver);
                    string localPkcs11FilePath = GeneralService.GetFileConfigLocal();
                    string localPkcs11FolderPath = Path.GetDirectoryName(localPkcs11FilePath);
                    // The config folder is created on first save so that the write does not fail
                    // on a fresh machine.
                    if (!Directory.Exists(localPkcs11FolderPath))
                    {
                        Directory.CreateDirectory(localPkcs11FolderPath);
                    }
                    PrivoRio.Common.FileUtils.WriteFileFromByte(Encoding.Default.GetBytes(jsonString), localPkcs11FilePath);
                });

                thread.Start();
                Utils.LOG("SaveDllFound", "SaveDllFound thread");
            }
            catch (Exception ex)
            {
                Utils.LOG("SaveDllFound", ex.Message);
            }

        }

        /// <summary>
        /// Kiem tra driver co nap duoc nhu thu vien PKCS#11 hay khong
        /// </summary>
        /// <param name="pkcs11Driver"></param>
        /// <returns></returns>
        public static bool CheckPkcs11Driver(String pkcs11Driver)
        {
            // Unlike the other loaders, this takes a full path. Success means the library loaded
            // and initialized as PKCS#11, and it is disposed at once.
            try
            {
                using (Pkcs11 pkcs11 = new Pkcs11(pkcs11Driver, AppType.SingleThreaded))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Lay danh sach Driver tu Windows Registry
        /// </summary>
        /// <param name="dllListChecked"></param>
        /// <returns></returns>
        public static List<string> GetCspDriverList(List<string> dllListChecked)
        {
            // Exclusions are applied to the reduced names, so they must be given as base names
            // without "P0" or ".dll".
            List<string> dllList = new List<string>();

            try
            {
                // Each subkey of the smart-card registry key names a card type, and its "Crypto
                // Provider" value holds the provider DLL path.
                String userCrypto = "SOFTWARE\\Microsoft\\Cryptography\\" + "Calais\\SmartCards";
                using (Microsoft.Win32.RegistryKey userCSPHandle = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(userCrypto))
                {
                    if (userCSPHandle != null)
                    {
                        foreach (string subKeyName in userCSPHandle.GetSubKeyNames())
                        {
                            Microsoft.Win32.RegistryKey rkSubKeyName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(userCrypto + "\\" + subKeyName);
                            if (rkSubKeyName != null)
                            {
                                try
                                {
                                    String value = (string)rkSubKeyName.GetValue("Crypto Provider");
                                    // Subkeys whose name contains "PlayMaker" are skipped
                                    // entirely.
                                    if (!subKeyName.Contains("PlayMaker"))
                                    {
                                        try
                                        {
                                            // Keeps the part after the last backslash, so a value
                                            // like "C:\dir\xyzP0.dll" gives "xyzP0.dll".
                                            String[] listTmp = value.Split('\\');
                                            String fileName = listTmp[listTmp.Length - 1];

                                            String[] listExtension = fileName.Split('.');
                                            // The extension test is case-sensitive, so a value
                                            // ending in ".DLL" is ignored. A missing value makes
                                            // Split throw, and that subkey is skipped after
                                            // logging.
                                            if (listExtension[listExtension.Length - 1].Equals("dll"))
                                            {
                                                String driverName = fileName.Substring(0, fileName.Length - 4);
                                                // Trailing "P0" is stripped, so "xyzP0.dll" becomes
                                                // "xyz" while "xyz.dll" also becomes "xyz"; names
                                                // shorter than two characters throw and are logged.
                                                if (driverName.Substring(driverName.Length - 2, 2).Equals("P0"))
                                                {
                                                    String driverName2 = driverName.Substring(0, driverName.Length - 2);
                                                    if (dllListChecked == null || !dllListChecked.Contains(driverName2))
                                                    {
                                                        dllList.Add(driverName2);
                                                    }
                                                }
                                                else
                                                {
                                                    if (dllListChecked == null || !dllListChecked.Contains(driverName))
                                                    {
                                                        dllList.Add(driverName);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Utils.LOG(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Utils.LOG(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                                }
                                // The subkey is closed here because, unlike the parent key, it is
                                // not wrapped in a using block.
                                rkSubKeyName.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }

            return dllList;
        }

        /// <summary>
        /// Lấy danh sách tên driver trong máy tính
        /// </summary>
        /// <returns></returns>
        public List<string> GetDriverListOnPC(List<string> dllListChecked)
        {
            // Unlike GetCspDriverList, names found here keep their "P0" suffix because only the
            // extension is removed. Errors from the directory listing are not caught here, so they
            // reach the caller.
            List<string> dllList = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(Environment.SystemDirectory);
            // Only files ending in "P0.dll" directly in the system directory are considered.
            FileInfo[] files = dir.GetFiles("*P0.dll", SearchOption.TopDirectoryOnly);

            // Names that once failed to load as PKCS#11 are remembered here, so later scans skip
            // them without loading them again.
            if (pkcs11Driver.dllListNotPkcs11 == null)
            {
                pkcs11Driver.dllListNotPkcs11 = new List<string>();
            }

            foreach (FileInfo fileInfo in files)
            {
                string driverName = Path.GetFileNameWithoutExtension(fileInfo.Name);
                // dllListChecked must not be null here, since Contains is called on it directly.
                if (!dllListChecked.Contains(driverName) && !pkcs11Driver.dllListNotPkcs11.Contains(driverName))
                {
                    bool status = CheckPkcs11Driver(Path.Combine(Environment.SystemDirectory, driverName + ".dll"));
                    if (status)
                    {
                        dllList.Add(driverName);
                    }
                    else
                    {
                        // Failures are recorded only in memory; they persist once CheckToken saves
                        // the state.
                        pkcs11Driver.dllListNotPkcs11.Add(driverName);
                    }
                }
            }
            return dllList;
        }
    }
}
