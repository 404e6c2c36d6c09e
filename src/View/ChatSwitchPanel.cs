/*
 * Draws a strip of cells across the top of its parent, one per active conversation, laid out from
 * the right edge so the last conversation is rightmost, and lets the user switch chats from it.
 * The strip draws only when there are two or more conversations. The cell of this panel's own
 * conversation is marked as current; MaskCell holds the cell under the pointer or reached through
 * MoveMaskCell, which alphaMaskCell darkens and labels with the contact's name until FireMaskCell
 * or a mouse-up switches to that conversation. One static black bitmap serves as the mask source
 * for every panel, and DoInvalidate both repaints and raises Invalidated for listeners.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Prireria.DotNetUtils;

using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View {
    public class ChatSwitchPanel : Control {

        /// <summary>
        /// Cells are spaced CELL_WIDTH apart; each image sits CELL_X_OFFSET in and CELL_Y_OFFSET
        /// down within its cell.
        /// </summary>
        public const int CELL_WIDTH = 24;
        public const int CELL_X_OFFSET = 3;
        public const int CELL_Y_OFFSET = 6;

        public const int CELL_HEIGHT = 30;

        // the conversationcontroller that this switch panel shows for.
        ConversationController _controller;

        // if the keys are enabled and one of the conversations are selected.
        private bool switchButtonSelected = false;

        // the index of the selected conversation
        private int selectedConvIndex;

        // the index of the masked cell
        private int maskCellIndex = -1;

        // the mask cell
        private static Bitmap maskCellImage;
        private static Graphics maskCellGraphics;

        /// <summary>
        /// Raised when the panel repaints.
        /// </summary>
        public event EventHandler Invalidated;

        // ===========
        // Static Constructor
        // ===========
        /// <summary>
        /// Static constructor called once
        /// </summary>
        static ChatSwitchPanel()
        {
            // The mask is two pixels shorter than a cell, matching the area alphaMaskCell darkens
            // starting at y 1.
            maskCellImage = new Bitmap(CELL_WIDTH, CELL_HEIGHT - 2);
            maskCellGraphics = Graphics.FromImage(maskCellImage);
            maskCellGraphics.FillRectangle(NativeResources.SolidBrush(Color.Black), new Rectangle(0, 0,CELL_WIDTH, CELL_HEIGHT - 2));

            // The shared bitmap and its Graphics are released once at application shutdown and set
            // to null so a second call does nothing.
            Startup.ShutdownEvent += delegate(object sender, EventArgs e)
            {
                if (maskCellGraphics != null)
                {
                    maskCellGraphics.Dispose();
                    maskCellGraphics = null;
                }

                if (maskCellImage != null)
                {
                    maskCellImage.Dispose();
                    maskCellImage = null;
                }
            };
        }

        /// <summary>
        /// Creates a new Chat Switch Panel for BuddyList
        /// </summary>
        public ChatSwitchPanel(ConversationController controller) {
            _controller = controller;
        }

        /// <summary>
        /// Clear out the switch enabled.
        /// We can't just call this SwitchEnabled it as somehow collides with the .NET PropertySet method naming...
        /// </summary>
        private void clearSwitchEnabled() {
            switchButtonSelected = false;
        }

        private bool IsChatLinkSwitchEnabled {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Prevent normal painting stuff - we handle this ourselves
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaintBackground(PaintEventArgs e) {
        }

        protected override void OnPaint(PaintEventArgs e) {
            paintSwitch(e.Graphics);
        }

        protected override void OnParentChanged(EventArgs e) {
            base.OnParentChanged(e);
            if (Parent != null) {
              // Spans the parent's full width at the top, CELL_HEIGHT tall, and is raised above
              // sibling controls.
              Bounds = new Rectangle(0, 0, Parent.ClientSize.Width, CELL_HEIGHT);
              BringToFront();
            }
        }

        /// <summary>
        /// Steps the mask, starting from the current conversation if none is masked, and wraps:
        /// with 3 conversations, current index 0 and change -1, index -1 wraps to 2. Returns false
        /// without change when fewer than two conversations exist.
        /// </summary>
        internal bool MoveMaskCell(int change) {
            int numConvs = ActiveConversations.NumberOfConversations;

            if (numConvs < 2)
                return false;

            int index = MaskCell;
            if (index == -1)
                index = ActiveConversations.IndexOf(_controller);

            index += change;

            // handle wrapping
            if (index < 0)
                index = numConvs - 1;
            else if (index >= numConvs)
                index = 0;

            MaskCell = index;
            DoInvalidate();
            return true;
        }

        /// <summary>
        /// Maps a point to a cell counted from the right: Width 240 and 3 conversations give index
        /// 2 for X 230 (8/24 = 0), 1 for X 200 (38/24 = 1), and -3, so -1 and null, for X 100.
        /// </summary>
        internal ConversationController pointToChat(Point p, out int index) {
            int numConvs;
            if (!Bounds.Contains(p)) {
                index = -1;
                return null;
            }

            numConvs = ActiveConversations.NumberOfConversations;
            index = numConvs - 1 - (Width - p.X - 2) / CELL_WIDTH;
            if (index < 0 || index >= numConvs) {
                index = -1;
                return null;
            }

            return ActiveConversations.GetConversationAt(index);
        }

        /// <summary>
        /// Uses the same right-anchored layout as paintSwitch: Width 240, 3 conversations and mask
        /// 2 put the cell at x 238 - 24 = 214. A mask on the panel's own conversation draws
        /// nothing.
        /// </summary>
        internal void alphaMaskCell(Graphics g, Size size) {
            // don't draw the mask if we only have one chat
            //  or if we moved the mask back to our selection
            int index = ActiveConversations.IndexOf(_controller);
            if (maskCellIndex != -1 && maskCellIndex != index) {
                int y = 1;
                int x = (Width - 2) - CELL_WIDTH * (ActiveConversations.NumberOfConversations - maskCellIndex);

                ImageUtils.AlphaMask(g, (byte)68,
                    maskCellGraphics, x, y,
                    CELL_WIDTH, CELL_HEIGHT - 2);

                int height = ChatSwitchPanel.CELL_HEIGHT;
                // The name is fitted with an ellipsis to 100 pixels less than the full width, then
                // the box adds 20 pixels of padding and is centered horizontally.
                int width = size.Width - 100;
                string name = ActiveConversations.GetConversationAt(maskCellIndex).Contact.UIDisplayName;
                Size lblSize = DisplayUtils.MeasureStringEllipsis(name, Fonts.font_buddyListLabel, width);
                width = lblSize.Width + 20;
                x = (size.Width - width) / 2;
                // Centered vertically, but never higher than 40 pixels below the strip.
                y = Math.Max(Height + 40, (size.Height - height) / 2);

                Rectangle rect = new Rectangle(x, y, width, height);
                g.FillRectangle(NativeResources.SolidBrush(ChatMessageRenderer.tooltip_background), rect);
                g.DrawRectangle(NativeResources.Pen(Color.Black), rect);
                x += (width - lblSize.Width) / 2;
                y += (height - lblSize.Height) / 2;
                StringFormat stringFormat = new StringFormat();
                DisplayUtils.DrawStringEllipsis(g, name, Fonts.font_buddyListLabel,
                    Color.Black, new Rectangle(x, y, lblSize.Width, lblSize.Height));
                stringFormat.Dispose();
            }

        }

        /// <summary>
        /// True iff switch panel is applicable, i.e. there are at least > 1 conversation
        /// </summary>
        public bool Applicable {
            get {
                return ActiveConversations.NumberOfConversations > 1;
            }
        }

        internal void paintSwitch(Graphics g) {
            int numConvs = ActiveConversations.NumberOfConversations;
            if (numConvs < 2) {
                clearSwitchEnabled();
                return;
            }

            // Drawing starts at the right edge and moves one cell left per conversation.
            int x = Width - 1;
            int index = ActiveConversations.IndexOf(_controller);

            // Check if the current selected index has been closed
            while (!(selectedConvIndex >= 0 && selectedConvIndex < numConvs) || selectedConvIndex == index)
            {
                // set our default selection to the first non-active conversation
                selectedConvIndex = (selectedConvIndex + 1) % numConvs;
            }

            switchButtonSelected = IsChatLinkSwitchEnabled;

            // Walks from the last conversation to the first so that index numConvs - 1 lands in
            // the rightmost cell, matching pointToChat.
            for (int i = numConvs - 1; i >= 0; i--) {
                ConversationController controller = ActiveConversations.GetConversationAt(i);

                AlphaImage img;
                // The current conversation gets its own image; others show whether they hold
                // unviewed messages.
                if (i == index)
                    img = ImageSet.GetCurrentChatImage();
                else if (controller.HasUnViewed) 
                    img = ImageSet.GetActiveChatWithNewMessageImage();
                else
                    img = ImageSet.GetActiveChatImage();

                if (switchButtonSelected && selectedConvIndex == i)
                {
                    AlphaImage selImg = ImageSet.GetAlphaImage("highlight_yellow");
                    selImg.Draw(g, x - 18 ,CELL_Y_OFFSET);
                }

                img.Draw(g, x - CELL_WIDTH + CELL_X_OFFSET, CELL_Y_OFFSET);
                x -= CELL_WIDTH;
            }
        }

        /// <summary>
        /// Returns whether a mask was present, repainting only in that case.
        /// </summary>
        internal bool ClearMaskCell() {
            if (MaskCell != -1) {
                MaskCell = -1;
                DoInvalidate();
                return true;
            }
            else
                return false;
        }

        internal int MaskCell {
            get {
                return maskCellIndex;
            }
            set {
                maskCellIndex = value;
            }
        }

        public void DoInvalidate() {
            Invalidate();
            if (Invalidated != null)
                Invalidated(this, new EventArgs());
        }

        internal void DoMouseMove(MouseEventArgs args) {
            OnMouseMove(args);
        }
        /// <summary>
        /// Reached through DoMouseMove; a point outside any cell sets the mask to -1, and
        /// repainting happens only when the masked cell actually changes.
        /// </summary>
        protected void OnMouseMove(MouseEventArgs args) {
            Point p = new Point(args.X, args.Y);
            int index;

            ConversationController controller = pointToChat(p, out index);

            int origMask = MaskCell;
            MaskCell = index;

            // only invalidate if the movement makes a change
            if (origMask != index)
                DoInvalidate();

        }

        internal void DoMouseUp(MouseEventArgs args) {
            OnMouseUp(args);
        }

        /// <summary>
        /// The mask is cleared first; releasing outside any cell or on this panel's own
        /// conversation only repaints, while another conversation's cell shows that chat.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs args) {
            MaskCell = -1;

            Point p = new Point(args.X, args.Y);
            int index;

            ConversationController controller = pointToChat(p, out index);

            // well, unhide the mask cell
            if (controller == null || controller == _controller) {
                DoInvalidate();
                return;
            }

            // switch to the chat window
            controller.Show();
        }

        /// <summary>
        /// Shows the masked conversation and clears the mask; when the mask is on this panel's own
        /// conversation nothing happens and the mask stays.
        /// </summary>
        internal void FireMaskCell() {
            if (MaskCell == -1)
                return;

            ConversationController controller = ActiveConversations.GetConversationAt(MaskCell);
            if (controller != null && controller != _controller) {
                controller.Show();
                MaskCell = -1;
                DoInvalidate();
            }
        }
    }

}
