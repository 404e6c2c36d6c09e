/*
 * Builds a set of shared fonts once, in the static constructor that runs before any field is first
 * read, all from the face and size of a default Label's font. Each variant keeps that face and
 * changes only style or size: bold labels, a bold-italic variant, underlined links, and several
 * one point smaller for status lines and message headers.
 */
using System.Drawing;
using System.Windows.Forms;
namespace Prireria.JiveTalk.View
{
    public class Fonts
    {
        public static Font font_buddyListLabel = null;
        public static Font font_buddyListLabel_Italic = null;
        public static Font font_buddyListStatus = null;
        public static Font font_chatText = null;
        public static Font font_chatLink = null;

        public static Font font_generic = null;

        public static Font font_headerFromClassic = null;
        public static Font font_headerTimeClassic = null;

        public static Font font_fromOldschool = null;
        public static Font font_statusChanged = null;
        /// <summary>
        /// The fields stay null until this runs. The Label is created only to read the default
        /// control font; for example, a 9 pt default gives 9 pt bold labels and 8 pt status and
        /// header text.
        /// </summary>
        static Fonts()
        {
            font_generic = new Label().Font;
            font_buddyListLabel = new Font(font_generic.Name,
                                           font_generic.Size,
                                           FontStyle.Bold);
            font_buddyListLabel_Italic = new Font(font_generic.Name,
                                                  font_generic.Size,
                                                  FontStyle.Bold | FontStyle.Italic);
            font_buddyListStatus = new Font(font_generic.Name,
                                            font_generic.Size - 1.0f,
                                            FontStyle.Regular);
            // Same face, size and style as font_generic, but kept as a separate Font object.
            font_chatText = new Font(font_generic.Name,
                                     font_generic.Size,
                                     FontStyle.Regular);
            font_chatLink = new Font(font_generic.Name,
                                     font_generic.Size,
                                     FontStyle.Underline);

            font_headerFromClassic = new Font(font_generic.Name,
                                              font_generic.Size - 1.0f,
                                              FontStyle.Bold);

            font_headerTimeClassic = new Font(font_generic.Name,
                                              font_generic.Size - 1.0f, 
                                              FontStyle.Regular);

            // Built with the same settings as font_buddyListLabel, as its own object.
            font_fromOldschool = new Font(font_generic.Name,
                                          font_generic.Size,
                                          FontStyle.Bold);

            font_statusChanged = new Font(font_generic.Name,
                                          font_generic.Size - 1.0f,
                                          FontStyle.Regular);
        }

    }
}
