/*
 * Paints a chat entry that is not a normal message as one block of red text in the default chat
 * font, left-aligned, using the base class's measured text size and ignoring its split lines.
 */
using System.Collections.Generic;
using SD = System.Drawing;

namespace Prireria.JiveTalk.View
{
    internal class ChatMessageError : ChatMessageRenderer
    {
        public ChatMessageError(ChatMessage msg, ChatMessageRenderer previous, int index)
            : base(msg, previous, index)
        {
        }

        #region implementing abstract methods

        protected override void PaintChatMessage(SD.Graphics graphics, int bottomY, bool isPortrait, bool isActiveChat,
            SD.Size overallSize, SD.Size textSize, 
            List<ChatMessageLine> lines,
            int canvasWidth)
        {
            SD.Color color = ChatMessageRenderer.text_error;
            // Left edge is 14 + 2 = 16 px; the top sits 5 px below the top of the area ending at
            // bottomY.
            int x = MESSAGE_INSET_LEADING + MESSAGE_MARGIN_LEFT;
            int y = bottomY - overallSize.Height + MESSAGE_INSET_TOP;

            graphics.DrawString(GetChatMessage.Message, Fonts.font_chatText, NativeResources.SolidBrush(color),
                    new SD.RectangleF(x, y, textSize.Width, textSize.Height));
        }
        #endregion
    }
}
