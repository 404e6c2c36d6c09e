/*
 * Paints one chat message in the classic style: a full-width colored header strip with the sender
 * name and, when preferences enable it, a timestamp, then the message lines below it through the
 * inherited renderMessage. In ping-pong mode outgoing messages are pushed to the right edge and
 * their header text is mirrored; in alternating mode incoming headers take a separate color.
 */
using System.Drawing;
using Prireria.JiveTalk.Domain;
using System.Collections.Generic;

namespace Prireria.JiveTalk.View
{
    class ChatMessageClassic : ChatMessageRenderer
    {
        /// <summary>
        /// header_incoming is used only for incoming messages when isAlternating is set; every
        /// other header uses header_outgoing.
        /// </summary>
        public static Color header_incoming = Color.FromArgb(0xB9E668);
        public static Color header_outgoing = Color.FromArgb(0x7BB5EE);

        private bool isAlternating;
        private bool isPingpong;

        /// <summary>
        /// Both layout modes default to off in the shorter overloads.
        /// </summary>
        public ChatMessageClassic(ChatMessage msg, ChatMessageRenderer previous, int index)
            : base(msg, previous, index)
        {
            isAlternating = false;
            isPingpong = false;
        }

        public ChatMessageClassic(ChatMessage msg, ChatMessageRenderer previous, int index, bool isAlternating)
            : base(msg, previous, index)
        {
            this.isAlternating = isAlternating;
            this.isPingpong = false;
        }

        public ChatMessageClassic(ChatMessage msg, ChatMessageRenderer previous, int index, bool isAlternating, bool isPingpong)
            : base(msg, previous, index)
        {
            this.isAlternating = isAlternating;
            this.isPingpong = isPingpong;
        }

        protected override void PaintChatMessage(
            Graphics graphics,
            int bottomY, bool isPortrait,
            bool isActiveChat,
            Size overallSize,
            Size textSize,
            List<ChatMessageLine> lines,
            int canvasWidth)
        {
            int x;
            // Ping-pong outgoing messages hug the right edge: with canvasWidth 240 and an overall
            // width of 100, x is 240 - 100 - 2 = 138.
            if (isPingpong && GetChatMessage.IsOutgoing)
                x = canvasWidth - overallSize.Width - 2;
            else
                x = 2;

            StringFormat left = new StringFormat();
            StringFormat right = new StringFormat();

            // Mirrors the header: for ping-pong outgoing the name is drawn far (right) and the
            // timestamp near; otherwise the name is near and the timestamp far.
            if (isPingpong && GetChatMessage.IsOutgoing)
                left.Alignment = StringAlignment.Far;
            else
                right.Alignment = StringAlignment.Far;

            int columnWidth = (canvasWidth - 4);
            // The message is painted upward from bottomY, so its top is bottomY less its full
            // height.
            int y = bottomY - overallSize.Height + 2;
            Color color;
            // Messages in a chat that is not active use the backlog text colors.
            if (isActiveChat)
                color = GetChatMessage.IsOutgoing ? text_outgoing : text_incoming;
            else
                color = GetChatMessage.IsOutgoing ? text_outgoing_backlog : text_incoming_backlog;
            int height = charSize.Height + 1;
            Color headerColor = isAlternating && !GetChatMessage.IsOutgoing ? header_incoming : header_outgoing;

            // draw "header" section
            Rectangle headerRect = new Rectangle(0, y, canvasWidth, height+1);
            graphics.FillRectangle(NativeResources.SolidBrush(headerColor), headerRect);
            graphics.DrawRectangle(NativeResources.Pen(headerColor), headerRect);

            // The name gets the column less the timestamp: canvasWidth 240 gives columnWidth 236,
            // from_width 234, and a 50-pixel timestamp leaves 184.
            int from_width = columnWidth - 2;
            string timestampDisplay = "";
            if (Preferences.INSTANCE.IsChatDisplayTimestamps)
            {
                // the timestamp
                timestampDisplay = GetTimestampDisplay(GetChatMessage);
                Size timestamp_width = DisplayUtils.MeasureString(timestampDisplay, Fonts.font_headerTimeClassic, columnWidth);
                from_width -= timestamp_width.Width;
            }

            int fromX = isPingpong && !GetChatMessage.IsOutgoing ? 2 : from_width;

            Rectangle textRect = new Rectangle(2, y, columnWidth, height);

            // The sender name is cut to fit from_width so it cannot run into the timestamp sharing
            // the same rectangle.
            string fromText = DisplayUtils.GetViewableString(from_width, Fonts.font_headerFromClassic, GetChatMessage.From, graphics);
            graphics.DrawString(fromText, Fonts.font_headerFromClassic,
                NativeResources.SolidBrush(text_incoming), textRect, left);

            // paint the timestamps if enabled
            if (Preferences.INSTANCE.IsChatDisplayTimestamps)
            {
                graphics.DrawString(timestampDisplay, Fonts.font_headerTimeClassic,
                    NativeResources.SolidBrush(text_color_date_line), textRect, right);
            }
            left.Dispose();
            right.Dispose();

            // now render the message itself
            renderMessage(graphics, lines, x, y + height + 5, color, textSize, isPingpong && GetChatMessage.IsOutgoing);
        }
    }
}
