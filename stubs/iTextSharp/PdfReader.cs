// Stand-in for iTextSharp 5's PdfReader and AcroFields (not served here): only the members SignatureCore calls.
// The document is read by PDFsharp 6.2.4; the original bytes are kept for appending (PdfStamper.CreateSignature).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using iTextSharp.text;
using iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        // As in iText: lets a document opened without its owner password be stamped all the same.
        public static bool unethicalreading;

        internal readonly byte[] bytes;
        internal readonly string password;
        internal PdfDocument doc;
        internal readonly bool ownerAccess = true;

        public PdfReader(Stream isp) : this(isp, null)
        {
        }

        public PdfReader(Stream isp, byte[] ownerPassword)
        {
            MemoryStream ms = new MemoryStream();
            isp.CopyTo(ms);
            bytes = ms.ToArray();
            password = ownerPassword == null ? null : Encoding.Default.GetString(ownerPassword);
            try
            {
                doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Modify, null);
            }
            catch (PdfReaderException)
            {
                // PDFsharp modifies only with the owner password; the user password still reads the document.
                doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Import, null);
                ownerAccess = false;
            }
        }

        public int NumberOfPages
        {
            get { return doc.PageCount; }
        }

        public Rectangle GetPageSize(int index)
        {
            PdfRectangle box = doc.Pages[index - 1].MediaBox;
            return new Rectangle((float)box.X1, (float)box.Y1, (float)box.X2, (float)box.Y2);
        }

        public AcroFields AcroFields
        {
            // iText keeps a single AcroFields per reader; this stub builds a new one, which walks
            // the form again, on every get.
            get { return new AcroFields(this); }
        }

        // Drops the form: the AcroForm entry and the pages' widget annotations (used before a full rewrite).
        public void RemoveFields()
        {
            doc.Internals.Catalog.Elements.Remove("/AcroForm");
            foreach (PdfPage page in doc.Pages)
            {
                PdfArray annots = page.Elements.GetArray("/Annots");
                if (annots == null)
                {
                    continue;
                }
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    PdfDictionary annot = annots.Elements.GetDictionary(i);
                    if (annot != null && annot.Elements.GetName("/Subtype") == "/Widget")
                    {
                        annots.Elements.RemoveAt(i);
                    }
                }
            }
        }

        // PDFsharp's Save writes only the objects reachable from the trailer, which is what iText does here.
        public void RemoveUnusedObjects()
        {
        }

        public void Close()
        {
            if (doc != null)
            {
                doc.Dispose();
            }
        }
    }

    public class AcroFields
    {
        private readonly PdfReader reader;

        internal AcroFields(PdfReader reader)
        {
            this.reader = reader;
        }

        // Names of the signature fields that hold a signature value.
        public List<string> GetSignatureNames()
        {
            List<string> all = new List<string>(), signed = new List<string>();
            Collect(reader, all, signed);
            return signed;
        }

        // The signature of a signed field: its /Contents and the bytes its /ByteRange covers, as the file holds them.
        public PdfPKCS7 VerifySignature(string name)
        {
            Dictionary<string, PdfDictionary> values = new Dictionary<string, PdfDictionary>();
            Collect(reader, new List<string>(), new List<string>(), values);
            PdfDictionary v;
            if (!values.TryGetValue(name, out v))
            {
                return null;
            }
            PdfArray byteRange = v.Elements.GetArray("/ByteRange");
            int[] r = new int[4];
            for (int i = 0; i < 4; i++)
            {
                r[i] = byteRange.Elements.GetInteger(i);
            }
            MemoryStream signedBytes = new MemoryStream();
            signedBytes.Write(reader.bytes, r[0], r[1]);
            signedBytes.Write(reader.bytes, r[2], r[3]);
            // the gap between the two ranges is the hex string <...> of /Contents
            string hex = Encoding.ASCII.GetString(reader.bytes, r[0] + r[1] + 1, r[2] - r[0] - r[1] - 2);
            byte[] contents = new byte[hex.Length / 2];
            for (int i = 0; i < contents.Length; i++)
            {
                contents[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return new PdfPKCS7(contents, signedBytes.ToArray());
        }

        // Full names of all terminal fields, and of the signed signature fields (/FT inherited from the parents).
        internal static void Collect(PdfReader reader, List<string> all, List<string> signed, Dictionary<string, PdfDictionary> values = null)
        {
            PdfDictionary acroForm = reader.doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            if (acroForm != null)
            {
                Collect(acroForm.Elements.GetArray("/Fields"), "", null, all, signed, values);
            }
        }

        private static void Collect(PdfArray kids, string prefix, string type, List<string> all, List<string> signed, Dictionary<string, PdfDictionary> values)
        {
            for (int i = 0; kids != null && i < kids.Elements.Count; i++)
            {
                PdfDictionary field = kids.Elements.GetDictionary(i);
                if (field == null)
                {
                    continue;
                }
                string name = field.Elements.GetString("/T");
                string fullName = prefix.Length == 0 ? name : (name.Length == 0 ? prefix : prefix + "." + name);
                string fieldType = field.Elements.ContainsKey("/FT") ? field.Elements.GetName("/FT") : type;
                PdfArray sub = field.Elements.GetArray("/Kids");
                bool childFields = false;
                for (int k = 0; sub != null && k < sub.Elements.Count; k++)
                {
                    PdfDictionary kid = sub.Elements.GetDictionary(k);
                    childFields |= kid != null && kid.Elements.ContainsKey("/T");
                }
                if (childFields)
                {
                    Collect(sub, fullName, fieldType, all, signed, values);
                }
                else if (name.Length > 0)
                {
                    all.Add(fullName);
                    if (fieldType == "/Sig" && field.Elements.GetDictionary("/V") != null)
                    {
                        signed.Add(fullName);
                        if (values != null)
                        {
                            values[fullName] = field.Elements.GetDictionary("/V");
                        }
                    }
                }
            }
        }
    }
}
