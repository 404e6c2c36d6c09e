/*
 * Static display helpers for a Windows Forms UI. A static constructor runs first: it reads the
 * horizontal DPI, the longer and shorter sides of the primary screen, and the height of a sample
 * string in the buddy list font, and the properties and scale helpers expose these. The text
 * helpers measure and split strings against pixel widths, mostly through GDIPlus calls on the
 * shared NativeResources scrap graphics handle. GetCharsForWidth is the base count that the
 * word-breaking, first-line and ellipsis methods build on. Other members build menu items, show
 * message boxes, minimize a form, and map service codes to display names and to combo-box
 * positions.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Prireria.DotNetUtils;
using Prireria.JiveTalk;

namespace Prireria.JiveTalk.View

{
	public class DisplayUtils
	{
		public static float DEFAULT_DPI = 96.0f;
		/// <summary>
		/// Horizontal pixels per logical inch, set by the static constructor; GetScale divides it
		/// by DEFAULT_DPI, so 192 gives a scale of 2.0.
		/// </summary>
		public static int _dpi = 0;
		private static int landscapeWidth;
		private static int portraitWidth;
		private static int _listFontHeight;
		private const int SW_MINIMIZE = 6;
		
		/// <summary>
		/// Intersects two inclusive row ranges: 2..8 and 5..10 give 5..8, 5..5 and 5..9 give the
		/// single row 5, and 2..4 and 5..10 give -1 for both outputs to mean no overlap.
		/// </summary>
		public static void CalculateOverlappedRows(
			int start1,
			int end1,
			int start2,
			int end2,
			out int firstRowOverlap,
			out int lastRowOverlap)
		{
			firstRowOverlap = Math.Max(start1, start2);
            lastRowOverlap = Math.Min(end1, end2);

			if (firstRowOverlap > lastRowOverlap)
			{
				firstRowOverlap = -1;
				lastRowOverlap = -1;
			}
		}

		/// <summary>
		/// Truncates the GDI+ float width to whole pixels; GetViewableString sums these per
		/// character, so rounding can add up.
		/// </summary>
		public static int StringWidth(String str, Font font, Graphics g)
		{
			return (int) (g.MeasureString(str, font).Width);
		}
		
		static DisplayUtils()
		{
			// The zero handle asks for the screen device context; until this runs, _dpi is 0 and
			// every scaled value would be 0.
			_dpi = Win32.GetDeviceCaps(IntPtr.Zero, Win32.LOGPIXELSX);
			
			Size dim = Screen.PrimaryScreen.Bounds.Size;
			
			// these are for our current phones, only
			landscapeWidth = Math.Max(dim.Width, dim.Height);
			portraitWidth = Math.Min(dim.Width, dim.Height);

			// calculate fonts and a bunch of stuffs
			Bitmap bitmap = new Bitmap(10, 10);
			// The 10x10 bitmap exists only to obtain a Graphics for measuring, and both objects
			// are disposed straight after.
			Graphics g = Graphics.FromImage(bitmap);
			DisplayUtils._listFontHeight = (int)g.MeasureString("fG", Fonts.font_buddyListLabel).Height;
			g.Dispose();
			bitmap.Dispose();
		}

		public static Size MeasureString(String text, Font font, int width)
		{
			return GDIPlus.MeasureString(NativeResources.ScrapGraphicsHandle, false, text,
				NativeResources.HFont(font), width, true);
		}
		public static Size MeasureString(String text, Font font)
		{
			// int.MaxValue as the width lets the text run without a width limit.
			return GDIPlus.MeasureString(NativeResources.ScrapGraphicsHandle, false, text,
				NativeResources.HFont(font), int.MaxValue, true);
		}
		
		public static Size DrawStringEllipsis(Graphics g, string text, Font font, Color color, Rectangle rect)
		{
		    // Between GetHdc and ReleaseHdc the Graphics must not be used for managed drawing, so
		    // the native draw happens in between.
		    IntPtr hdc = g.GetHdc();
			Size returnSize = GDIPlus.DrawStringEllipsis(hdc,
				text,
				NativeResources.HFont(font),
				color,
				rect);
			g.ReleaseHdc(hdc);
			return returnSize;
		}
		
		/// <summary>
		/// Returns the number of characters that will fit in the given pixel width on this device.
		/// This method accounts for word-wrapping.
		/// </summary>
		/// <param name="text">The text to measure</param>
		/// <param name="width">The pixel width</param>
		/// <returns>The number of characters from text that will fit into width pixels</returns>
		public static int GetCharsForWidth(string text, int width)
		{
			// No font is passed, so the count depends on whatever font is selected into the scrap
			// handle.
			IntPtr hdc = NativeResources.ScrapGraphicsHandle;
			int charsThatFit = 0;
			GDIPlus.SIZE size = new GDIPlus.SIZE();
			// The per-character extents array is null because only the count of fitting characters
			// is needed.
			GDIPlus.GetTextExtentExPoint(hdc, text, text.Length, width, out charsThatFit, null, ref size);
			return charsThatFit;
		}
		
		/// <summary>
		/// Breaks existing text, may break words as necessary.
		/// </summary>
		/// <param name="text">Text to break up</param>
		/// <param name="width">The available width</param>
		/// <param name="line">The portion that will fit on this line</param>
		/// <param name="remainingText">The portion that may not fit in required width</param>
		/// <param name="brokeAtWord">False if the fitting text held no space to break at</param>
		public static void GetCharsForWidthBreakWords(string text, int width, out string line, out string remainingText, out bool brokeAtWord)
		{
			// Example: "hello world again" with 8 fitting chars gives line "hello wo"; no newline,
			// the text is not all shown, and the last space is at 5, so line becomes "hello" and
			// remainingText "world again".
			int displayableLength = GetCharsForWidth(text, width);
			line = text.Substring(0, displayableLength);
			
			int lastSpaceIndex = -1;
			brokeAtWord = true; // until proven false
			
			// Check for embedded \n chars
			int newlineIndex = line.IndexOf('\n');
			// Only a newline within the fitting part counts: "hi\nthere" gives line "hi" and
			// remainingText "there", dropping the newline itself.
			if (newlineIndex != -1)
			{
				line = line.Split('\n')[0];
				string lineAndNewline = line + '\n';
				remainingText = text.Remove(0, lineAndNewline.Length);
				if (line.Length == 0)
				{
					line = " "; // must use a space, doesn't seem to May be a bug with paintStringEllipsis
				}
			}
			else if (text.Length == displayableLength)
			{
				line = text;
				remainingText = "";
			}
			else
			{
				remainingText = text.Substring(displayableLength);
				// The break falls just before a space, so the line stays whole and the leading
				// spaces are trimmed from the remainder.
				if (remainingText.IndexOf(" ") == 0)
				{
					remainingText = remainingText.TrimStart(new char[] { ' ' });
				}
				else if (line.LastIndexOf(" ") == 0)
				{
					// The fitting part's only space is its first character, so that space is
					// trimmed while remainingText keeps the original split point.
					line = line.TrimStart(new char[] { ' ' });
				}
				else if (line.LastIndexOf(" ") != -1)
				{
					lastSpaceIndex = line.LastIndexOf(" ");
					line = line.Substring(0, lastSpaceIndex);
					remainingText = text.Substring(lastSpaceIndex+1); 
				}
				else
				{
					// No space to break at, so the line is cut mid-word and callers may try
					// another break rule.
					brokeAtWord = false;
				}
			}
		}
		
		public static void GetCharsForWidthBreakPunctuation(string text, int width, out string line, out string remainingText)
		{
			bool brokeAtWord;
			// Punctuation is tried only when the word break found no space.
			GetCharsForWidthBreakWords(text, width, out line, out remainingText, out brokeAtWord);
			
			// We only do this if we broke on word itself, no sense breaking on punctuation, if we had spaces
			// to choose from on line of fitting text
			if (!brokeAtWord)
			{
				// Characters are tried in the order of punctuationBreaks, so the first listed mark
				// found wins, not the earliest position; the mark stays on the line.
				foreach (char c in ChatUtils.punctuationBreaks)
				{
					int index = line.IndexOf(c);
					
					// if found break on punctuation on the .. or even on first line of fitting text
					if (index > 0 && index <= line.Length)
					{
						line = line.Substring(0, index+1);
						remainingText = text.Substring(index+1);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Works like the word-break logic but ignores newlines; with the "hello world again"
		/// example it returns 5, the index of the last space, so the space itself is not counted.
		/// </summary>
		public static int GetCharsOnFirstLine(string text, int width)
		{
			int displayableLength = GetCharsForWidth(text, width);
			if (text.Length == displayableLength) return displayableLength;
			
			string line = text.Substring(0, displayableLength);
			string remainingText = text.Substring(displayableLength);
			if (remainingText.IndexOf(" ") == 0) return displayableLength;
			if (line.LastIndexOf(" ") == 0) line = text.Substring(0, displayableLength).TrimStart(new char[] { ' '});
			if (line.LastIndexOf(" ") != -1) return line.LastIndexOf(" ");
			return displayableLength;
		}

		public static string GetElipsisText(string text, int width)
		{
			int displayableLength = GetCharsForWidth(text, width);
			if (displayableLength == text.Length) return text;
			// Example: 20 chars with 10 fitting gives the first 7 plus "...", ten characters in
			// all; Math.Max keeps the count from going negative when fewer than three fit.
			return text.Substring(0, Math.Max(0, displayableLength - 3)) + "...";
		}
		
		public static Size MeasureStringEllipsis(String text, Font font, int width)
		{
			return GDIPlus.MeasureString(NativeResources.ScrapGraphicsHandle, false, text,
				NativeResources.HFont(font), width, false);
		}
		
		public static String GetViewableString(int availableWidth, Font font, String text, Graphics g)
		{
			int width = StringWidth(text, font, g);
			if (width <= availableWidth)
				return text;
		
			// The width of "a" gives a first guess at the count, e.g. 100 pixels at 10 per char
			// starts at 10 characters.
			int cw = StringWidth("a", font, g);
			int chars = Math.Min(availableWidth / cw, text.Length);
			width = StringWidth(text.Substring(0, chars), font, g);
			// Room for "..." is reserved before adjusting the count.
			availableWidth -= StringWidth("...", font, g);
			// Grows one character at a time while under budget, then the next loop removes
			// characters until the sum fits.
			while (width < availableWidth && chars < text.Length) {
				width += StringWidth(""+text[chars], font, g);
				chars ++;
			}
			while (width > availableWidth && chars > 0) {
				chars --;
				width -= StringWidth(""+text[chars], font, g);
			}
			return text.Substring(0, chars)+"...";
		}

		public static int LandscapeWidth {
			get { return landscapeWidth; }
		}
		public static int PortraitWidth {
			get { return portraitWidth; }
		}
		public static int ListFontHeight {
			get { return _listFontHeight; }
		}

	 #region Misc (none DEVICE optimized) utilities

		public static MenuItem CreateMenuItem(string label, EventHandler click)
		{
			MenuItem item = new MenuItem();
			item.Text = label;
			// A null handler is allowed and leaves the item without a click action.
			if (click != null) item.Click += click;
			return item;
		}
		public static MenuItem CreateMenuSeparator()
		{
			MenuItem item = new MenuItem();
			// Windows Forms menus show a "-" item as a separator line.
			item.Text = "-";
			return item;
		}

		public static void MinimizeWindow(Form form)
		{
			Win32.ShowWindow(form.Handle, SW_MINIMIZE);
		}

		#endregion

	#region Error dialogs
		
		public static void ShowError(string msg, string caption, Exception ex)
		{
			// With msg "Save failed" and an exception, the text becomes "Save failed", a blank
			// line, then the exception type and its Message; a null caption shows "Error".
			string message = "";
			if (msg != null)
				message += msg;
			if (ex != null)
				message += (message.Length > 0 ? "\n\n" : "") + ex.GetType() + ": " + ex.Message;
			
			MessageBox.Show(
				message,
				caption == null ? "Error" : caption,
				MessageBoxButtons.OK,
				MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button1);
		}

    #endregion
    
    
    #region Placeholder dialogs
    	
    	
    	public static void ToDo()
    	{
    		
    		MessageBox.Show(
				"This feature is under construction...",
				"Coming Soon...",
				MessageBoxButtons.OK,
				MessageBoxIcon.None,
				MessageBoxDefaultButton.Button1);
    	
    	}
    	
    	#endregion

    	public static string GetServiceDisplayName(string service)
		{
			// Any code not matched, "yahoo" included, falls through to "Yahoo! Messenger"; a null
			// service throws from the Equals call.
			if (service.Equals("aim")) return "AOL Instant Messenger";
			else if (service.Equals("gtalk")) return "Google Talk";
			else if (service.Equals("icq")) return "ICQ";
			else if (service.Equals("jabber")) return "Jabber";
			else if (service.Equals("msim")) return "MySpace IM";
			else if (service.Equals("msn")) return "Windows Live / MSN";
			else if (service.Equals("sametime")) return "IBM Lotus Sametime";
			else return "Yahoo! Messenger";
		}
		
		public static int scalew(int val)
		{
			// scalew and scaleh both use the horizontal DPI scale, so at 192 DPI either turns 10
			// into 20.
			return (int) (val*GetScale());
		}

		
		public static int scaleh(int val)
		{
			return (int) (val*GetScale());
		}
		
		public static int GetDPI()
		{
			return _dpi;
		}
		
		public static float GetScale()
		{
			return _dpi/DEFAULT_DPI;
		}
		
		public static ComboBox.ObjectCollection getNewtorkComboBoxItems(ComboBox.ObjectCollection networks)
        {
            // The order here matches serviceToIndex and indexToService, so a selected index maps
            // back to its code, e.g. index 1 is "sametime"; items are appended without clearing.
            networks.Add("AOL Instant Messenger");
            networks.Add("IBM Lotus Sametime");
            networks.Add("Google Talk");
            networks.Add("ICQ");
            networks.Add("Jabber");
            networks.Add("Windows Live / MSN");
            networks.Add("MySpace IM");
            networks.Add("Yahoo! Messenger");

            return networks;

        }
        
        public static int serviceToIndex(string service)
        {
            // Literal-first Equals means a null service reaches the final throw rather than
            // failing on the call.
            if ("aim".Equals(service)) return 0;
            else if ("sametime".Equals(service)) return 1;
            else if ("gtalk".Equals(service)) return 2;
            else if ("icq".Equals(service)) return 3;
            else if ("jabber".Equals(service)) return 4;
            else if ("msn".Equals(service)) return 5;
            else if ("msim".Equals(service)) return 6;
            else if ("yahoo".Equals(service)) return 7;
            else throw new ArgumentOutOfRangeException("Invalid service: " + service);
        }
        
        public static string indexToService(int index)
        {
            // Inverse of serviceToIndex; anything outside 0..7 throws.
            switch (index)
            {
                case 0: return "aim";
                case 1: return "sametime";
                case 2: return "gtalk";
                case 3: return "icq";
                case 4: return "jabber";
                case 5: return "msn";
                case 6: return "msim";
                case 7: return "yahoo";
                default: throw new System.ArgumentOutOfRangeException("Invalid Index: " + index);
            }
        }
	}
}
