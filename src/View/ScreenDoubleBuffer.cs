/*
 * Holds shared static drawing surfaces. One is a square off-screen bitmap for double buffering,
 * and two tall strips hold a cached scroll indicator, one narrow and one wide. The static
 * constructor creates them all once from the primary screen size and disposes them at shutdown.
 * GetScrollGraphics redraws a strip only when the requested indicator height has changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Prireria.JiveTalk.View
{
	public class ScreenDoubleBuffer
	{
		public const int SCROLL_WIDTH             = 6;
		public const int SCROLL_WIDTH_LARGE       = 12;
		public const int MIN_SCROLL_SCALE_HEIGHT  = 12;

		private static Bitmap   doubleBufferImage;
		private static Graphics doubleBufferGraphics;
		#pragma warning disable 414
		private static int wh;
		private static Bitmap   scrollBufferImage;
		private static Graphics scrollBufferGraphics;
		private static int      scrollScaleHeight = 0;
		private static Bitmap   scrollBufferImage12;
		private static Graphics scrollBuffer12Graphics;
		private static int      scrollScale12Height = 0;

		public static Bitmap Image 
		{
			get { return doubleBufferImage; }
		}


		public static Graphics Graphics
		{
			get { return doubleBufferGraphics; }
		}

		static ScreenDoubleBuffer()
		{
			Size screenSize = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size;
			// Using the larger screen side makes one square buffer cover both orientations. For
			// example, a 240x320 screen gives a 320x320 buffer.
			wh = Math.Max(screenSize.Width, screenSize.Height);

			doubleBufferImage = new Bitmap(wh, wh);
			doubleBufferGraphics = Graphics.FromImage(doubleBufferImage);

			scrollBufferImage = new Bitmap(DisplayUtils.scalew(8), wh);
			scrollBufferGraphics = Graphics.FromImage(scrollBufferImage);

			scrollBufferImage12 = new Bitmap(DisplayUtils.scalew(15), wh);
			scrollBuffer12Graphics = Graphics.FromImage(scrollBufferImage12);

			Startup.ShutdownEvent += new ShutdownEventHandler(onShutdown);
		}


		public static int GetScrollWidth(bool wide)
		{
			// The wide width matches the wide strip, which was created at scalew(15).
			return wide ? DisplayUtils.scalew(15) : DisplayUtils.scalew(SCROLL_WIDTH);
		}

		public static Graphics GetScrollGraphics(int newScrollScaleHeight, bool wide)
		{
			// Each variant has its own cached height. These start at zero, so the first call with
			// a nonzero height paints.
			int curScrollScaleHeight = (wide) ? scrollScale12Height : scrollScaleHeight;
			Graphics sg = wide ? scrollBuffer12Graphics : scrollBufferGraphics;
			if (newScrollScaleHeight != curScrollScaleHeight)
			{
				AlphaImage circle = ImageSet.GetAlphaImage(wide ? "black_circle_12" : "black_circle");
				circle = circle.ResizeByScale();
				Color backColor = wide  ? Color.FromArgb(0x999999) : Color.Transparent;
				sg.Clear(backColor);
				// The wide indicator is drawn two pixels in from the left edge of its strip.
				paintScrollItem(sg, circle, newScrollScaleHeight, wide ? 2 : 0);

				if (wide)
					scrollScale12Height = newScrollScaleHeight;
				else
					scrollScaleHeight = newScrollScaleHeight;
			}
			return sg;
		}

		private static void paintScrollItem(Graphics g, AlphaImage circle, int scrollHeight, int x)
		{
			circle.Draw(g, x, 0);

			// For example, with scrollHeight 40 and a circle 12 high, the top circle covers 0–12,
			// the bar covers 6–34 and the bottom circle covers 28–40, giving a rounded bar. When
			// scrollHeight is no taller than the circle, only the single circle is drawn.
			int middleHeight = scrollHeight - circle.Height;
			if (middleHeight > 0)
			{
				g.FillRectangle(NativeResources.SolidBrush(Color.Black), new Rectangle(x, circle.Height / 2, circle.Width, scrollHeight - circle.Height));
				circle.Draw(g, x, scrollHeight - circle.Height);
			}

		}

		private static void onShutdown(object sender, EventArgs args)
		{
			// Each Graphics object is disposed before its bitmap, and every field is nulled, so
			// Image and Graphics return null after shutdown.
			if (doubleBufferGraphics != null)
			{
				doubleBufferGraphics.Dispose();
				doubleBufferGraphics = null;
			}
			if (doubleBufferImage != null)
			{
				doubleBufferImage.Dispose();
				doubleBufferImage = null;
			}
			if (scrollBufferGraphics != null)
			{
				scrollBufferGraphics.Dispose();
				scrollBufferGraphics = null;
			}
			if (scrollBufferImage != null)
			{
				scrollBufferImage.Dispose();
				scrollBufferImage = null;
			}
			if (scrollBuffer12Graphics != null)
			{
				scrollBuffer12Graphics.Dispose();
				scrollBuffer12Graphics = null;
			}
			if (scrollBufferImage12 != null)
			{
				scrollBufferImage12.Dispose();
				scrollBufferImage12 = null;
			}
		}


	}
}
