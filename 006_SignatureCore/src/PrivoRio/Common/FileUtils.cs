using System.IO;

namespace PrivoRio.Common
{
    public class FileUtils
    {
        public static byte[] ReadFileToByte(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            return File.ReadAllBytes(path);
        }

        public static void WriteFileFromByte(byte[] data, string path)
        {
            File.WriteAllBytes(path, data);
        }
    }
}
