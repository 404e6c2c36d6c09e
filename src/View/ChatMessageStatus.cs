/*
 * Draws a status-change line in the chat, coloring the text by the message's presence mode and
 * placing it at a fixed left offset near the top of the message's area.
 */
using System.Drawing;
using Prireria.JiveTalk.Domain;
using System.Collections.Generic;

namespace Prireria.JiveTalk.View {

    class ChatMessageStatus : ChatMessageRenderer {
		public ChatMessageStatus(ChatMessage msg, ChatMessageRenderer previous, int index)
				: base(msg, previous, index) {
		}

		protected override void PaintChatMessage(Graphics graphics, int bottomY, bool isPortrait, bool isActiveChat, Size overallSize, Size textSize, List<ChatMessageLine> lines, int canvasWidth) {
			Color color;
			// Any mode without its own case falls to default and gets the offline color.
			switch (GetChatMessage.Mode) {
				case Mode.AVAILABLE:
				case Mode.CHAT:
					color = text_color_status_available;
					break;
				case Mode.AWAY:
					color = text_color_status_away;
					break;
				case Mode.XA:
				case Mode.DND:
					color = text_color_status_busy;
					break;
				case Mode.OFFLINE:
				default:
					color = text_color_status_offline;
					break;
			}

			int x = 16;
			// Goes up from the message's bottom edge by its overall height, then down by the top
			// inset.
			int y = bottomY - overallSize.Height + MESSAGE_INSET_TOP;
			graphics.DrawString(GetChatMessage.Message, Fonts.font_statusChanged, NativeResources.SolidBrush(color), new RectangleF(x, y, textSize.Width, textSize.Height));

		}		
	}
}
