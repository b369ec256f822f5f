// Stand-in for iTextSharp 5's PdfSignatureAppearance (not served here): only the members SignatureCore calls.
// The box is drawn with PDFsharp 6.2.4 on a scratch page, laid out as iText lays out layer n2 (text in the given
// font, colour and size; the image beside it or alone), and copied into the incremental update as a form XObject,
// together with the signature field, the page's /Annots, the AcroForm and the signature dictionary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using iTextSharp.text;

namespace iTextSharp.text.pdf
{
    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC
        }

        private const float MARGIN = 2;
        private const float TOP_SECTION = 0.3f;
        private readonly PdfStamper stamper;
        private Rectangle rect = new Rectangle(0, 0, 0, 0);
        private int page = 1;
        private string fieldName;
        private PdfContentByte layer2;
        private byte[] output;
        private long contentsAt;

        internal PdfSignatureAppearance(PdfStamper stamper)
        {
            this.stamper = stamper;
            SignDate = DateTime.Now;
            Acro6Layers = true;
        }

        public DateTime SignDate { get; set; }
        public string Layer2Text { get; set; }
        public Font Layer2Font { get; set; }
        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }
        // Only the layer structure of old Acrobat versions depends on it; the drawn layer n2 is the same.
        public bool Acro6Layers { get; set; }
        internal string SignerName { get; set; }
        internal string SubFilter { get; set; }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            if (page < 1 || page > stamper.reader.NumberOfPages)
            {
                throw new ArgumentException("Invalid page number: " + page);
            }
            rect = new Rectangle(Math.Min(pageRect.Left, pageRect.Right), Math.Min(pageRect.Bottom, pageRect.Top),
                Math.Max(pageRect.Left, pageRect.Right), Math.Max(pageRect.Bottom, pageRect.Top));
            this.page = page;
            this.fieldName = fieldName;
        }

        // Only layer 2 (the signature's own drawing) is used; drawing on it replaces the text and image.
        public PdfContentByte GetLayer(int layer)
        {
            if (layer != 2)
            {
                throw new ArgumentException("Only layer 2 is drawn.");
            }
            return layer2 ?? (layer2 = new PdfContentByte());
        }

        // Writes the update with a zeroed /Contents of estimatedSize bytes; answers the bytes the /ByteRange covers.
        internal byte[] PreClose(int estimatedSize)
        {
            PdfDocument doc = stamper.reader.doc;
            PdfUpdate u = new PdfUpdate(stamper.reader);
            int sig = u.NewObject(), widget = u.NewObject(), ap = u.NewObject();
            Func<PdfReference, string> refs = PdfUpdate.Ref;
            string widgetRef = widget + " 0 R";
            PdfPage pdfPage = doc.Pages[page - 1];
            List<string> names = new List<string>();
            AcroFields.Collect(stamper.reader, names, new List<string>());
            if (fieldName == null)
            {
                int n = 1;
                while (names.Contains("Signature" + n))
                {
                    n++;
                }
                fieldName = "Signature" + n;
            }

            WriteAppearance(u, ap);
            u.Write(widget, 0, "<</Type/Annot/Subtype/Widget/FT/Sig/F 132/T" + u.Str(widget, 0, fieldName) + "/V " + sig + " 0 R/P " + PdfUpdate.Ref(pdfPage.Reference)
                + "/Rect[" + PdfUpdate.Num(rect.Left) + " " + PdfUpdate.Num(rect.Bottom) + " " + PdfUpdate.Num(rect.Right) + " " + PdfUpdate.Num(rect.Top) + "]/AP<</N " + ap + " 0 R>>>>", null);

            // the page's annotations and the form's fields get the widget
            PdfItem annots = pdfPage.Elements["/Annots"];
            if (annots is PdfReference)
            {
                PdfReference r = (PdfReference)annots;
                u.Write(r.ObjectNumber, r.GenerationNumber, Append(u, r.Value as PdfArray, r.ObjectNumber, r.GenerationNumber, widgetRef), null);
            }
            else
            {
                PdfReference r = pdfPage.Reference;
                Dictionary<string, string> changes = new Dictionary<string, string> { { "/Annots", Append(u, annots as PdfArray, r.ObjectNumber, r.GenerationNumber, widgetRef) } };
                // PDFsharp flattens the page tree in memory: the page keeps the parent node that lists it in the file
                PdfDictionary parent = doc.Internals.GetAllObjects().OfType<PdfDictionary>().FirstOrDefault(d => d != doc.Pages && d.Elements.GetName("/Type") == "/Pages"
                    && d.Elements.GetArray("/Kids") != null && d.Elements.GetArray("/Kids").Elements.OfType<PdfReference>().Any(k => k.ObjectID == r.ObjectID));
                if (parent != null)
                {
                    changes["/Parent"] = PdfUpdate.Ref(parent.Reference);
                }
                u.Write(r.ObjectNumber, r.GenerationNumber, u.Dict(pdfPage, r.ObjectNumber, r.GenerationNumber, refs, changes), null);
            }
            PdfDictionary catalog = doc.Internals.Catalog;
            PdfItem acroForm = catalog.Elements["/AcroForm"];
            PdfDictionary form = acroForm is PdfReference ? ((PdfReference)acroForm).Value as PdfDictionary : acroForm as PdfDictionary;
            PdfReference formRef = acroForm is PdfReference ? (PdfReference)acroForm : catalog.Reference;
            string formText = form == null ? "<</Fields[" + widgetRef + "]/SigFlags 3>>" : u.Dict(form, formRef.ObjectNumber, formRef.GenerationNumber, refs,
                new Dictionary<string, string> { { "/Fields", Append(u, form.Elements.GetArray("/Fields"), formRef.ObjectNumber, formRef.GenerationNumber, widgetRef) }, { "/SigFlags", "3" } });
            if (!(acroForm is PdfReference))
            {
                formText = u.Dict(catalog, formRef.ObjectNumber, formRef.GenerationNumber, refs, new Dictionary<string, string> { { "/AcroForm", formText } });
            }
            u.Write(formRef.ObjectNumber, formRef.GenerationNumber, formText, null);

            // the signature dictionary, its /ByteRange and /Contents filled in below and by Close
            string byteRange = "[0 0000000000 0000000000 0000000000]";
            string sigText = "<</Type/Sig/Filter/Adobe.PPKLite/SubFilter" + SubFilter + "/Name" + u.Str(sig, 0, SignerName ?? "")
                + "/M" + u.Str(sig, 0, "D:" + SignDate.ToString("yyyyMMddHHmmss") + SignDate.ToString("zzz").Replace(":", "'") + "'")
                + "/ByteRange" + byteRange + "/Contents<" + new string('0', estimatedSize * 2) + ">>>";
            long at = u.Write(sig, 0, sigText, null);
            output = u.Finish();
            long rangeAt = at + sigText.IndexOf("/ByteRange", StringComparison.Ordinal) + 10;
            contentsAt = at + sigText.IndexOf("/Contents<", StringComparison.Ordinal) + 9;
            long after = contentsAt + estimatedSize * 2 + 2;
            byte[] range = PdfUpdate.Latin1.GetBytes(("[0 " + contentsAt + " " + after + " " + (output.Length - after)).PadRight(byteRange.Length - 1) + "]");
            Array.Copy(range, 0, output, rangeAt, range.Length);
            return output.Take((int)contentsAt).Concat(output.Skip((int)after)).ToArray();
        }

        // Puts the signature (DER) into /Contents and writes the signed document.
        internal void Close(byte[] pkcs7)
        {
            byte[] hex = PdfUpdate.Latin1.GetBytes(BitConverter.ToString(pkcs7).Replace("-", ""));
            Array.Copy(hex, 0, output, contentsAt + 1, hex.Length);
            stamper.os.Write(output, 0, output.Length);
            stamper.signed = true;
        }

        private static string Append(PdfUpdate u, PdfArray array, int num, int gen, string reference)
        {
            string items = array == null ? "" : u.Ser(array, num, gen, PdfUpdate.Ref);
            return items.Length > 2 ? items.Substring(0, items.Length - 1) + " " + reference + "]" : "[" + reference + "]";
        }

        // The appearance form: drawn by PDFsharp on a scratch page of the box's size, whose content and resources are copied.
        private void WriteAppearance(PdfUpdate u, int ap)
        {
            string bbox = "/BBox[0 0 " + PdfUpdate.Num(rect.Width) + " " + PdfUpdate.Num(rect.Height) + "]";
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                u.Write(ap, 0, "<</Type/XObject/Subtype/Form" + bbox + ">>", new byte[0]);
                return;
            }
            MemoryStream scratch = new MemoryStream();
            using (PdfDocument doc = new PdfDocument())
            {
                PdfPage p = doc.AddPage();
                p.Width = XUnit.FromPoint(rect.Width);
                p.Height = XUnit.FromPoint(rect.Height);
                using (XGraphics g = XGraphics.FromPdfPage(p))
                {
                    Draw(g, rect.Width, rect.Height);
                }
                doc.Save(scratch, false);
            }
            using (PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(scratch, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                PdfPage p = doc.Pages[0];
                MemoryStream content = new MemoryStream();
                for (int i = 0; i < p.Contents.Elements.Count; i++)
                {
                    byte[] part = p.Contents.Elements.GetDictionary(i).Stream.UnfilteredValue;
                    content.Write(part, 0, part.Length);
                    content.WriteByte((byte)'\n');
                }
                Dictionary<PdfObjectID, int> copied = new Dictionary<PdfObjectID, int>();
                string resources = p.Elements["/Resources"] == null ? "<<>>" : u.Ser(p.Elements["/Resources"], ap, 0, r => u.Copy(r, copied));
                u.Write(ap, 0, "<</Type/XObject/Subtype/Form" + bbox + "/Resources" + resources + ">>", content.ToArray());
            }
        }

        // Layer n2 as iText draws it (origin bottom-left, MARGIN around, the top 30% kept free in text-only mode).
        private void Draw(XGraphics g, float w, float h)
        {
            if (layer2 != null)
            {
                layer2.operations.ForEach(op => op(g, h));
                return;
            }
            Rectangle dataRect = null, imageRect = null;
            if (SignatureRenderingMode == RenderingMode.GRAPHIC_AND_DESCRIPTION && SignatureGraphic != null)
            {
                imageRect = h > w ? new Rectangle(MARGIN, h / 2, w - MARGIN, h) : new Rectangle(MARGIN, MARGIN, w / 2 - MARGIN, h - MARGIN);
                dataRect = h > w ? new Rectangle(MARGIN, MARGIN, w - MARGIN, h / 2 - MARGIN) : new Rectangle(w / 2 + MARGIN / 2, MARGIN, w - MARGIN / 2, h - MARGIN);
            }
            else if (SignatureRenderingMode == RenderingMode.GRAPHIC)
            {
                if (SignatureGraphic == null)
                {
                    throw new InvalidOperationException("A signature image must be present when rendering mode is graphic only.");
                }
                imageRect = new Rectangle(MARGIN, MARGIN, w - MARGIN, h - MARGIN);
            }
            else
            {
                dataRect = new Rectangle(MARGIN, MARGIN, w - MARGIN, h * (1 - TOP_SECTION) - MARGIN);
            }
            if (imageRect != null)
            {
                SignatureGraphic.ScaleToFit(imageRect.Width, imageRect.Height);
                float x = imageRect.Left + (imageRect.Width - SignatureGraphic.ScaledWidth) / 2;
                float y = imageRect.Bottom + (imageRect.Height - SignatureGraphic.ScaledHeight) / 2;
                g.DrawImage(SignatureGraphic.ToXImage(), x, h - y - SignatureGraphic.ScaledHeight, SignatureGraphic.ScaledWidth, SignatureGraphic.ScaledHeight);
            }
            if (dataRect != null)
            {
                if (Layer2Font == null)
                {
                    throw new InvalidOperationException("No font for the signature text.");
                }
                XFont font = Layer2Font.BaseFont.ToXFont(Layer2Font.Size, (Layer2Font.Style & Font.BOLD) != 0);
                XBrush brush = new XSolidBrush(Layer2Font.Color.ToXColor());
                float baseline = dataRect.Top;
                foreach (string line in Wrap(g, font, Layer2Text ?? "", dataRect.Width))
                {
                    baseline -= Layer2Font.Size;
                    if (baseline < dataRect.Bottom)
                    {
                        break;
                    }
                    g.DrawString(line, font, brush, dataRect.Left, h - baseline, XStringFormats.BaseLineLeft);
                }
            }
        }

        // Lines of at most width: the text's own lines, broken at spaces, or inside a word too long for one line.
        private static IEnumerable<string> Wrap(XGraphics g, XFont font, string text, float width)
        {
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (g.MeasureString(candidate, font).Width <= width)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0)
                    {
                        yield return line;
                    }
                    line = word;
                    while (line.Length > 1 && g.MeasureString(line, font).Width > width)
                    {
                        int cut = line.Length - 1;
                        while (cut > 1 && g.MeasureString(line.Substring(0, cut), font).Width > width)
                        {
                            cut--;
                        }
                        yield return line.Substring(0, cut);
                        line = line.Substring(cut);
                    }
                }
                yield return line;
            }
        }
    }
}
