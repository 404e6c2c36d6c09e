// Stand-in for the device's Microsoft.WindowsCE.Forms assembly (Windows Mobile): the soft input
// panel, which this machine does not have, and the LOGFONT types that ImageUtils.createFont uses.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public event EventHandler EnabledChanged;

		// No soft input panel here: it never opens, so it takes no room.
		public bool Enabled
		{
			get { return false; }
			set { }
		}

		public Rectangle Bounds
		{
			get { return Rectangle.Empty; }
		}
	}

	public enum LogFontWeight { Normal = 400, Bold = 700 }
	public enum LogFontCharSet : byte { Default = 1 }
	public enum LogFontPrecision : byte { Default = 0 }
	public enum LogFontClipPrecision : byte { Default = 0 }
	public enum LogFontQuality : byte { ClearType = 5 }
	public enum LogFontPitchAndFamily : byte { Default = 0 }

	[StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	public class LogFont
	{
		public int Height;
		public int Width;
		public int Escapement;
		public int Orientation;
		public LogFontWeight Weight;
		public byte Italic;
		public byte Underline;
		public byte StrikeOut;
		public LogFontCharSet CharSet;
		public LogFontPrecision OutPrecision;
		public LogFontClipPrecision ClipPrecision;
		public LogFontQuality Quality;
		public LogFontPitchAndFamily PitchAndFamily;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string FaceName;
	}
}
