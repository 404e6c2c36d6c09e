/*
 * A link shown inside a chat message. It holds the displayed text, an optional separate target, a
 * link type and the screen geometry used for hit testing. The Link getter builds the final target
 * from the type. Contains tests a tap point against the stored rectangle horizontally and against
 * MessageTopOffset vertically.
 */
using System;
using System.Drawing;


namespace Prireria.JiveTalk.View {
    public class ChatMessageLink : ChatMessageText {
        public const int TYPE_URL = 1;
        public const int TYPE_EMAIL = 2;
        public const int TYPE_PHONE = 3;

        /// <summary>
        /// The default of 0 matches none of the TYPE_ constants, so Link then returns the raw
        /// target unchanged.
        /// </summary>
        private int type = 0;
        private string link;
        private int messageTopOffset;
        private Rectangle rectangle;

        public ChatMessageLink() {
        }

        public ChatMessageLink(string item, string link ) {
            this.item = item;
            this.link = link;
            // Size is measured with the chat link font; the displayed text and the target may
            // differ.
            this.size = DisplayUtils.MeasureString(item, Fonts.font_chatLink);
        }
        
        public ChatMessageLink(string item, Size size) : base(item,size) {
            // With this constructor the target is the displayed text itself.
            this.link = item;
        }
        
        public int Type {
            get { return type; }
            set { type = value; }
        }
        
        public int MessageTopOffset {
            get { return messageTopOffset; }
            set { messageTopOffset = value; }
        }

        public string Link {
            get {
                string theLink = (link == null) ? (string)item : link;
                if(type.Equals(TYPE_URL) && theLink.IndexOf("://") == -1) {
                    return "http://" + theLink;
                }
                else {
                    if(type.Equals(TYPE_EMAIL)) {
                        return "mailto:" + theLink;
                    }
                }
                
                return theLink;
            }
            set {
                link = value;
            }
        }
        
        public Rectangle Rect {
            get { return rectangle; }
            set { rectangle = value; }
        }

        /// <summary>
        /// Takes y before x. Bounds are inclusive and widened by 2 pixels on each side; for
        /// example, Rect X 10, width 50, offset 100 and height 12 accept x from 8 to 62 and y from
        /// 98 to 114.
        /// </summary>
        public bool Contains (int ypos, int xpos)
        {
          Log.info("messageTopOffset: " + messageTopOffset);
          int left = Rect.X - 2;
          int right = Rect.X + Rect.Width + 2;

          int y = messageTopOffset - 2;
          int y2 = messageTopOffset + Rect.Height + 2;

          Log.info("" + ypos + "  " + y + "  " + y2);
          return xpos >= left && xpos <= right && ypos >= y && ypos <= y2;
        }
    }
}
