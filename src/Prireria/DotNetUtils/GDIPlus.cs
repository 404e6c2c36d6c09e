using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Prireria.DotNetUtils
{
	/// <summary>
	/// Holds P/Invoke declarations for the GDI text and brush calls of coredll, plus measuring and
	/// drawing helpers over them.
	/// </summary>
	public sealed class GDIPlus
	{
		public struct SIZE
		{
			public int cx;
			public int cy;
		}

		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		private const uint DT_WORDBREAK    = 0x00000010;
		private const uint DT_SINGLELINE   = 0x00000020;
		private const uint DT_CALCRECT     = 0x00000400;
		private const uint DT_NOPREFIX     = 0x00000800;
		private const uint DT_END_ELLIPSIS = 0x00008000;

		[DllImport("coredll.dll", CharSet=CharSet.Unicode)]
		public static extern bool GetTextExtentExPoint(IntPtr hdc, string lpszStr, int cchString,
		                                               int nMaxExtent, out int lpnFit, int[] alpDx,
		                                               ref SIZE lpSize);
		[DllImport("coredll.dll", CharSet=CharSet.Unicode)]
		public static extern int DrawText(IntPtr hdc, string lpString, int nCount, ref RECT lpRect,
		                                  uint uFormat);
		[DllImport("coredll.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
		[DllImport("coredll.dll")]
		public static extern bool DeleteObject(IntPtr hObject);
		[DllImport("coredll.dll")]
		public static extern IntPtr CreateSolidBrush(int crColor);
		[DllImport("coredll.dll")]
		public static extern int SetTextColor(IntPtr hdc, int crColor);
		[DllImport("coredll.dll")]
		public static extern int SetBkColor(IntPtr hdc, int crColor);
		[DllImport("coredll.dll")]
		public static extern int SetBkMode(IntPtr hdc, int iBkMode);

		/// <summary>
		/// A COLORREF is 0x00BBGGRR, so red 0x12, green 0x34, blue 0x56 gives 0x00563412.
		/// </summary>
		public static int ToWin32(Color color)
		{
			return color.R | (color.G << 8) | (color.B << 16);
		}

		/// <summary>
		/// The font stays selected into hdc afterwards, so GetTextExtentExPoint on the same hdc
		/// measures in it. Without wrap the text is one line, cut to width with an ellipsis.
		/// </summary>
		public static Size MeasureString(IntPtr hdc, bool noPrefix, string text, IntPtr hfont,
		                                 int width, bool wrap)
		{
			RECT r = new RECT();
			r.right = width;
			SelectObject(hdc, hfont);
			DrawText(hdc, text, text.Length, ref r, DT_CALCRECT | (noPrefix ? DT_NOPREFIX : 0)
			         | (wrap ? DT_WORDBREAK : DT_SINGLELINE | DT_END_ELLIPSIS));
			return new Size(r.right - r.left, r.bottom - r.top);
		}

		/// <summary>
		/// Draws one line into rect, ending in an ellipsis if it does not fit, and returns the size
		/// it takes.
		/// </summary>
		public static Size DrawStringEllipsis(IntPtr hdc, string text, IntPtr hfont, Color color,
		                                      Rectangle rect)
		{
			RECT r = new RECT();
			r.left = rect.Left;
			r.top = rect.Top;
			r.right = rect.Right;
			r.bottom = rect.Bottom;
			Size size = MeasureString(hdc, true, text, hfont, rect.Width, false);
			SetTextColor(hdc, ToWin32(color));
			DrawText(hdc, text, text.Length, ref r, DT_SINGLELINE | DT_END_ELLIPSIS | DT_NOPREFIX);
			return size;
		}
	}
}
