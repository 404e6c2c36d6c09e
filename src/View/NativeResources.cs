/*
 * Caches GDI objects per colour or font inside one lazily created hidden Control, so drawing code
 * reuses brushes, pens and native handles instead of creating them on every paint. The static
 * methods route through INSTANCE; each getter creates its object the first time a key is asked for
 * and returns the cached one after that. On the shutdown event the instance disposes or deletes
 * everything it handed out, releases its scratch device context and is set to null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
    public class NativeResources : System.Windows.Forms.Control, IDisposable {
        /// <summary>
        /// Objects handed out are owned by this cache and shared, so callers must not dispose or
        /// delete them.
        /// </summary>
        private Dictionary<Color, Brush> brushes = new Dictionary<Color, Brush>();
        private Dictionary<Color, Pen> pens = new Dictionary<Color, Pen>();
        private Dictionary<Font, IntPtr> fonts = new Dictionary<Font, IntPtr>();
        private Dictionary<Color, IntPtr> hBrushes = new Dictionary<Color,IntPtr>();

        private Graphics scrapGraphics;
        private IntPtr scrapGraphicsPtr;        

        static NativeResources() {
            Startup.ShutdownEvent += new ShutdownEventHandler(Startup_ShutdownEvent);
        }

        private static NativeResources _instance;

        private static NativeResources INSTANCE {
            get {
                if( _instance == null )
                    _instance = new NativeResources();

                return _instance;
            }
        }

        private static void Startup_ShutdownEvent(object sender, EventArgs args) {
            if (_instance != null) {
                ((IDisposable)_instance).Dispose();
                _instance = null;
            }
        }

        private NativeResources() {
            scrapGraphics = this.CreateGraphics();
            // The scratch HDC stays acquired for the instance's lifetime and is released only in
            // Dispose.
            scrapGraphicsPtr = scrapGraphics.GetHdc();
        }

        public static Brush SolidBrush(Color color) {
            return INSTANCE.GetSolidBrush(color);
        }

        public static IntPtr HSolidBrush(Color color) {
            return INSTANCE.GetHSolidBrush(color);
        }

        public static IntPtr HFont(Font font) {
            return INSTANCE.GetFont(font);
        }

        public static Pen Pen(Color color) {
            return INSTANCE.GetPen(color);
        }

        public static IntPtr ScrapGraphicsHandle {
            get {
                return INSTANCE.GetScrapGraphicsHandle();
            }
        }

        private IntPtr GetFont(Font font) {
            IntPtr ptr;
            // Each Font key gets one HFONT from ToHfont, kept until Dispose deletes it.
            if (!fonts.TryGetValue(font, out ptr)) {
                ptr = font.ToHfont();
                fonts[font] = ptr;
            }
            return ptr;
        }
        
        private IntPtr GetHSolidBrush(Color color) {
            IntPtr ptr;
            if (!hBrushes.TryGetValue(color, out ptr)) {
                ptr = Prireria.DotNetUtils.GDIPlus.CreateSolidBrush(Prireria.DotNetUtils.GDIPlus.ToWin32(color));
                hBrushes[color] = ptr;
            }
            return ptr;
        }

        private Brush GetSolidBrush(Color color) {
            Brush brush;
            if (!brushes.TryGetValue(color, out brush)) {
                // Alpha is forced to 255, so colours differing only in alpha get separate entries
                // that draw identically.
                brush = new SolidBrush(Color.FromArgb(255, color)); // the device draws every colour opaque
                brushes[color] = brush;
            }
            return brush;
        }

        private Pen GetPen(Color color) {
            Pen pen;
            if (!pens.TryGetValue(color, out pen)) {
                pen = new Pen(Color.FromArgb(255, color));
                pens[color] = pen;
            }
            return pen;
        }

        private IntPtr GetScrapGraphicsHandle() {
            return scrapGraphicsPtr;
        }

        void IDisposable.Dispose() {
            foreach (Brush value in brushes.Values) {
                value.Dispose();
            }

            brushes.Clear();

            foreach (IntPtr value in fonts.Values) {
                Prireria.DotNetUtils.GDIPlus.DeleteObject(value);
            }

            fonts.Clear();

            foreach (IntPtr value in hBrushes.Values) {
                Prireria.DotNetUtils.GDIPlus.DeleteObject(value);
            }

            hBrushes.Clear();

            foreach (Pen value in pens.Values) {
                value.Dispose();
            }

            pens.Clear();

            if (scrapGraphics != null) {
                // ReleaseHdc has to come before disposing the Graphics that handed out the HDC.
                scrapGraphics.ReleaseHdc(scrapGraphicsPtr);
                scrapGraphics.Dispose();
            }

            base.Dispose();
        }
    }
}
