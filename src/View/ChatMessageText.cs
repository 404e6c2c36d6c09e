/*
 * Text item for a chat line that adds its own font and colour to the base item's text, size and
 * line-break flag.
 */
using SD = System.Drawing;

namespace Prireria.JiveTalk.View
{
    public class ChatMessageText : ChatMessageItem
    {
        /// <summary>
        /// Leaves the font null and the colour empty, which renderMessage treats as the default
        /// chat font and the caller's colour.
        /// </summary>
        public ChatMessageText() : base()
        {
        }

        /// <summary>
        /// Measures its own size with the default chat font; the other constructors take the size
        /// as given.
        /// </summary>
        public ChatMessageText(string item) : base()
        {
            this.item = item;
            this.font = Fonts.font_chatText;
            this.size = DisplayUtils.MeasureString(item, font);
        }
        
        public ChatMessageText(string item, SD.Size size) : base(item, size)
        {
            this.font = Fonts.font_chatText;
        }
        
        public ChatMessageText(string item, bool breakLineAfter) : this(item)
        {
            this.breakLineAfter = breakLineAfter;
        }

        public ChatMessageText(string item, SD.Size size, SD.Font font) : base(item, size)
        {
            this.font = font;
        }

        public ChatMessageText(string item, SD.Size size, SD.Font font, SD.Color color) : base(item, size)
        {
            this.font = font;
            this.color = color;
        }

        /*
         * font used for rendering
         */ 
        public SD.Font Font
        {
            get { return font; }
            set { font = value; }
        }

        /*
         * color of the text
         */ 
        public SD.Color Color
        {
            get { return color; }
            set { color = value; }
        }

        private SD.Font font;
        private SD.Color color;
    }
}
