using System;
using System.Drawing;

namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// given that each item in the text is either a an alpha image or a string, all the common
    /// items for each of those two types are located here
    /// </summary>
    public abstract class ChatMessageItem
    {

        protected object item;
        protected Size size;
        protected bool breakLineAfter;

        public ChatMessageItem()
        {

        }

        /// <summary>
        /// Size is supplied by the caller, not measured from the item.
        /// </summary>
        public ChatMessageItem(object item, Size size)
        {
            this.item = item;
            this.size = size; 
        }

        public object Item
        {
            get { return item; }
            set { item = value; }
        }

        public Size Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// The kind is decided by the runtime type of item. A null item is neither text nor image.
        /// </summary>
        public bool isText()
        {
            return item is String;
        }

        public bool isImage()
        {
            return item is AlphaImage;
        }

        public bool BreakLineAfter
        {
            get { return breakLineAfter; }
            set { breakLineAfter = value; }
        }
    }
}
