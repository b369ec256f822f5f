/*
 * Reads and writes fixed-width integers on a Stream in a byte order the caller picks, using
 * BitConverter. Each read pulls exactly the bytes it needs through ReadExactBytes, reverses them
 * when big-endian is asked for, then converts them. Each write takes the host-order bytes from
 * BitConverter and reverses them only on a little-endian host when big-endian output is requested.
 * Streams and buffers are passed as object and cast inside small internal helpers, so a non-Stream
 * argument fails with an InvalidCastException when first used.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BinaryIO
{
    class EndianBinaryIO
    {
        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so the loop keeps reading into the
        /// unfilled tail; for example, count 8 with reads of 5 and then 3 fills indexes 0 to 4,
        /// then 5 to 7. A count of zero returns an empty array without touching the stream.
        /// </summary>
        public static byte[] ReadExactBytes(int count, object stream)
        {
            byte[] buffer = new byte[count];
            if (count == 0)
                return buffer;
            int offset = 0;
            while (offset < count)
            {
                int read = ReadFromStream(stream, buffer, offset, count - offset);
                // A zero return means the stream ended before the buffer filled; the resource
                // message is formatted with the requested count, and any bytes already read are
                // dropped.
                if (read == 0)
                    throw new EndOfStreamException(FormatText(GetMessageText(2516), count));
                offset += read;
            }
            return buffer;
        }
        
        
        public static ushort ReadUInt16(object stream, bool littleEndian)
        {
            byte[] buffer = ReadBytesChecked(2, stream);
            // Bytes arrive in wire order, and reversing big-endian input gives little-endian
            // order, which BitConverter decodes on a little-endian host.
            if (!littleEndian)
                ReverseBytes(buffer);
            // For example, big-endian bytes 0x01 0x02 are reversed to 0x02 0x01 and decode to
            // 0x0102, which is 258.
            return ConvertToUInt16(buffer, 0);
        }
        
        
        public static ulong ReadUInt64(object stream, bool littleEndian)
        {
            byte[] buffer = ReadBytesChecked(8, stream);
            if (!littleEndian)
                ReverseBytes(buffer);
            return ConvertToUInt64(buffer, 0);
        }
        
        
        public static long ReadInt64(object stream, bool littleEndian)
        {
            byte[] buffer = ReadBytesChecked(8, stream);
            if (!littleEndian)
                ReverseBytes(buffer);
            return ConvertToInt64(buffer, 0);
        }
        
        
        public static void WriteUInt64(ulong value, object stream, bool littleEndian)
        {
            byte[] buffer = GetBytesFromUInt64(value);
            // For example, 1UL written big-endian from a little-endian host goes out as seven zero
            // bytes followed by 0x01.
            if (BitConverter.IsLittleEndian && !littleEndian)
                ReverseBytes(buffer);
            WriteToStream(stream, buffer, 0, buffer.Length);
        }
        
        
        public static void WriteInt64(long value, object stream, bool littleEndian)
        {
            byte[] buffer = GetBytesFromInt64(value);
            if (BitConverter.IsLittleEndian && !littleEndian)
                ReverseBytes(buffer);
            WriteToStream(stream, buffer, 0, buffer.Length);
        }
        
        
        public static void WriteUInt16(ushort value, object stream, bool littleEndian)
        {
            byte[] buffer = GetBytesFromUInt16(value);
            if (BitConverter.IsLittleEndian && !littleEndian)
                ReverseBytes(buffer);
            WriteToStream(stream, buffer, 0, buffer.Length);
        }
        
        
        internal static int ReadFromStream(object stream, object buffer, int offset, int count)
        {
            // Returns the number of bytes actually read, which can be less than count and is 0 at
            // end of stream.
            return ((Stream)stream).Read((byte[])buffer, offset, count);
        }
                
        internal static string GetMessageText(int messageId)
        {
            return ResourceStrings.GetString(messageId);
        }
                
        internal static string FormatText(string format, object argument)
        {
            return System.String.Format(format, argument);
        }
        
        internal static byte[] ReadBytesChecked(int count, object stream)
        {
            return EndianBinaryIO.ReadExactBytes(count, stream);
        }
                
        /// <summary>
        /// Reverses in place, so the caller's own array changes.
        /// </summary>
        internal static void ReverseBytes(object buffer)
        {
            System.Array.Reverse((Array)buffer);
        }
                
        internal static ushort ConvertToUInt16(object buffer, int offset)
        {
            return System.BitConverter.ToUInt16((byte[])buffer, offset);
        }
        
        internal static ulong ConvertToUInt64(object buffer, int offset)
        {
            return System.BitConverter.ToUInt64((byte[])buffer, offset);
        }
                
        internal static long ConvertToInt64(object buffer, int offset)
        {
            return System.BitConverter.ToInt64((byte[])buffer, offset);
        }
                
        internal static byte[] GetBytesFromUInt64(ulong value)
        {
            return System.BitConverter.GetBytes(value);
        }
                
        internal static void WriteToStream(object stream, object buffer, int offset, int count)
        {
            ((Stream)stream).Write((byte[])buffer, offset, count);
        }
        
        internal static byte[] GetBytesFromInt64(long value)
        {
            return System.BitConverter.GetBytes(value);
        }
        
        internal static byte[] GetBytesFromUInt16(ushort value)
        {
            return System.BitConverter.GetBytes(value);
        }
    }
}
