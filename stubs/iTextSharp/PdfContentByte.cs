// Stand-in for iTextSharp 5's BaseFont and PdfContentByte (not served here): only the members SignatureCore calls.
// A layer's drawing is recorded in iText's bottom-left coordinates and replayed on a PDFsharp XGraphics.
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using iTextSharp.text;

namespace iTextSharp.text.pdf
{
    public class BaseFont
    {
        internal readonly string family;
        internal readonly bool unicode;

        internal BaseFont(byte[] ttf, bool unicode)
        {
            family = FontFileResolver.Register(ttf);
            this.unicode = unicode;
            Subset = true;
        }

        // false embeds the whole font file, as iText does.
        public bool Subset { get; set; }

        internal XFont ToXFont(float size, bool bold)
        {
            return new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(unicode ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi,
                    Subset ? PdfFontEmbedding.TryComputeSubset : PdfFontEmbedding.EmbedCompleteFontFile));
        }
    }

    public class PdfContentByte
    {
        public const int ALIGN_LEFT = 0;

        // each operation draws on a graphics of the given height (y is flipped)
        internal readonly List<Action<XGraphics, double>> operations = new List<Action<XGraphics, double>>();
        private XColor fill = XColors.Black;
        private BaseFont font;
        private float fontSize;
        private bool inText;

        internal PdfContentByte()
        {
        }

        public void AddImage(Image image)
        {
            float x = image.AbsoluteX, y = image.AbsoluteY, w = image.ScaledWidth, h = image.ScaledHeight;
            operations.Add((g, height) => g.DrawImage(image.ToXImage(), x, height - y - h, w, h));
        }

        public void BeginText()
        {
            if (inText)
            {
                // iText throws IllegalPdfSyntaxException for unbalanced text operators; this stub
                // throws InvalidOperationException, so a catch for iText's type misses it.
                throw new InvalidOperationException("Unbalanced begin/end text operators.");
            }
            inText = true;
        }

        public void EndText()
        {
            if (!inText)
            {
                throw new InvalidOperationException("Unbalanced begin/end text operators.");
            }
            inText = false;
        }

        public void SetRGBColorFill(int red, int green, int blue)
        {
            fill = XColor.FromArgb(red, green, blue);
        }

        public void SetFontAndSize(BaseFont bf, float size)
        {
            font = bf;
            fontSize = size;
        }

        public void ShowTextAligned(int alignment, string text, float x, float y, float rotation)
        {
            if (!inText || font == null)
            {
                throw new InvalidOperationException("Font and size must be set inside BeginText before writing any text.");
            }
            XFont xfont = font.ToXFont(fontSize, false);
            XBrush brush = new XSolidBrush(fill);
            XStringFormat format = alignment == 1 ? XStringFormats.BaseLineCenter : alignment == 2 ? XStringFormats.BaseLineRight : XStringFormats.BaseLineLeft;
            operations.Add((g, height) =>
            {
                XGraphicsState state = g.Save();
                g.RotateAtTransform(-rotation, new XPoint(x, height - y));
                g.DrawString(text, xfont, brush, x, height - y, format);
                g.Restore(state);
            });
        }
    }
}
