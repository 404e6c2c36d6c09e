/*
 * A panel control that draws a one-pixel dim gray border and four Gainsboro-tinted corner pieces,
 * and can size its height to fit its child controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	public class FormBackgroundPanel : Control
	{
		public static int LEFT_MARGIN = 14;
		public static int RIGHT_MARGIN = 14;
		public static int TOP_MARGIN = 10;
		public static int BOTTOM_MARGIN = 10;


		protected override void OnPaint(PaintEventArgs e)
		{
			// The rectangle is drawn at Width-1 and Height-1 because DrawRectangle covers one
			// pixel more than the size it is given, so this keeps the right and bottom edges
			// inside the control.
			using (Pen pen = new Pen(Color.DimGray)) e.Graphics.DrawRectangle(pen, 0, 0, Width-1, Height-1);
			
			// Each corner uses the matching quarter of one image. For example, a 20x20 image gives
			// 10x10 pieces, and the bottom-right piece is drawn at (Width-10, Height-10).
			AlphaImage formCorner = ImageSet.GetAlphaImage("formCorner10");
			Rectangle sourceRect = new Rectangle(0, 0, formCorner.Width / 2, formCorner.Height / 2);
			formCorner.Draw(e.Graphics, 0, 0, Color.Gainsboro, sourceRect);

			sourceRect = new Rectangle(formCorner.Width / 2, formCorner.Height / 2, formCorner.Width / 2, formCorner.Height / 2);
			formCorner.Draw(e.Graphics, Width - formCorner.Width / 2, Height - formCorner.Height / 2, Color.Gainsboro, sourceRect);
			
			sourceRect = new Rectangle(formCorner.Width / 2, 0, formCorner.Width / 2, formCorner.Height / 2);
			formCorner.Draw(e.Graphics, Width - formCorner.Width / 2, 0, Color.Gainsboro, sourceRect);
			
			sourceRect = new Rectangle(0, formCorner.Height / 2, formCorner.Width / 2, formCorner.Height / 2);
			formCorner.Draw(e.Graphics, 0, Height - formCorner.Height / 2, Color.Gainsboro, sourceRect);
		}

		public void calculateHeight()
		{
			// With children ending at y=40 and y=85, the height becomes 95. With no children it
			// becomes just BOTTOM_MARGIN.
			Height = ComponentHeight + BOTTOM_MARGIN;		
		}

		public int ComponentHeight
		{
			get
			{
				int max = 0;
				foreach(Control c in Controls)
				{
					if(c.Bottom > max) max = c.Bottom;
				}
				return max;
			}
		}
	}
}
