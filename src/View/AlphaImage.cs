/*
 * Wraps a COM IImage so it can be drawn onto a GDI+ Graphics or a raw device context, with the
 * image size read once at construction. The plain Draw overloads all end in the HDC overload,
 * which calls the wrapped image's Draw. The background-color overloads render the image once over
 * a solid fill into a Bitmap, cache it per ARGB value and copy that bitmap. CreateThumbnail and
 * ResizeByScale build new wrappers, and Dispose releases the COM references the constructor took.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Prireria.DotNetUtils;
using System.Drawing;
using System.Drawing.Imaging;

namespace Prireria.JiveTalk.View
{
    public class AlphaImage: IDisposable
    {
        private IImage _wrapped = null;
        /// <summary>
        /// Interface pointer from GetComInterfaceForObject; it holds its own COM reference, which
        /// Dispose releases.
        /// </summary>
        private IntPtr _wrappedUnknown = IntPtr.Zero;
        private int _height = 0;
        private int _width = 0;
        /// <summary>
        /// Pre-composited copies keyed by background ARGB value, shared by both background-color
        /// Draw overloads and kept for the wrapper's lifetime.
        /// </summary>
        private Dictionary<int, Bitmap> _cacheImage;
        public AlphaImage(IImage wrapped)
        {
            _wrapped = wrapped;
            _wrappedUnknown = Marshal.GetComInterfaceForObject(_wrapped, typeof(IImage));
            ImageInfo info;
            wrapped.GetImageInfo(out info);
            _height = (int)info.Height;
            _width = (int)info.Width;

            _cacheImage = new Dictionary<int, Bitmap>(3);
        }

        public int Height
        {
            get { return _height; }
        }

        public int Width
        {
            get { return _width; }
        }

        public bool Draw(Graphics g, int x, int y)
        {
            // Other calls on g fail while its HDC is held, so the finally block returns it on
            // every path.
            IntPtr hdc = g.GetHdc();
            try
            {
                return Draw(hdc, x, y);
            }
            finally {
                g.ReleaseHdc(hdc);
            }
        }

        public bool Draw(Graphics g, int x, int y, int width, int height)
        {
            IntPtr hdc = g.GetHdc();
            try
            {
                return Draw(hdc, x, y, width, height);
            }
            finally
            {
                g.ReleaseHdc(hdc);
            }
        }

        public bool Draw(IntPtr hdc, int x, int y)
        {
            return Draw(hdc, x, y, Width, Height);
        }

        public bool Draw(IntPtr hdc, int x, int y, int width, int height)
        {
            // The third and fourth slots carry the right and bottom edges rather than a size:
            // x=10, y=5, width 20, height 8 puts 30 and 13 there.
            Rectangle rect = new Rectangle(x, y, x + width, y + height);
            try
            {
                _wrapped.Draw(hdc, ref rect, IntPtr.Zero);
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as false instead of reaching the caller.
                Log.error("unexpected exception when drawing IImage", e);
                return false;
            }
        }

       public void Draw(Graphics g, int x, int y, Color background, Rectangle rect)
        {
           Bitmap image;
           int argb = background.ToArgb();
           // On a miss the image is drawn once at full size over a fill of the background, so its
           // alpha blends against that color; later calls with the same color reuse the bitmap.
           if (!_cacheImage.TryGetValue(argb, out image))
           {
               image = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);
               Graphics imageGraphics = Graphics.FromImage(image);
               imageGraphics.Clear(background);
               this.Draw(imageGraphics, 0, 0);
               imageGraphics.Dispose();
               _cacheImage[argb] = image;
           }
           g.DrawImage(image, x, y, rect, GraphicsUnit.Pixel);
        }
       public void Draw(Graphics g, Color background, int x, int y)
       {
           Bitmap image;
           int argb = background.ToArgb();
           if (!_cacheImage.TryGetValue(argb, out image))
           {
               image = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);
               Graphics imageGraphics = Graphics.FromImage(image);
               imageGraphics.Clear(background);
               this.Draw(imageGraphics, 0, 0);
               imageGraphics.Dispose();
               _cacheImage[argb] = image;
           }
           g.DrawImage(image, x, y);
       }

       public AlphaImage CreateThumbnail(uint thumbWidth, uint thumbHeight)
       {
           IImage thumb = ImageUtils.Resize(_wrapped, thumbWidth, thumbHeight);
           // Null when the resize produces nothing.
           if (thumb == null) return null;
           return new AlphaImage(thumb);
       }

       public AlphaImage ResizeByScale()
       {
           // The result can be this same instance, at scale 1 or when resizing fails, so disposing
           // the result also disposes the original.
           if (DisplayUtils.GetScale() == 1)
               return this;
           IImage resized = ImageUtils.ResizeByScale(_wrapped, DisplayUtils.GetScale(), Width, Height);
           if (resized == null) return this;
           return new AlphaImage(resized);
       }
       #region IDisposable Members
       public void Dispose()
       {
           if (_wrappedUnknown != IntPtr.Zero) Marshal.Release(_wrappedUnknown);
           _wrappedUnknown = IntPtr.Zero;
           if (Marshal.IsComObject(_wrapped)) Marshal.FinalReleaseComObject(_wrapped);
       }
       #endregion
   }
}
