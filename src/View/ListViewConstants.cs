/*
 * Holds static layout spacings and colours shared by list rows. The int values are pixel offsets
 * that row renderers combine, and the colours come in selected and unselected pairs for row text,
 * offline entries, conversation text and panels.
 */
using System.Drawing;

namespace Prireria.JiveTalk.View
{
    public class ListViewConstants
    {
        /// <summary>
        /// SetStatusController adds the top and bottom insets plus 10 to the font height to get its
        /// row height, and halves rowInsetLeft plus textMargin to place the mode icon.
        /// </summary>
        public static int rowInsetTop = 2;
        public static int rowInsetBottom = 2;
        public static int rowInsetLeft = 2;
        public static int rowIndentLeft = 6;
        public static int rowInsetRight = 2;
        public static int textMargin = 4;
        public static int rowPanelMarginTop = 4;
        public static int rowPanelMarginBottom = 3;
        public static Color bgcolor = Color.FromArgb(0xffffff);
        public static Color bgcolor_alt = Color.FromArgb(0xecf3fe);
        /// <summary>
        /// A property rather than a field, so each read returns the current system highlight colour
        /// instead of a value fixed when the type loads.
        /// </summary>
        public static Color bgcolor_selected
        {
            get {
                return System.Drawing.SystemColors.Highlight;
            }
        }
        public static Color textcolor_selected = Color.FromArgb(0xffffff);
        public static Color textcolor_not_selected = Color.FromArgb(0x000000);
        public static Color textcolor_offline_selected = Color.FromArgb(0xe5e5e5);
        public static Color textcolor_offline = Color.FromArgb(0x757575);
        public static Color textcolor_conv_outgoing_selected = Color.FromArgb(0xa1cfff);
        public static Color textcolor_conv_outgoing = Color.FromArgb(0x6796c5);
        public static Color textcolor_conv_selected = Color.FromArgb(0xbad46e);
        public static Color textcolor_conv = Color.FromArgb(0x87b13b);
        public static Color bgcolor_panel = Color.FromArgb(0xf0f0f0);
        public static Color bordercolor_panel = Color.FromArgb(0xb1b1b1);
        public static Color bgcolor_panel_selected = Color.FromArgb(0xc0c0c0);
        public static Color bordercolor_panel_selected = Color.FromArgb(0x999999);
        public static Color textcolor_panel_not_selected = Color.FromArgb(0x000000);
        public static Color textcolor_panel_selected = Color.FromArgb(0x000000);
        public static Color textcolor_panel_offline_selected = Color.FromArgb(0x666666);
        public static Color textcolor_panel_offline_not_selected = Color.FromArgb(0x606060);
    }

}
