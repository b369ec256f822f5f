// Plain stand-in for PDFLibNet's PDFWrapper (a native PDF renderer, not to be had here): only the members the
// PdfAdvancedOption dialog calls. It takes the page sizes from the PDF (read by PDFsharp 6.2.4, at 72 dpi, so
// pixels are points) and draws each page as a blank white sheet with a grey border: no page content is rendered.
using System;
using System.Drawing;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PDFLibNet
{
    public class PDFWrapper
    {
        private PdfDocument document;
        private int currentPage = 1;

        public bool LoadPDF(Stream stream)
        {
            document = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            CurrentPage = 1;
            return true;
        }

        public int CurrentPage
        {
            get { return currentPage; }
            set
            {
                if (value < 1 || value > document.PageCount)
                {
                    throw new ArgumentOutOfRangeException("value", "No page " + value);
                }
                currentPage = value;
                PdfRectangle box = document.Pages[value - 1].MediaBox;
                PageWidth = (int)Math.Round(box.Width);
                PageHeight = (int)Math.Round(box.Height);
            }
        }

        public int PageWidth { get; private set; }
        public int PageHeight { get; private set; }

        // The area of the device context that DrawPageHDC paints.
        public Rectangle ClientBounds { get; set; }

        // The real renderer rasterizes the current page here; the blank sheet needs nothing prepared.
        public bool RenderPage(IntPtr handle)
        {
            return document != null;
        }

        public void DrawPageHDC(IntPtr hdc)
        {
            using (Graphics g = Graphics.FromHdc(hdc))
            {
                Rectangle area = ClientBounds.IsEmpty ? new Rectangle(0, 0, PageWidth, PageHeight) : ClientBounds;
                g.FillRectangle(Brushes.White, area);
                g.DrawRectangle(Pens.Gray, area.X, area.Y, area.Width - 1, area.Height - 1);
            }
        }
    }
}
