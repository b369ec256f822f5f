using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BinaryIO
{
    partial class EndianBinaryIO
    {
        public static byte[] ReadExactBytes(int count, object stream)
        {
            byte[] buffer = new byte[count];
            if (count == 0)
                return buffer;
            int offset = 0;
            while (offset < count)
            {
                int read = ReadFromStream(stream, buffer, offset, count - offset);
                if (read == 0)
                    throw new EndOfStreamException((string)FormatText(GetMessageText(2516), count));
                offset += read;
            }
            return buffer;
        }
        
        
        public static ushort ReadUInt16(object stream, bool littleEndian)
        {
            byte[] buffer = (byte[])ReadBytesChecked(2, stream);
            if (!littleEndian)
                ReverseBytes(buffer);
            return ConvertToUInt16(buffer, 0);
        }
        
        
        public static ulong ReadUInt64(object stream, bool littleEndian)
        {
            byte[] buffer = (byte[])ReadBytesChecked(8, stream);
            if (!littleEndian)
                ReverseBytes(buffer);
            return ConvertToUInt64(buffer, 0);
        }
        
        
        public static long ReadInt64(object stream, bool littleEndian)
        {
            byte[] buffer = (byte[])ReadBytesChecked(8, stream);
            if (!littleEndian)
                ReverseBytes(buffer);
            return ConvertToInt64(buffer, 0);
        }
        
        
        public static void WriteUInt64(ulong value, object stream, bool littleEndian)
        {
            byte[] buffer = (byte[])GetBytesFromUInt64(value);
            if (BitConverter.IsLittleEndian && !littleEndian)
                ReverseBytes(buffer);
            WriteToStream(stream, buffer, 0, buffer.Length);
        }
        
        
        public static void WriteInt64(long value, object stream, bool littleEndian)
        {
            byte[] buffer = (byte[])GetBytesFromInt64(value);
            if (BitConverter.IsLittleEndian && !littleEndian)
                ReverseBytes(buffer);
            WriteToStream(stream, buffer, 0, buffer.Length);
        }
        
        
        public static void WriteUInt16(ushort value, object stream, bool littleEndian)
        {
            byte[] buffer = (byte[])GetBytesFromUInt16(value);
            if (BitConverter.IsLittleEndian && !littleEndian)
                ReverseBytes(buffer);
            WriteToStream(stream, buffer, 0, buffer.Length);
        }
        
        
        public EndianBinaryIO()
        {
            InitializeBootstrap();
            Y6woPmxKtt3St3wrSgb(this);
        }
                
        internal static int ReadFromStream(object stream, object buffer, int offset, int count)
        {
            return ((Stream)stream).Read((byte[])buffer, offset, count);
        }
                
        internal static object GetMessageText(int messageId)
        {
            return kafH0k7GxlflQInVHl.ResourceStrings.nmqWSTmxkh(messageId);
        }
                
        internal static object FormatText(object format, object argument)
        {
            return System.String.Format((string)format, argument);
        }
        
        internal static object ReadBytesChecked(int count, object stream)
        {
            return EndianBinaryIO.ReadExactBytes(count, stream);
        }
                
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
                
        internal static object GetBytesFromUInt64(ulong value)
        {
            return System.BitConverter.GetBytes(value);
        }
                
        internal static void WriteToStream(object stream, object buffer, int offset, int count)
        {
            ((Stream)stream).Write((byte[])buffer, offset, count);
        }
        
        internal static object GetBytesFromInt64(long value)
        {
            return System.BitConverter.GetBytes(value);
        }
        
        internal static object GetBytesFromUInt16(ushort value)
        {
            return System.BitConverter.GetBytes(value);
        }
        
        internal static void InitializeBootstrap()
        {
            qid1GCjUKCbpfsVlTG.Bootstrap.BFPW5NozPNv7h();
        }
    }
}
