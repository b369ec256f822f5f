// Stand-in for iTextSharp 5 (not served here), namespace iTextSharp.text: only the types and members that
// SignatureCore's Pdf.cs and PdfAdvancedOption.cs call. Fonts and images are handed on to PDFsharp 6.2.4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Left = llx; Bottom = lly; Right = urx; Top = ury;
        }
        public float Left { get; private set; }
        public float Bottom { get; private set; }
        public float Right { get; private set; }
        public float Top { get; private set; }
        public float Width { get { return Right - Left; } }
        public float Height { get { return Top - Bottom; } }
    }

    public class BaseColor
    {
        public static readonly BaseColor BLUE = new BaseColor(0, 0, 255);
        public BaseColor(int red, int green, int blue)
        {
            R = red; G = green; B = blue;
        }
        public int R { get; private set; }
        public int G { get; private set; }
        public int B { get; private set; }
        internal XColor ToXColor() { return XColor.FromArgb(R, G, B); }
    }

    public class Font
    {
        public const int BOLD = 1;
        public Font(BaseFont baseFont, float size, int style, BaseColor color)
        {
            BaseFont = baseFont; Size = size; Style = style; Color = color;
        }
        public BaseFont BaseFont { get; private set; }
        public float Size { get; set; }
        public int Style { get; private set; }
        public BaseColor Color { get; private set; }
    }

    public static class FontFactory
    {
        // fontname is the path of a TrueType file; "Identity-H" asks for Unicode (CID) text as iText does.
        public static Font GetFont(string fontname, string encoding, bool embedded, float size, int style, BaseColor color)
        {
            return new Font(new BaseFont(File.ReadAllBytes(fontname), encoding == "Identity-H"), size, style, color ?? new BaseColor(0, 0, 0));
        }
    }

    public class Image
    {
        internal readonly byte[] data;
        private Image(byte[] data, int width, int height)
        {
            this.data = data; Width = width; Height = height; ScaledWidth = width; ScaledHeight = height;
        }
        // PNG, JPEG, BMP... as PDFsharp reads them; anything else throws, as iText does for unknown bytes.
        public static Image GetInstance(byte[] imgb)
        {
            using (XImage image = XImage.FromStream(new MemoryStream(imgb)))
            {
                return new Image(imgb, image.PixelWidth, image.PixelHeight);
            }
        }
        public float Width { get; private set; }
        public float Height { get; private set; }
        internal float ScaledWidth { get; private set; }
        internal float ScaledHeight { get; private set; }
        internal float AbsoluteX { get; private set; }
        internal float AbsoluteY { get; private set; }
        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            float scale = Math.Min(fitWidth / Width, fitHeight / Height);
            ScaledWidth = Width * scale;
            ScaledHeight = Height * scale;
        }
        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            AbsoluteX = absoluteX; AbsoluteY = absoluteY;
        }
        internal XImage ToXImage() { return XImage.FromStream(new MemoryStream(data)); }
    }

    // Serves the TrueType files of BaseFont to PDFsharp, one family per font file (named by its hash).
    internal class FontFileResolver : IFontResolver
    {
        private static readonly Dictionary<string, byte[]> fonts = new Dictionary<string, byte[]>();
        internal static string Register(byte[] ttf)
        {
            lock (fonts)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new FontFileResolver();
                }
                string family;
                using (SHA1 sha = SHA1.Create())
                {
                    family = "itx" + BitConverter.ToString(sha.ComputeHash(ttf)).Replace("-", "");
                }
                fonts[family] = ttf;
                return family;
            }
        }
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            lock (fonts)
            {
                return fonts.ContainsKey(familyName) ? new FontResolverInfo(familyName, bold, italic) : null;
            }
        }
        public byte[] GetFont(string faceName)
        {
            lock (fonts)
            {
                return fonts[faceName];
            }
        }
    }
}

namespace iTextSharp.text.html
{
    // Pdf.cs imports this namespace and calls nothing in it.
    internal static class NamespaceMarker
    {
    }
}
