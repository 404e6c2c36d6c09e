/*
 * Renders chat messages as rounded bubbles, blue for outgoing and green for incoming. The static
 * constructor builds eight shared bitmaps once, a top and bottom strip and a left and right column
 * per colour, by tiling 14x11 corner, edge and side AlphaImages looked up by alignment in
 * bubbleNames. PaintChatMessage cuts each bubble from those bitmaps: strips give the top and
 * bottom with a separate right corner, columns fill the sides, and a solid rectangle fills the
 * interior before the text is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Prireria.DotNetUtils;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.View
{
	class ChatMessageBubbles : ChatMessageRenderer
    {
        private static Image blue_top_img, blue_bottom_img, blue_left_img, blue_right_img;
        private static Image green_top_img, green_bottom_img, green_left_img, green_right_img;

        /// <summary>
        /// Indexed [horizontal, vertical, colour] by StringAlignment values Near 0, Center 1, Far
        /// 2, colour 0 blue and 1 green; e.g. [Far, Near, 0] is "bubble_blue_top_right". The centre
        /// cell is null because the interior is filled with a solid colour.
        /// </summary>
        static string[,,] bubbleNames = new string[(int)StringAlignment.Far + 1, (int)StringAlignment.Far + 1, 2]
        {
            { {"bubble_blue_top_left", "bubble_green_top_left"}, {"bubble_blue_left", "bubble_green_left"}, {"bubble_blue_bottom_left", "bubble_green_bottom_left"} },
            { {"bubble_blue_top", "bubble_green_top"}, {null, null}, {"bubble_blue_bottom", "bubble_green_bottom"} },
            { {"bubble_blue_top_right", "bubble_green_top_right"}, {"bubble_blue_right", "bubble_green_right"}, {"bubble_blue_bottom_right", "bubble_green_bottom_right"} },
        };

        static ChatMessageBubbles() {
            initImages();
        }

        /// <summary>
        /// Has no body, but calling it runs the static constructor first if it has not yet run, so
        /// the bubble bitmaps are built at that point.
        /// </summary>
        internal static new void init() { }

        public ChatMessageBubbles(ChatMessage msg, ChatMessageRenderer previous, int index)
            : base(msg, previous, index)
        {
        }

        protected override void PaintChatMessage(Graphics graphics, int bottomY, bool isPortrait, bool isActiveChat, Size overallSize, Size textSize, List<ChatMessageLine> lines, int canvasWidth)
        {
            // Text sits 14 px right of the bubble's left edge and 5 px below its top; outgoing
            // bubbles are right-aligned with a 2 px margin, so textLeft = bubbleLeft + 14, and
            // incoming ones start at x 2, giving 16.
            int textLeft = (GetChatMessage.IsOutgoing ? canvasWidth - overallSize.Width - 2 + 14 : 16);
            int textTop = bottomY - overallSize.Height + 5;

            // bubbleRight is where the 14 px right corner starts: incoming Width 100 gives
            // bubbleLeft 2, bubbleRight 88, corner ending at 102. The bottom strip covers the 11
            // rows ending one row above bottomY.
            int bubbleLeft = (GetChatMessage.IsOutgoing ? canvasWidth - overallSize.Width - 2 : 2), bubbleRight = bubbleLeft + overallSize.Width - 14;
            int bubbleTop = bottomY - overallSize.Height, bubbleBottom = bottomY - 1 - 11;

            Image top_img = GetChatMessage.IsOutgoing ? blue_top_img : green_top_img;
            Image bottom_img = GetChatMessage.IsOutgoing ? blue_bottom_img : green_bottom_img;
            Image left_img = GetChatMessage.IsOutgoing ? blue_left_img : green_left_img;
            Image right_img = GetChatMessage.IsOutgoing ? blue_right_img : green_right_img;

            // X offset of the right corner inside the strips, whose last 14 columns hold it.
            int middleW = top_img.Width - 14;

            // The left part takes columns 0 to bubbleRight - bubbleLeft of the strip, i.e. left
            // corner plus edge tiles, so the bubble must not be wider than the strip built in
            // initImages.
            graphics.DrawImage(top_img, bubbleLeft, bubbleTop, new Rectangle(0, 0, bubbleRight - bubbleLeft, 11), GraphicsUnit.Pixel);
            graphics.DrawImage(top_img, bubbleRight, bubbleTop, new Rectangle(middleW, 0, 14, 11), GraphicsUnit.Pixel);

            graphics.DrawImage(bottom_img, bubbleLeft, bubbleBottom, new Rectangle(0, 0, bubbleRight - bubbleLeft, 11), GraphicsUnit.Pixel);
            graphics.DrawImage(bottom_img, bubbleRight, bubbleBottom, new Rectangle(middleW, 0, 14, 11), GraphicsUnit.Pixel);

            // Sides between top and bottom strips are drawn in chunks of at most 11 rows, each cut
            // from the top of a column; e.g. Height 50 at bottomY 200 gives rows 161 to 187 as 11,
            // 11 and 5.
            for (int y = bubbleTop + 11; y < bubbleBottom; ) {
                int h = Math.Min(bubbleBottom - y, 11);
                graphics.DrawImage(left_img, bubbleLeft, y, new Rectangle(0, 0, 14, h), GraphicsUnit.Pixel);
                graphics.DrawImage(right_img, bubbleRight, y, new Rectangle(0, 0, 14, h), GraphicsUnit.Pixel);
                y += h;
            }
            // Interior fill is inset 14 px horizontally and 11 px vertically on each side,
            // covering the null centre cell.
            graphics.FillRectangle(NativeResources.SolidBrush(GetChatMessage.IsOutgoing ? background_outgoing : background_incoming), new Rectangle(bubbleLeft + 14, bubbleTop + 11, overallSize.Width - 28, overallSize.Height - 22));

            // Inactive chats use the backlog colours for both directions.
            Color color = isActiveChat
                ? (GetChatMessage.IsOutgoing ? text_outgoing : text_incoming)
                : (GetChatMessage.IsOutgoing ? text_outgoing_backlog : text_incoming_backlog);
            renderMessage(graphics, lines, textLeft, textTop, color, textSize, GetChatMessage.IsOutgoing);
        }

        private static void initImages() {
            // Strips are the landscape width plus two 14 px corners long, so any bubble up to that
            // width can be cut from them; side columns use the same length as height.
            int len = DisplayUtils.LandscapeWidth + 2 * 14;

            blue_top_img = new Bitmap(len, 11);
            blue_bottom_img = new Bitmap(len, 11);
            green_top_img = new Bitmap(len, 11);
            green_bottom_img = new Bitmap(len, 11);

            blue_left_img = new Bitmap(14, len);
            blue_right_img = new Bitmap(14, len);
            green_left_img = new Bitmap(14, len);
            green_right_img = new Bitmap(14, len);
            
            Graphics top_blue_g = Graphics.FromImage(blue_top_img);
            Graphics bottom_blue_g = Graphics.FromImage(blue_bottom_img);

            Graphics top_green_g = Graphics.FromImage(green_top_img);
            Graphics bottom_green_g = Graphics.FromImage(green_bottom_img);

            Graphics left_blue_g = Graphics.FromImage(blue_left_img);
            Graphics right_blue_g = Graphics.FromImage(blue_right_img);

            Graphics left_green_g = Graphics.FromImage(green_left_img);
            Graphics right_green_g = Graphics.FromImage(green_right_img);

            top_blue_g.Clear(background);
            bottom_blue_g.Clear(background);
            left_blue_g.Clear(background);
            right_blue_g.Clear(background);

            top_green_g.Clear(background);
            bottom_green_g.Clear(background);
            left_green_g.Clear(background);
            right_green_g.Clear(background);

            int x = 0;

            BubbleImage(StringAlignment.Near, StringAlignment.Near, true).Draw(top_blue_g, x, 0);
            BubbleImage(StringAlignment.Near, StringAlignment.Far, true).Draw(bottom_blue_g, x, 0);
            BubbleImage(StringAlignment.Near, StringAlignment.Near, false).Draw(top_green_g, x, 0);
            BubbleImage(StringAlignment.Near, StringAlignment.Far, false).Draw(bottom_green_g, x, 0);

            x += 14;

            int rightX = len - 14;

            BubbleImage(StringAlignment.Far, StringAlignment.Near, true).Draw(top_blue_g, rightX, 0);
            BubbleImage(StringAlignment.Far, StringAlignment.Far, true).Draw(bottom_blue_g, rightX, 0);
            BubbleImage(StringAlignment.Far, StringAlignment.Near, false).Draw(top_green_g, rightX, 0);
            BubbleImage(StringAlignment.Far, StringAlignment.Far, false).Draw(bottom_green_g, rightX, 0);

            // Middle tiles fill columns 14 to rightX in 14 px steps, the last one clipped: with
            // rightX 500 the final tile at x 490 is 10 px wide.
            while (x < rightX)
            {
                BubbleImage(StringAlignment.Center, StringAlignment.Near, true).Draw(top_blue_g, x, 0, Math.Min(14, rightX - x), 11);
                BubbleImage(StringAlignment.Center, StringAlignment.Far, true).Draw(bottom_blue_g, x, 0, Math.Min(14, rightX - x), 11);
                BubbleImage(StringAlignment.Center, StringAlignment.Near, false).Draw(top_green_g, x, 0, Math.Min(14, rightX - x), 11);
                BubbleImage(StringAlignment.Center, StringAlignment.Far, false).Draw(bottom_green_g, x, 0, Math.Min(14, rightX - x), 11);
                x += 14;
            }

            int y = 0;

            // Side columns repeat an 11 px tile down the whole length, clipping the last tile the
            // same way.
            while (y < len)
            {
                BubbleImage(StringAlignment.Near, StringAlignment.Center, true).Draw(left_blue_g, 0, y, 14, Math.Min(11, len - y));
                BubbleImage(StringAlignment.Far, StringAlignment.Center, true).Draw(right_blue_g, 0, y, 14, Math.Min(11, len - y));

                BubbleImage(StringAlignment.Near, StringAlignment.Center, false).Draw(left_green_g, 0, y, 14, Math.Min(11, len - y));
                BubbleImage(StringAlignment.Far, StringAlignment.Center, false).Draw(right_green_g, 0, y, 14, Math.Min(11, len - y));

                y += 11;
            }

            top_blue_g.Dispose();
            bottom_blue_g.Dispose();
            left_blue_g.Dispose();
            right_blue_g.Dispose();
            top_green_g.Dispose();
            bottom_green_g.Dispose();
            left_green_g.Dispose();
            right_green_g.Dispose();

            // The bitmaps are shared by every instance and released only on shutdown, after which
            // they are null.
            Startup.ShutdownEvent += delegate(object sender, EventArgs args) {
                blue_top_img.Dispose(); blue_top_img = null;
                blue_bottom_img.Dispose(); blue_bottom_img = null;
                blue_left_img.Dispose(); blue_left_img = null;
                blue_right_img.Dispose(); blue_right_img = null;
                green_top_img.Dispose(); green_top_img = null;
                green_bottom_img.Dispose(); green_bottom_img = null;
                green_left_img.Dispose(); green_left_img = null;
                green_right_img.Dispose(); green_right_img = null;
            };
        }

        private static AlphaImage BubbleImage(StringAlignment halign, StringAlignment valign, bool isOutgoing) {
            return ImageSet.GetAlphaImage(GetBubbleName(halign, valign, isOutgoing));
        }

        public static string GetBubbleName(StringAlignment halign, StringAlignment valign, bool isOutgoing) {
            // Outgoing picks colour index 0, the blue names; Center/Center returns null.
            return bubbleNames[(int)halign, (int)valign, isOutgoing ? 0 : 1];
        }
    }
}
