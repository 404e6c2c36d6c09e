/*
 * Helpers for drawing text, alpha-blending device contexts and loading images on Windows CE
 * through native GDI calls and an imaging factory. Fonts are built from a LogFont scaled by screen
 * DPI, text is drawn straight onto an HDC with GDIPlus interop, and blending goes through
 * PlatformAPIs.AlphaBlend. Images are decoded from embedded resources or byte arrays into IImage
 * objects, which can be rescaled or wrapped as AlphaImage; every factory-based call creates a new
 * factory.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;
using System.Drawing;
using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;
using System.IO;

using Prireria.JiveTalk.View;

namespace Prireria.DotNetUtils
{
    public class ImageUtils
    {
        public static Font createFont(string name, float size, FontStyle style)
        {
            LogFont lf = new LogFont();
            Control c = new Control();
            Graphics g = c.CreateGraphics();
            // Height is in device pixels: point size plus 4, times DpiY over 72 points per inch;
            // e.g. size 8 at 192 dpi gives 12*192/72 = 32, at 96 dpi 16. The throwaway Control is
            // only used to read DpiY.
            lf.Height = (int)((size + 4) * g.DpiY / 72);    // needed for proper scaling on HVGA/QVGA devices
            g.Dispose();
            c.Dispose();
            lf.Escapement = 0;
            lf.Orientation = lf.Escapement;
            lf.Width = 0;
            // FontStyle bits map one-to-one onto LogFont fields: 1 bold, 2 italic, 4 underline, 8
            // strikeout, in any combination.
            lf.Weight = ((byte)style & 0x01) != 0 ? LogFontWeight.Bold : LogFontWeight.Normal;
            lf.Italic = (byte)(((byte)style & 0x02) != 0 ? 1 : 0);
            lf.Underline = (byte)(((byte)style & 0x04) != 0 ? 1 : 0);
            lf.StrikeOut = (byte)(((byte)style & 0x08) != 0 ? 1 : 0);
            lf.CharSet = LogFontCharSet.Default;
            lf.OutPrecision = LogFontPrecision.Default;
            lf.ClipPrecision = LogFontClipPrecision.Default;
            lf.Quality = LogFontQuality.ClearType;
            lf.PitchAndFamily = LogFontPitchAndFamily.Default;
            lf.FaceName = name;

            return Font.FromLogFont(lf);
        }

        public static void drawString(Graphics g, string text, int x, int y, int width, int height, Color color, Font font)
        {
            IntPtr hdc = g.GetHdc();
            GDIPlus.SetTextColor(hdc, GDIPlus.ToWin32(color));
            GDIPlus.SetBkColor(hdc, GDIPlus.ToWin32(System.Drawing.Color.Empty));
            // Background mode 1 is GDI's transparent mode, so only the glyphs are painted and
            // nothing fills behind the text.
            GDIPlus.SetBkMode(hdc, 1);

            GDIPlus.RECT r = new GDIPlus.RECT();
            r.left = x;
            r.top = y;
            r.right = x + width;
            r.bottom = r.top + height;

            IntPtr oldFont = Prireria.DotNetUtils.GDIPlus.SelectObject(hdc, font.ToHfont());

            const uint DT_END_ELLIPSIS = 0x00008000;
            const uint DT_SINGLELINE = 0x00000020;

            // Text is laid out on one line inside the rectangle and ends in an ellipsis when it is
            // wider than width.
            int result = GDIPlus.DrawText(hdc, text, text.Length, ref r, DT_SINGLELINE | DT_END_ELLIPSIS);

            // The previous font has to be reselected before ReleaseHdc so the Graphics gets its DC
            // back as it was.
            GDIPlus.SelectObject(hdc, oldFont);
            g.ReleaseHdc(hdc);
        }

        /// <summary>
        /// Blends the whole source area with one constant alpha: BlendOp 0 is source-over and
        /// AlphaFormat 0 ignores per-pixel alpha. The source starts at (0,0) with the same size as
        /// the target, so nothing is stretched; alphaFactor 0 leaves the destination unchanged, 255
        /// copies the source.
        /// </summary>
        public static void AlphaMask(IntPtr hdcDst, byte alphaFactor, IntPtr hdcSrc, int left, int top, int width, int height) {
            BlendFunction func = new BlendFunction();
            func.BlendOp = 0x00;
            func.BlendFlags = 0;
            func.SourceConstantAlpha = alphaFactor;
            func.AlphaFormat = 0;

            PlatformAPIs.AlphaBlend(hdcDst, left, top, width, height, hdcSrc, 0, 0, width, height, func);
        }

        /// <summary>
        /// Takes both HDCs, blends, then releases them; between GetHdc and ReleaseHdc neither
        /// Graphics can be used through its managed drawing methods.
        /// </summary>
        public static void AlphaMask(Graphics g, byte alphaFactor, Graphics src, int left, int top, int width, int height) {
            IntPtr srcHdc = src.GetHdc();
            IntPtr hdc = g.GetHdc();
            AlphaMask(hdc, alphaFactor, srcHdc, left, top, width, height);
            src.ReleaseHdc(srcHdc);
            g.ReleaseHdc(hdc);
        }

        /// <summary>
        /// Like the first overload but reads the source from (srcLeft, srcTop), e.g. to blend one
        /// tile out of a larger strip.
        /// </summary>
        public static void AlphaMask(IntPtr hdcDst, byte alphaFactor, IntPtr hdcSrc, int left, int top, int srcLeft, int srcTop, int width, int height) {
            BlendFunction func = new BlendFunction();
            func.BlendOp = 0x00;
            func.BlendFlags = 0;
            func.SourceConstantAlpha = alphaFactor;
            func.AlphaFormat = 0;

            PlatformAPIs.AlphaBlend(hdcDst, left, top, width, height, hdcSrc, srcLeft, srcTop, width, height, func);
        }

        public static void AlphaMask(Graphics g, byte alphaFactor, Graphics src, int left, int top, int srcLeft, int srcTop, int width, int height) {
            IntPtr srcHdc = src.GetHdc();
            IntPtr hdc = g.GetHdc();
            AlphaMask(hdc, alphaFactor, srcHdc, left, top, srcLeft, srcTop, width, height);
            src.ReleaseHdc(srcHdc);
            g.ReleaseHdc(hdc);
        }

        public static IImage LoadImageDirect(string fullResourceName)
        {
            // Copies the manifest resource stream into a MemoryStream; GetBuffer may be longer than
            // the data, so ms.Length is passed as the real size.
            MemoryStream ms = new MemoryStream();
            Assembly.GetExecutingAssembly().GetManifestResourceStream(fullResourceName).CopyTo(ms);
            byte[] buffer = ms.GetBuffer();
            uint length = (uint)ms.Length;
            IImage image;
            ImagingFactory().CreateImageFromBuffer(buffer, length, BufferDisposalFlag.BufferDisposalFlagNone, out image);
            return image;
        }

        public static IImage LoadImageFromBytes(byte[] buffer) {
            // Null or buffers under 30 bytes return null without touching the factory.
            if (buffer == null || buffer.Length < 30)
                return null;

            IImage image;
            ImagingFactory().CreateImageFromBuffer(buffer, (uint)buffer.Length, BufferDisposalFlag.BufferDisposalFlagNone, out image);
            return image;
        }

        public static IImage Resize(IImage source, uint width, uint height)
        {
            IBitmapImage scaledImage;
            uint result = ImagingFactory().CreateBitmapFromImage(source, width, height, PixelFormatID.PixelFormat32bppARGB, InterpolationHint.InterpolationHintDefault, out scaledImage);
            // A nonzero HRESULT yields null; otherwise the result is a 32bpp ARGB bitmap of
            // exactly width by height.
            if (result != 0) return null;
            return (IImage)scaledImage;
        }

        public static IImage ResizeByScale(IImage source, float scale, int originalWidth, int originalHeight)
        {
            // Casting truncates: scale 0.5 on 101x60 gives 50x30.
            uint newWidth = (uint)(scale * originalWidth);
            uint newHeight = (uint)(scale * originalHeight);
            return Resize(source, newWidth, newHeight);
        }

        private static IImagingFactory ImagingFactory()
        {
            // Off Windows CE a ManagedImagingFactory is used; on the device the COM class is
            // created from its CLSID.
            if (Environment.OSVersion.Platform != PlatformID.WinCE) return new ManagedImagingFactory();
            return (IImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("327ABDA8-072B-11D3-9D7B-0000F81EF32E")));
        }

        public static Prireria.JiveTalk.View.AlphaImage ToAlphaImage(byte[] buffer) {
            IImage img = LoadImageFromBytes(buffer);

            if (img == null) 
                return null;

            return new Prireria.JiveTalk.View.AlphaImage(img);
        }
    }
}
