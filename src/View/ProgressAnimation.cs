using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// The spinner of the progress dialog: twelve spokes round the centre, the dark one stepping
	/// on every 100 ms while the animation runs. The designer sizes the control to one frame.
	/// </summary>
	public class ProgressAnimation : Control
	{
		private Timer timer = new Timer();
		private int frame;

		public ProgressAnimation()
		{
			timer.Interval = 100;
			timer.Tick += delegate { frame = (frame + 1) % 12; Invalidate(); };
		}

		public int FrameWidth
		{
			get { return Width; }
		}

		public int FrameHeight
		{
			get { return Height; }
		}

		public void StartAnimation()
		{
			timer.Enabled = true;
		}

		public void StopAnimation()
		{
			timer.Enabled = false;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Spokes run from half the radius to the radius; each one behind the dark spoke is
			// lighter by 18 grey levels.
			float r = Math.Min(Width, Height) / 2 - 4;
			for(int i = 0; i < 12; i++)
			{
				double a = i * Math.PI / 6;
				int grey = (frame - i + 12) % 12 * 18;
				using(Pen pen = new Pen(Color.FromArgb(grey, grey, grey), r / 5))
				{
					e.Graphics.DrawLine(pen, Width / 2 + (float)(r / 2 * Math.Sin(a)), Height / 2 - (float)(r / 2 * Math.Cos(a)),
						Width / 2 + (float)(r * Math.Sin(a)), Height / 2 - (float)(r * Math.Cos(a)));
				}
			}
		}
	}
}
