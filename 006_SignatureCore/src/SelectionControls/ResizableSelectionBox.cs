using System.Drawing;
using System.Windows.Forms;
using PrivoRio;

namespace SelectionControls
{
    /// <summary>
    /// The picture box of PdfAdvancedOption on which the user places the signature: drag on the page to draw the
    /// rectangle, drag inside it to move it, drag its bottom-right handle to resize it. The rectangle is kept
    /// inside ClientBounds (the page image) once that is set.
    /// </summary>
    public class ResizableSelectionBox : PictureBox
    {
        /// <summary>
        /// Side of the square resize handle. It is also the smallest width and height a resize can
        /// leave, so the handle always fits inside the selection.
        /// </summary>
        private const int Grip = 8;
        private Rectangle selection;
        private Rectangle clientBounds;
        private Point dragStart;
        private Rectangle dragFrom;
        private int dragMode; // 0 none, 1 draw, 2 move, 3 resize

        public Rectangle SelectionBounds
        {
            get { return selection; }
            set { SetSelection(value); }
        }

        public Rectangle ClientBounds
        {
            get { return clientBounds; }
            set
            {
                // Setting the bounds re-fits the current selection at once, so a selection made
                // before the page image was known is pulled inside it.
                clientBounds = value;
                SetSelection(selection);
            }
        }

        public Rectangle GetSelection()
        {
            return selection;
        }

        public void SetSelection(Rectangle rectangle)
        {
            selection = Fit(rectangle);
            Invalidate();
        }

        public void SnapToLocation(SIG_LOCATION location)
        {
            // Before ClientBounds is set, the whole control is used. The selection keeps its size
            // and only moves to the chosen corner.
            Rectangle area = clientBounds.IsEmpty ? ClientRectangle : clientBounds;
            int x = location == SIG_LOCATION.TopLeft || location == SIG_LOCATION.BottomLeft ? area.Left : area.Right - selection.Width;
            int y = location == SIG_LOCATION.TopLeft || location == SIG_LOCATION.TopRight ? area.Top : area.Bottom - selection.Height;
            SetSelection(new Rectangle(x, y, selection.Width, selection.Height));
        }

        /// <summary>
        /// Shrinks the rectangle to fit first, then slides it inside ClientBounds. With bounds (0,
        /// 0, 100, 50), the rectangle (90, 10, 30, 20) becomes (70, 10, 30, 20). Empty bounds leave
        /// the rectangle unchanged.
        /// </summary>
        private Rectangle Fit(Rectangle r)
        {
            if (clientBounds.Width <= 0 || clientBounds.Height <= 0)
            {
                return r;
            }
            int width = System.Math.Min(r.Width, clientBounds.Width);
            int height = System.Math.Min(r.Height, clientBounds.Height);
            int x = System.Math.Max(clientBounds.Left, System.Math.Min(r.X, clientBounds.Right - width));
            int y = System.Math.Max(clientBounds.Top, System.Math.Min(r.Y, clientBounds.Bottom - height));
            return new Rectangle(x, y, width, height);
        }

        private Rectangle HandleBounds()
        {
            return new Rectangle(selection.Right - Grip, selection.Bottom - Grip, Grip, Grip);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            dragStart = e.Location;
            dragFrom = selection;
            // The handle is tested before the body because the handle lies inside the selection.
            dragMode = HandleBounds().Contains(e.Location) ? 3 : selection.Contains(e.Location) ? 2 : 1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Offsets are measured from the press point and applied to dragFrom, so clamping on
            // one move does not add up over the following moves.
            int dx = e.X - dragStart.X, dy = e.Y - dragStart.Y;
            if (dragMode == 1)
            {
                // Dragging in any direction gives a positive size. Dragging back to the start
                // point gives a zero-size selection.
                SetSelection(new Rectangle(System.Math.Min(dragStart.X, e.X), System.Math.Min(dragStart.Y, e.Y), System.Math.Abs(dx), System.Math.Abs(dy)));
            }
            else if (dragMode == 2)
            {
                SetSelection(new Rectangle(dragFrom.X + dx, dragFrom.Y + dy, dragFrom.Width, dragFrom.Height));
            }
            else if (dragMode == 3)
            {
                SetSelection(new Rectangle(dragFrom.X, dragFrom.Y, System.Math.Max(Grip, dragFrom.Width + dx), System.Math.Max(Grip, dragFrom.Height + dy)));
            }
            // This also runs on plain hover, with dragMode 0, where only the cursor changes.
            // During a resize the resize cursor stays even if the pointer leaves the handle.
            Cursor = dragMode == 3 || HandleBounds().Contains(e.Location) ? Cursors.SizeNWSE : selection.Contains(e.Location) ? Cursors.SizeAll : Cursors.Cross;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragMode = 0;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            using (Brush fill = new SolidBrush(Color.FromArgb(60, Color.RoyalBlue)))
            using (Pen border = new Pen(Color.RoyalBlue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            {
                pe.Graphics.FillRectangle(fill, selection);
                pe.Graphics.DrawRectangle(border, selection);
                pe.Graphics.FillRectangle(Brushes.RoyalBlue, HandleBounds());
            }
        }
    }
}
