/*
 * Holds one shared static colour, lavender, as the page background value.
 */
using System.Drawing;
namespace Prireria.JiveTalk.View {
    public class FormViewConstants {
        public FormViewConstants() {}
        public static Color pageBgcolor = Color.Lavender;
    }
}
