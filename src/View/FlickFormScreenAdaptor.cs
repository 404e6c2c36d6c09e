/*
 * Lets a FlickController scroll a UserControl by sliding the FormScrollPanel inside it up and
 * down, in place of the control's own auto-scrolling. The controller drives scrolling through
 * MoveByY and reads the heights and offset exposed here. The adaptor paints the controller's
 * scroll bar on Paint and re-clamps the position on Resize. Its mouse handlers, exposed for child
 * controls, translate child coordinates into the control's coordinates before forwarding them, so
 * presses on children also flick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
    public class FlickFormScreenAdaptor : IFlickable
    {
        protected FlickController _flickController;

		protected UserControl _control;
		protected FormScrollPanel _scrollpanel;
        protected int _totalClientHeight;
        private MouseEventHandler downHandler;
        private MouseEventHandler moveHandler;
        private MouseEventHandler upHandler;

        protected int _clientTopY = 0;

		public FlickFormScreenAdaptor(UserControl control, FormScrollPanel scrollpanel)
        {
			_control = control;
            _scrollpanel = scrollpanel;
            _totalClientHeight = scrollpanel.Height+10;
			

            // Auto-scroll is turned off so that only MoveByY moves the panel.
            _control.AutoScroll = false;
            _flickController = new FlickController(this);
			_control.Paint += new PaintEventHandler(_control_Paint);
			_control.Resize += new EventHandler(_control_Resize);
            downHandler = new MouseEventHandler(child_MouseDown);
            moveHandler = new MouseEventHandler(child_MouseMove);
            upHandler = new MouseEventHandler(child_MouseUp);
        }

		/// <summary>
		/// A zero move re-applies the clamps after the control's height changes.
		/// </summary>
		private void _control_Resize(object sender, EventArgs e)
		{
			MoveByY(0);
		}

        private void _control_Paint(object sender, PaintEventArgs e)
        {
			_flickController.paintScrollBar(e.Graphics);
        }

        // pass these events to FlickController
        private void child_MouseDown(object sender, MouseEventArgs e)
        {
            // FlickController doesn't care about x and y in child
            Control child = (Control)sender;
            // Adding the child's Left and Top converts its local point into the parent control's
            // space. Click count and wheel delta are passed as 0.
            _flickController.OnMouseDown(this,
                new MouseEventArgs(e.Button, 0, e.X + child.Left, e.Y + child.Top, 0));
        }

        private void child_MouseMove(object sender, MouseEventArgs e)
        {
            Control child = (Control)sender;
            _flickController.OnMouseMove(this,
                new MouseEventArgs(e.Button, 0, e.X + child.Left, e.Y + child.Top, 0));
        }

        private void child_MouseUp(object sender, MouseEventArgs e)
        {
            Control child = (Control)sender;
            _flickController.OnMouseUp(this, new MouseEventArgs(e.Button, 0, e.X + child.Left, e.Y + child.Top, 0));
        }

        public MouseEventHandler DownHandler
        {
            get { return downHandler; }
        }

        public MouseEventHandler UpHandler
        {
            get { return upHandler; }
        }

        public MouseEventHandler MoveHandler
        {
            get { return moveHandler; }
        }

        /// <summary>
        /// Clamps the new top to between 0 and the panel height minus the control height. The upper
        /// bound is applied first, so content shorter than the control pins to 0. For example, with
        /// panel 500, control 300 and top 150, a change of +100 gives 250, which is clamped to 200,
        /// and the panel moves up by 50. The method returns true even when nothing moved.
        /// </summary>
        public bool MoveByY(int changeInYOffset)
        {
            int newClientTopY = _clientTopY;
            newClientTopY += changeInYOffset;

            // be sure to let the client scroll exactly to the bottom
            int maxScroll = TotalClientHeight;
            newClientTopY = Math.Min(maxScroll - _control.Height, newClientTopY);

            // don't go too high
            newClientTopY = Math.Max(0, newClientTopY);

            // convert back to actual change in offset
            int actualOffset = (newClientTopY - _clientTopY);

            if (actualOffset != 0)
            {
                _control.SuspendLayout();

                _scrollpanel.Location = new Point(_scrollpanel.Location.X, _scrollpanel.Location.Y - actualOffset);
                _clientTopY = newClientTopY;

                _control.ResumeLayout();
                _control.Invalidate();
            }

            return true;
        }

        /// <summary>
        /// Returns an empty rectangle.
        /// </summary>
        public Rectangle ActiveNonFlickRegion
        {
            get { return new Rectangle(0, 0, 0, 0); }
        }

        public Control UIComponent
        {
            get { return _control; }
        }

        public int TotalClientHeight
        {
            get { return _scrollpanel.Height; }
        }

        public int VisibleClientHeight
        {
            get { return _control.Height; }
        }

        public int ClientYTop
        {
            get { return _clientTopY; }
        }
    }
}
