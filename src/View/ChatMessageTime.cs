/*
 * Paints a chat entry as one line of date-line grey text, centred on the canvas, using the
 * measured text size and not the split lines.
 */
using System.Collections.Generic;
using SD = System.Drawing;

namespace Prireria.JiveTalk.View
{
    internal class ChatMessageTime : ChatMessageRenderer
    {
        public ChatMessageTime(ChatMessage msg, ChatMessageRenderer previous, int index) : base(msg, previous, index)
        {
        }

        protected override void PaintChatMessage(SD.Graphics graphics, int bottomY, bool isPortrait, bool isActiveChat,
            SD.Size overallSize, SD.Size textSize, 
            List<ChatMessageLine> lines,
            int canvasWidth)
        {
            SD.Color color = ChatMessageRenderer.text_color_date_line;
            // Example: a 240 px canvas and 100 px of text give x = 70.
            int x = (canvasWidth - textSize.Width) / 2;
            int y = bottomY - overallSize.Height + MESSAGE_INSET_TOP;

            graphics.DrawString(GetChatMessage.Message, Fonts.font_chatText, NativeResources.SolidBrush(color),
                new SD.RectangleF(x, y, textSize.Width, textSize.Height));
        }
    }
}
