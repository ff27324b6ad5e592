/*
 * Shows a scrollable grid of picture tiles in a user control and lets the user select one and open
 * its link. Add scales each image to a bitmap whose longer side is 120 pixels and stores it with
 * its link and list position. updateRowsCols then works out the column count, row count, cell size
 * and scroll height from the client width. OnPaint redraws only the rows inside the clip area,
 * while Add and OnMouseDown draw single tiles straight away. selectedIndex ties together the
 * highlight frame, the Url property and the double-click launch.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Drawing;

namespace YoutubeNet
{
    /// <summary>
    /// Holds a stored bitmap, its link and the list position it had when added; Url and OnMouseDown
    /// find the selected tile by comparing Index with selectedIndex.
    /// </summary>
    public struct Thumbnail
    {
        private Bitmap m_ThumbnailImage;
        private string m_sUrl;
        private int m_nIndex;
        public Thumbnail(Bitmap Thumbnail, string sUrl, int nIndex)
        {
            m_ThumbnailImage = Thumbnail;
            m_sUrl = sUrl;
            m_nIndex = nIndex;
        }

        public Bitmap ThumbnailImage
        {
            get { return m_ThumbnailImage; }
        }

        public string Url
        {
            get { return m_sUrl; }
        }

        public int Index
        {
            get { return m_nIndex; }
        }
    }

    public class ThumbnailControl : System.Windows.Forms.UserControl
    {
        private const int baseSize = 120;
        private const int padding = 2;
        /// <summary>
        /// Side of the square box an image is fitted into; updateRowsCols sets it to setThumbSize,
        /// lowered whenever that would not fit inside a grid cell minus padding.
        /// </summary>
        private int thumbSize;
        /// <summary>
        /// The size given through ThumbnailSize, which the layout returns to once a cell is wide enough.
        /// </summary>
        private int setThumbSize;
        private int cols;
        private int rows;
        /// <summary>
        /// Width and height of one square cell, equal to the client width divided by cols.
        /// </summary>
        private int gridSize;

        /// <summary>
        /// -1 means no tile is selected.
        /// </summary>
        private int selectedIndex;

        private Pen framePen;
        private Pen frameErasePen;


        private System.Collections.ArrayList images = new System.Collections.ArrayList();

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public ThumbnailControl()
        {
            InitializeComponent();

            // to reduce flicker
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);

            BackColor = SystemColors.Window;
            framePen = new Pen(SystemColors.Highlight, 2);

            setThumbSize = thumbSize = 100;
            selectedIndex = -1;
            updateRowsCols();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
                framePen.Dispose();
                foreach (Thumbnail thumb in images)
                {
                    thumb.ThumbnailImage.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            //
            // ThumbnailList
            //
            this.Name = "ThumbnailList";
        }
        #endregion

        public void Add(Image img, string sUrl)
        {
            Bitmap thumb;
            if (img.Width > img.Height)
            {
                // Keeps the aspect ratio with the longer side at baseSize, e.g. a 640x480 image
                // becomes 120x90 (120*480/640).
                thumb = new Bitmap(img, baseSize, baseSize * img.Height / img.Width);
            }
            else
            {
                thumb = new Bitmap(img, baseSize * img.Width / img.Height, baseSize);
            }
            // images.Count is read before the add, so Index equals the tile's position in the
            // list.
            images.Add(new Thumbnail(thumb, sUrl, images.Count));
            updateRowsCols();
            // Draws only the new tile, unselected, instead of invalidating the whole control.
            using (Graphics g = CreateGraphics())
            {
                drawOne(g, images.Count - 1, false);
            }
        }

        private void drawImageCenter(Graphics g, Image image, 
            int x, int y, int w, int h)
        {
            // Scales by the smaller of the two ratios so the image fits both ways, e.g. a 120x90
            // image in a 96x96 box gets ratio 0.8, is drawn at 96x72 and is offset 12 down.
            float rw = (float)w / (float)image.Width;
            float rh = (float)h / (float)image.Height;
            float ratio = System.Math.Min(rw, rh);
            rw = image.Width * ratio;
            rh = image.Height * ratio;
            g.DrawImage(image, x + (w - rw) / 2, y + (h - rh) / 2, rw, rh);
        }

        private void drawFrameRectangle(Graphics g, 
            int x, int y, int w, int h, bool draw)
        {
            // The erase pen takes the current BackColor and the same 2-pixel width, so drawing
            // over a frame with it hides the frame.
            frameErasePen = new Pen(BackColor, 2);
            Pen p = (draw) ? framePen : frameErasePen;
            // Inset by 2 pixels so the 2-pixel stroke stays inside the cell.
            g.DrawRectangle(p, x + 2, y + 2, w - 4, h - 4);
            frameErasePen.Dispose();
        }

        private void drawOne(Graphics g, int index, bool selected)
        {
            int col = index % cols;
            int row = index / cols;

            Thumbnail thumb = (Thumbnail)images[index];

            // Centres the thumbSize box in the cell and shrinks it by padding on each side;
            // AutoScrollPosition.Y is zero or negative, so adding it moves tiles up as the user
            // scrolls.
            drawImageCenter(g, thumb.ThumbnailImage,
                col * gridSize + (gridSize - thumbSize) / 2 + padding,
                row * gridSize + (gridSize - thumbSize) / 2 + padding +
                AutoScrollPosition.Y,
                thumbSize - padding * 2, thumbSize - padding * 2);

            if (selected)
            {
                drawFrame(g, index, true);
            }
        }

        private void drawFrame(Graphics g, int index, bool draw)
        {
            int col = index % cols;
            int row = index / cols;
            drawFrameRectangle(g,
                col * gridSize,
                row * gridSize + AutoScrollPosition.Y,
                gridSize, gridSize, draw);
        }

        private void updateRowsCols()
        {
            // Returns before the control has a width, leaving the earlier layout values in place.
            if (ClientSize.Width <= 0)
            {
                return;
            }
            cols = ClientSize.Width / (setThumbSize + padding * 2);
            // At least one column, so a narrow control gets one full-width cell and thumbSize is
            // reduced to fit it.
            if (cols == 0)
            {
                cols = 1;
            }
            gridSize = ClientSize.Width / cols;

            // Rounds up, e.g. width 330 with setThumbSize 100 gives 3 columns of 110 pixels, and 7
            // images give 3 rows and a scroll height of 330.
            rows = images.Count / cols;
            if (images.Count % cols > 0)
            {
                rows++;
            }
            thumbSize = setThumbSize;
            if (thumbSize > gridSize - padding * 2)
            {
                thumbSize = gridSize - padding * 2;
            }
            AutoScrollMinSize = new Size(0, rows * gridSize);
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
        }

        public String Url
        {
            get 
            {
                if(selectedIndex == -1)
                {
                    return "";
                }
                // Linear search by Index; returns an empty string when nothing is selected or
                // nothing matches.
                foreach(Thumbnail thumb in images)
                {
                    if (thumb.Index == selectedIndex)
                    {
                        return thumb.Url;
                    }
                }
                return "";
            }
        }

        public int ThumbnailSize
        {
            get
            {
                return thumbSize;
            }
            set
            {
                // The value is stored even with no images and takes effect at the next Add, resize
                // or Clear.
                setThumbSize = thumbSize = value;
                if (images.Count == 0)
                {
                    return;
                }
                updateRowsCols();
                Invalidate();
            }
        }

        public void Clear()
        {
            foreach (Thumbnail thumb in images)
            {
                // The bitmaps were created in Add, so the control disposes them; the caller's
                // source images are left alone.
                thumb.ThumbnailImage.Dispose();
            }
            images.Clear();

            selectedIndex = -1;
            updateRowsCols();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Turns the clip rectangle into content rows, e.g. scrolled 200 with a clip from 0 to
            // 150 and gridSize 110 gives rows 1 to 4, so indexes 3 up to 12 or the image count.
            int firstRow = (-AutoScrollPosition.Y + e.ClipRectangle.Y) / gridSize;
            int lastRow = (-AutoScrollPosition.Y + e.ClipRectangle.Y +
                e.ClipRectangle.Height) / gridSize + 1;

            int firstIndex = firstRow * cols;
            int lastIndex = System.Math.Min(lastRow * cols, images.Count);

            for (int index = firstIndex; index < lastIndex; ++index)
            {
                drawOne(e.Graphics, index, index == selectedIndex);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            updateRowsCols();
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Subtracting the negative scroll offset turns the click point into a position within
            // the whole grid.
            int col = e.X / gridSize;
            int row = (e.Y - AutoScrollPosition.Y) / gridSize;
            int index = row * cols + col;

            // Clicks in empty cells past the last tile, or in the pixels right of the last column,
            // are ignored.
            if (col >= cols || index > images.Count - 1)
            {
                return;
            }

            if (index != selectedIndex)
            {
                using (Graphics g = CreateGraphics())
                {
                    if (selectedIndex != -1)
                    {
                        // Covers the old frame with the background colour and redraws that image
                        // before framing the new selection.
                        drawFrame(g, selectedIndex, false);
                        drawOne(g, selectedIndex, false);
                    }
                    selectedIndex = index;
                    drawOne(g, selectedIndex, true);
                }
            }

            // The second click of a double-click only runs the launch once the tile is already
            // selected.
            if (e.Clicks == 2)
            {
                string pathToOpen = "";
                foreach(Thumbnail thumb in images)
                {
                    if(thumb.Index == selectedIndex) 
                    {
                        pathToOpen = thumb.Url; 
                        break;
                    }
                }
                Uri linkUri;
                // Only absolute http or https links are passed to the shell; errors from starting
                // the process are swallowed.
                if (Uri.TryCreate(pathToOpen, UriKind.Absolute, out linkUri) &&
                    (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                {
                    try
                    {
                        frmYoutube.OpenUrl(linkUri.AbsoluteUri);
                    }
                    catch { }
                }
            }

            base.OnMouseDown(e);
        }
    }
}
