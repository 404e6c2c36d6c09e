/*
 * Holds one cell of the emoticon grid: where its image is drawn, the cell rectangle used for hit
 * testing and highlighting, and the text it inserts. Positions are in scrolled-content
 * coordinates, so the highlight methods subtract the caller's vertical offset. One black mask
 * bitmap is shared by every entry; each constructor rebuilds it at that entry's cell size, and a
 * shutdown handler disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Prireria.DotNetUtils;

namespace Prireria.JiveTalk.View
{
    public class EmoticonEntry
    {
        public static Color highlightColor = Color.FromArgb(222, 227, 231); 
        public static int CELL_WIDTH_MULTIPLIER = 2;
        public static int CELL_HEIGHT_MULTIPLIER = 2;

        /// <summary>
        /// _x and _y place the image; _hx, _hy, _w and _h describe the surrounding cell.
        /// </summary>
        private int _x;
        private int _y;
        private int _hx;
        private int _hy;
        private int _w;
        private int _h;
        private AlphaImage _img;
        private string _value;
        private static Bitmap maskCellImage;
        private static Graphics maskCellGraphics;

        static EmoticonEntry()
        {
            Startup.ShutdownEvent += delegate(object sender, EventArgs e)
            {
                if (maskCellGraphics != null)
                {
                    maskCellGraphics.Dispose();
                    maskCellGraphics = null;
                }
                if (maskCellImage != null)
                {
                    maskCellImage.Dispose();
                    maskCellImage = null;
                }
            };
        }

        internal EmoticonEntry(int x, int y, AlphaImage img, int hx, int hy, int w, int h, string value)
        {
            _hx = hx;
            _hy = hy;

            _x = x;
            _y = y;
            _w = w;
            _h = h;
            _img = img;
            _value = value;

            // The old mask is disposed before it is replaced, so only one is alive; the picker
            // gives every cell the same size, so the most recently built mask fits any cell.
            if (maskCellGraphics != null) maskCellGraphics.Dispose();
            if (maskCellImage != null) maskCellImage.Dispose();
            maskCellImage = new Bitmap(_w, _h);
            maskCellGraphics = Graphics.FromImage(maskCellImage);
            maskCellGraphics.FillRectangle(NativeResources.SolidBrush(Color.Black), new Rectangle(0, 0, _w, _h));
        }

        internal void DoPaint(Graphics g)
        {
            _img.Draw(g, _x, _y);
        }

        internal void DoHighlightSelected(Graphics g, int yoffset)
        {
            // give offset for hight
            Rectangle rect = new Rectangle(_hx, _hy - yoffset, _w, _h);
            using (Pen pen = new Pen(highlightColor, 2))
                g.DrawRectangle(pen, rect);
        }

        internal void DoHighlight(Graphics g, int yoffset)
        {
            DoHighlightSelected(g, yoffset);
            // The shared mask is blended over the same cell rectangle, on top of the border drawn
            // first.
            ImageUtils.AlphaMask(g, 0x44, maskCellGraphics, _hx, _hy - yoffset, _w, _h);
        }

        internal bool Contains(int x, int y)
        {
            // Edges are inclusive, so a point on the boundary between two cells, such as x = _hx +
            // _w, lies in both, and the first entry scanned wins.
            return !(y < _hy || y > _hy + _h || x < _hx || x > _hx + _w);
        }

        internal string Value
        {
            get
            {
                return _value;
            }
        }

        internal int Bottom
        {
            get
            {
                return _hy + _h;
            }
        }

        internal int Top
        {
            get
            {
                return _hy;
            }
        }
    }
}
