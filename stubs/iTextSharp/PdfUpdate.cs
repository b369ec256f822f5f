// Part of the iTextSharp 5 stand-in: the incremental update that iText's PdfStamper writes in append mode.
// New and changed objects, an xref section and a trailer with /Prev go after the untouched original bytes, so
// signatures already in the file stay valid. Objects are read through PDFsharp 6.2.4 and written here; in an
// encrypted document (standard handler, RC4 or AES-128) new strings and streams get the document's key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace iTextSharp.text.pdf
{
    internal class PdfUpdate
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly byte[] Pad =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        private readonly byte[] original;
        private readonly MemoryStream body = new MemoryStream();
        private readonly SortedDictionary<int, KeyValuePair<int, long>> xref = new SortedDictionary<int, KeyValuePair<int, long>>();
        private readonly long prev;
        private readonly int size;
        private readonly string trailer;
        private readonly byte[] key;
        private readonly bool aes;
        private int next;

        internal PdfUpdate(PdfReader reader)
        {
            original = reader.bytes;
            string text = Latin1.GetString(original);
            int startxref = text.LastIndexOf("startxref", StringComparison.Ordinal);
            Match m = Regex.Match(startxref < 0 ? "" : text.Substring(startxref + 9), @"^\s*(\d+)");
            prev = m.Success ? long.Parse(m.Groups[1].Value) : -1;
            string dict = null;
            if (prev > 0 && prev < text.Length)
            {
                string tail = text.Substring((int)prev);
                int end = tail.IndexOf("startxref", StringComparison.Ordinal);
                if (tail.StartsWith("xref") && tail.IndexOf("trailer", StringComparison.Ordinal) > 0 && end > 0)
                {
                    dict = tail.Substring(0, end).Substring(tail.IndexOf("trailer", StringComparison.Ordinal));
                }
                else if (Regex.IsMatch(tail, @"^\d+\s+\d+\s+obj") && tail.IndexOf("stream", StringComparison.Ordinal) > 0)
                {
                    dict = tail.Substring(0, tail.IndexOf("stream", StringComparison.Ordinal));
                    dict = dict.Contains("/XRef") ? dict : null;
                }
            }
            Match root = Regex.Match(dict ?? "", @"/Root\s+(\d+\s+\d+\s+R)");
            Match sizeMatch = Regex.Match(dict ?? "", @"/Size\s+(\d+)");
            if (!root.Success || !sizeMatch.Success)
            {
                throw new InvalidOperationException("Append mode requires a document without errors even if recovery was possible.");
            }
            size = int.Parse(sizeMatch.Groups[1].Value);
            next = size;
            trailer = "/Root " + root.Groups[1].Value;
            foreach (string entry in new[] { @"/Info\s+\d+\s+\d+\s+R", @"/Encrypt\s+\d+\s+\d+\s+R", @"/ID\s*\[[^\]]*\]" })
            {
                Match e = Regex.Match(dict, entry);
                trailer += e.Success ? e.Value : "";
            }
            if (trailer.Contains("/Encrypt"))
            {
                key = FileKey(reader, out aes);
            }
        }

        internal int NewObject()
        {
            return next++;
        }

        // Writes object num (dictionary or other object text, and the stream data if any); answers its offset in the output.
        internal long Write(int num, int gen, string obj, byte[] stream)
        {
            long offset = original.Length + 1 + body.Position;
            xref[num] = new KeyValuePair<int, long>(gen, offset);
            if (stream != null)
            {
                stream = Crypt(num, gen, stream);
                obj = obj.Substring(0, obj.Length - 2) + "/Length " + stream.Length + ">>";
            }
            byte[] head = Latin1.GetBytes(num + " " + gen + " obj\n" + obj + (stream != null ? "\nstream\n" : "\n"));
            body.Write(head, 0, head.Length);
            if (stream != null)
            {
                body.Write(stream, 0, stream.Length);
                body.Write(Latin1.GetBytes("\nendstream\n"), 0, 11);
            }
            body.Write(Latin1.GetBytes("endobj\n"), 0, 7);
            return offset + head.Length - obj.Length - (stream != null ? 8 : 1);
        }

        // The original, the new objects, the xref section and the trailer.
        internal byte[] Finish()
        {
            StringBuilder sb = new StringBuilder("xref\n");
            List<int> nums = xref.Keys.ToList();
            for (int i = 0; i < nums.Count;)
            {
                int j = i;
                while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1)
                {
                    j++;
                }
                sb.Append(nums[i] + " " + (j - i + 1) + "\n");
                for (; i <= j; i++)
                {
                    sb.Append(xref[nums[i]].Value.ToString("D10") + " " + xref[nums[i]].Key.ToString("D5") + " n\r\n");
                }
            }
            long startxref = original.Length + 1 + body.Length;
            sb.Append("trailer\n<</Size " + Math.Max(size, next) + trailer + "/Prev " + prev + ">>\nstartxref\n" + startxref + "\n%%EOF\n");
            MemoryStream output = new MemoryStream();
            output.Write(original, 0, original.Length);
            output.WriteByte((byte)'\n');
            body.WriteTo(output);
            byte[] tail = Latin1.GetBytes(sb.ToString());
            output.Write(tail, 0, tail.Length);
            return output.ToArray();
        }

        // A string as a hex literal, encrypted for object num when the document is.
        internal string Str(int num, int gen, string value)
        {
            bool single = value.All(c => c < 128 || (c >= 160 && c < 256));
            byte[] data = single ? Latin1.GetBytes(value) : new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(value)).ToArray();
            return "<" + BitConverter.ToString(Crypt(num, gen, data)).Replace("-", "") + ">";
        }

        internal static string Name(string name)
        {
            StringBuilder sb = new StringBuilder("/");
            foreach (byte b in Encoding.UTF8.GetBytes(name.Substring(1)))
            {
                sb.Append(b < 33 || b > 126 || "()<>[]{}/%#".IndexOf((char)b) >= 0 ? "#" + b.ToString("X2") : ((char)b).ToString());
            }
            return sb.ToString();
        }

        internal static string Num(double value)
        {
            return value.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        internal static string Ref(PdfReference r)
        {
            return r.ObjectNumber + " " + r.GenerationNumber + " R";
        }

        // A PDFsharp item in PDF syntax; refs writes the references (original numbers, or copies from another document).
        internal string Ser(PdfItem item, int num, int gen, Func<PdfReference, string> refs)
        {
            if (item is PdfReference)
            {
                return refs((PdfReference)item);
            }
            if (item is PdfName)
            {
                return Name(((PdfName)item).Value);
            }
            if (item is PdfString)
            {
                return Str(num, gen, ((PdfString)item).Value);
            }
            if (item is PdfRectangle)
            {
                PdfRectangle r = (PdfRectangle)item;
                return "[" + Num(r.X1) + " " + Num(r.Y1) + " " + Num(r.X2) + " " + Num(r.Y2) + "]";
            }
            if (item is PdfArray)
            {
                return "[" + string.Join(" ", ((PdfArray)item).Elements.Select(e => Ser(e, num, gen, refs))) + "]";
            }
            if (item is PdfDictionary)
            {
                return Dict((PdfDictionary)item, num, gen, refs, null);
            }
            if (item is PdfReal)
            {
                return Num(((PdfReal)item).Value);
            }
            if (item is PdfBoolean)
            {
                return ((PdfBoolean)item).Value ? "true" : "false";
            }
            if (item is PdfDate)
            {
                return Str(num, gen, item.ToString());
            }
            return item == null ? "null" : item.ToString();
        }

        // A dictionary, with some entries replaced or added (already in PDF syntax); a stream's /Length is left to Write.
        internal string Dict(PdfDictionary dict, int num, int gen, Func<PdfReference, string> refs, Dictionary<string, string> changes)
        {
            StringBuilder sb = new StringBuilder("<<");
            foreach (KeyValuePair<string, PdfItem> entry in dict.Elements)
            {
                if ((changes == null || !changes.ContainsKey(entry.Key)) && !(dict.Stream != null && entry.Key == "/Length"))
                {
                    sb.Append(Name(entry.Key) + " " + Ser(entry.Value, num, gen, refs));
                }
            }
            foreach (KeyValuePair<string, string> change in changes ?? new Dictionary<string, string>())
            {
                sb.Append(Name(change.Key) + " " + change.Value);
            }
            return sb.Append(">>").ToString();
        }

        // Copies an object of another document (and what it refers to) into the update; answers the new reference.
        internal string Copy(PdfReference r, Dictionary<PdfObjectID, int> copied)
        {
            int num;
            if (!copied.TryGetValue(r.ObjectID, out num))
            {
                num = NewObject();
                copied[r.ObjectID] = num;
                Func<PdfReference, string> refs = x => Copy(x, copied);
                PdfDictionary dict = r.Value as PdfDictionary;
                Write(num, 0, dict != null ? Dict(dict, num, 0, refs, null) : Ser(r.Value, num, 0, refs), dict == null || dict.Stream == null ? null : dict.Stream.Value);
            }
            return num + " 0 R";
        }

        private byte[] Crypt(int num, int gen, byte[] data)
        {
            if (key == null)
            {
                return data;
            }
            byte[] salt = aes ? new byte[] { 0x73, 0x41, 0x6C, 0x54 } : new byte[0];
            byte[] objectKey;
            using (MD5 md5 = MD5.Create())
            {
                objectKey = md5.ComputeHash(key.Concat(new[] { (byte)num, (byte)(num >> 8), (byte)(num >> 16), (byte)gen, (byte)(gen >> 8) }).Concat(salt).ToArray())
                    .Take(Math.Min(key.Length + 5, 16)).ToArray();
            }
            if (!aes)
            {
                return Rc4(objectKey, data);
            }
            using (Aes cipher = Aes.Create())
            {
                cipher.Key = objectKey;
                cipher.GenerateIV();
                using (ICryptoTransform t = cipher.CreateEncryptor())
                {
                    return cipher.IV.Concat(t.TransformFinalBlock(data, 0, data.Length)).ToArray();
                }
            }
        }

        private static byte[] Rc4(byte[] k, byte[] data)
        {
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + k[i % k.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            byte[] output = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                output[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return output;
        }

        // The file key of the standard security handler (revisions 2-4) from the password the reader was opened with:
        // tried as the user password, else as the owner password (which holds the user password in /O).
        private static byte[] FileKey(PdfReader reader, out bool aes)
        {
            PdfDictionary encrypt = reader.doc.SecurityHandler;
            int revision = encrypt.Elements.GetInteger("/R");
            PdfDictionary cf = encrypt.Elements.GetDictionary("/CF");
            PdfDictionary stdCf = cf == null ? null : cf.Elements.GetDictionary("/StdCF");
            aes = stdCf != null && stdCf.Elements.GetName("/CFM") == "/AESV2";
            if (revision < 2 || revision > 4 || (stdCf != null && stdCf.Elements.GetName("/CFM") == "/AESV3"))
            {
                throw new NotSupportedException("Appending to this kind of encryption is not supported.");
            }
            int length = revision == 2 ? 5 : (encrypt.Elements.ContainsKey("/Length") ? encrypt.Elements.GetInteger("/Length") / 8 : 16);
            byte[] o = Latin1.GetBytes(encrypt.Elements.GetString("/O"));
            byte[] u = Latin1.GetBytes(encrypt.Elements.GetString("/U"));
            int p = encrypt.Elements.GetInteger("/P");
            byte[] id = Latin1.GetBytes(reader.doc.Internals.FirstDocumentID);
            bool metadata = !encrypt.Elements.ContainsKey("/EncryptMetadata") || encrypt.Elements.GetBoolean("/EncryptMetadata");
            byte[] password = (reader.password ?? "").Select(c => (byte)c).ToArray(); // as PDFsharp pads it
            using (MD5 md5 = MD5.Create())
            {
                Func<byte[], byte[]> padded = pw => pw.Concat(Pad).Take(32).ToArray();
                Func<byte[], byte[]> fileKey = pw =>
                {
                    byte[] h = md5.ComputeHash(padded(pw).Concat(o).Concat(BitConverter.GetBytes(p)).Concat(id)
                        .Concat(revision >= 4 && !metadata ? new byte[] { 255, 255, 255, 255 } : new byte[0]).ToArray());
                    for (int i = 0; revision >= 3 && i < 50; i++)
                    {
                        h = md5.ComputeHash(h.Take(length).ToArray());
                    }
                    return h.Take(length).ToArray();
                };
                Func<byte[], byte[], int, byte[]> rounds = (k, data, sign) =>
                {
                    for (int i = 0; i < (revision >= 3 ? 20 : 1); i++)
                    {
                        int r = sign > 0 ? i : 19 - i;
                        data = Rc4(k.Select(b => (byte)(b ^ (revision >= 3 ? r : 0))).ToArray(), data);
                    }
                    return data;
                };
                byte[] userKey = fileKey(password);
                byte[] check = revision == 2 ? rounds(userKey, Pad, 1) : rounds(userKey, md5.ComputeHash(Pad.Concat(id).ToArray()), 1);
                if (check.Take(16).SequenceEqual(u.Take(16)))
                {
                    return userKey;
                }
                byte[] ownerKey = md5.ComputeHash(padded(password));
                for (int i = 0; revision >= 3 && i < 50; i++)
                {
                    ownerKey = md5.ComputeHash(ownerKey);
                }
                return fileKey(rounds(ownerKey.Take(length).ToArray(), o, -1));
            }
        }
    }
}
