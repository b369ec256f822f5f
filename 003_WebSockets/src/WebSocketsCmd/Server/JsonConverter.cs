/*
 * Converts objects to and from JSON with Newtonsoft.Json, and converts between bytes, Base64 text
 * and strings, often by routing data through GUID-named files in the user's temp directory that
 * are deleted afterwards. Each JSON method first makes a direct call. If the exception message
 * contains "Stack", it retries once through a temp file with a separately configured
 * JsonSerializer. Failures are logged and produce null or default(T) rather than propagating. Most
 * methods force a garbage collection before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using PrivoRio.Common;

namespace WebSocketsCmd.Server
{
    public class JsonConverter
    {
        /// <summary>
        /// Boxes the value and delegates, so generic and non-generic callers share the same
        /// fallback path.
        /// </summary>
        public string ConvertObjectToJsonString<T>(T obj) { return ConvertObjectToJsonString((object)obj); }
        public string ConvertObjectToJsonString(object obj)
        {
            // Stays null when both attempts fail, so callers must check for null instead of
            // catching exceptions.
            string json = null;
            try
            {
                json = JsonConvert.SerializeObject(obj);
            } catch (Exception ex)
            {
                Utils.LOG("#307 ConvertObjectToJsonString ex: ", ex.Message);
                // Only errors whose message text contains "Stack" get the file-based retry; any
                // other serialization error goes straight to returning null.
                if (ex.Message.Contains("Stack"))
                {
                    string fileName = null;
                    try
                    {
                        // FileMode.CreateNew throws instead of overwriting if the GUID-named file
                        // already exists.
                        fileName = Path.GetTempPath()+Guid.NewGuid().ToString()+".json";
                        using (FileStream file = File.Open(fileName, FileMode.CreateNew))
                        {
                            using (StreamWriter writer = new StreamWriter(file))
                            {
                                using (JsonTextWriter jsonWriter = new JsonTextWriter(writer))
                                {
                                    JsonSerializer serializer = new JsonSerializer();
                                    // The retry uses different settings from the first attempt:
                                    // dates become JavaScript Date constructor calls and null
                                    // members are omitted, so its JSON can differ from the direct
                                    // path's output.
                                    serializer.Converters.Add(new Newtonsoft.Json.Converters.JavaScriptDateTimeConverter());
                                    serializer.NullValueHandling = NullValueHandling.Ignore;

                                    serializer.Serialize(jsonWriter, obj);
                                    // Closing the StreamWriter flushes it and closes the file
                                    // stream, so the text is on disk before ReadAllText reads it
                                    // back.
                                    writer.Close();
                                }
                            }
                        }
                        json = File.ReadAllText(fileName);
                    }
                    catch (Exception eex)
                    {
                        Utils.LOG("#307 ConvertObjectToJsonString ex: ", eex.Message);
                    }
                    // Cleanup runs whether or not the retry succeeded; if the path was never
                    // built, fileName is null and File.Exists returns false.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
            }
            // Runs on every call, successful or not.
            GC.Collect();
            return json;
        }

        public T ConvertStringToObject<T>(string text)
        {
            try
            {
                // The first attempt uses Newtonsoft's default settings.
                T obj = JsonConvert.DeserializeObject<T>(text);
                GC.Collect();
                return obj;
            } catch (Exception ex)
            {
                Utils.LOG("#313 ConvertStringToObject ex: ", ex.Message);
                // Uses the same "Stack" filter as serialization; other parse errors return
                // default(T).
                if (ex.Message.Contains("Stack"))
                {
                    string fileName = null;
                    try
                    {
                        fileName = Path.GetTempPath()+Guid.NewGuid().ToString()+".json";
                        // The retry writes the text to disk and then streams it back through a
                        // JsonTextReader, ignoring null values.
                        File.WriteAllText(fileName, text);
                        T deserialized;
                        using (FileStream fileDebugStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                        {
                            using (StreamReader readerDebug = new StreamReader(fileDebugStream))
                            {
                                using (JsonReader reader = new JsonTextReader(readerDebug))
                                {
                                    JsonSerializer serializer = new JsonSerializer();
                                    serializer.NullValueHandling = NullValueHandling.Ignore;
                                    deserialized = serializer.Deserialize<T>(reader);
                                }
                            }
                        }
                        // Deletes on the success path before returning; the check further down
                        // handles the failure path.
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                        GC.Collect();
                        return deserialized;
                    }
                    catch (Exception eex)
                    {
                        Utils.LOG("#313 ConvertStringToObject ex: ", eex.Message);
                    }
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
            }
            GC.Collect();
            // For reference types this is null and for value types it is zero, so a failure looks
            // the same as JSON that legitimately decodes to that value.
            return (default(T));
        }
        /// <summary>
        /// Decodes by writing the string through a FromBase64Transform CryptoStream into a
        /// MemoryStream. Base64 characters are ASCII, so the StreamWriter's UTF-8 encoding passes
        /// each one through as a single byte. Errors are logged and give null.
        /// </summary>
        public byte[] DecodeBase64(string input)
        {
            byte[] data = null;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream stream = new CryptoStream(ms, new FromBase64Transform(), CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            writer.Write(input);
                            writer.Flush();
                            data = ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("#390 DecodeBase64 ex: ", ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Streams the file through ToBase64Transform in 4096-byte chunks; CryptoStream buffers
        /// partial 3-byte groups between writes, so chunk size does not affect the output.
        /// </summary>
        public void Encode(string inFileName, string outFileName)
        {
            var tsf = new ToBase64Transform();

            using (var inFile = File.OpenRead(inFileName))
            using (var outFile = File.Create(outFileName))
            using (var outStream = new CryptoStream(outFile, tsf, CryptoStreamMode.Write))
            {
                var buffer = new byte[4096];
                while (true)
                {
                    int bytesRead = inFile.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                        break;
                    outStream.Write(buffer, 0, bytesRead);
                }
                // Emits the final partial group with padding; for example, a 10-byte input gives
                // three full groups plus one byte, which is 16 characters ending in "==".
                outStream.FlushFinalBlock();
            }
        }
        public string EncodeBase64(byte[] input)
        {
            try
            {
                // Both paths use a .json extension, although the files hold raw bytes and Base64
                // text.
                string tmpFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".json";
                string tmpEncodeFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".json";

                PrivoRio.Common.FileUtils.WriteFileFromByte(input, tmpFile);
                Encode(tmpFile, tmpEncodeFile);

                // ToBase64Transform inserts no line breaks and its output is ASCII, so this is
                // exactly the encoded string.
                String text = File.ReadAllText(tmpEncodeFile);
                input = null;

                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
                if (File.Exists(tmpEncodeFile))
                {
                    File.Delete(tmpEncodeFile);
                }
                GC.Collect();

                return text;

            }
            catch (Exception ex)
            {
                Utils.LOG("#438 EncodeBase64 ex: ", ex.Message);
            }
            return null;

        }

        /// <summary>
        /// Writes the bytes to a temp file, then reads them back one char at a time with a
        /// StreamReader. StreamReader honours a byte order mark and otherwise decodes UTF-8, so
        /// 0x48 0x69 becomes "Hi".
        /// </summary>
        public string Bytes2String(byte[] input)
        {
            string tmpFile = null;

            try
            {
                tmpFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".json";

                PrivoRio.Common.FileUtils.WriteFileFromByte(input, tmpFile);

                string text;
                using (StreamReader srAgr = new StreamReader(tmpFile))
                {

                    StringBuilder sbRet = new StringBuilder();

                    int character;
                    while ((character = srAgr.Read()) != -1)
                    {
                        sbRet.Append((char)character);
                    }

                    text = sbRet.ToString();
                }
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
                return text;
            }
            catch (Exception ex)
            {
                Utils.LOG("#477 Bytes2String ex: ", ex.Message);
            }

            // Failure-path cleanup; tmpFile is still null if the exception occurred before the
            // path was assigned.
            if (File.Exists(tmpFile))
            {
                File.Delete(tmpFile);
            }
            return null;
        }

        public byte[] String2Bytes(string input)
        {
            string tmpFile = null;
            byte[] retB = null;
            try
            {
                tmpFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".json";
                // File.WriteAllText writes UTF-8 without a BOM, so the returned bytes are the
                // UTF-8 form of input (for example "é" gives 0xC3 0xA9), which Bytes2String reads
                // back.
                File.WriteAllText(tmpFile, input);
                retB = PrivoRio.Common.FileUtils.ReadFileToByte(tmpFile);
            }
            catch (Exception ex)
            {
                // Reuses Bytes2String's log label, so failures from both methods appear under the
                // same text.
                Utils.LOG("#477 Bytes2String ex: ", ex.Message);
            }

            if (File.Exists(tmpFile))
            {
                File.Delete(tmpFile);
            }

            return retB;
        }
    }
}
