using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Shows an AlphaImage on a form screen, blended onto the control's BackColor.
	/// </summary>
	public class FormImage : Control
	{
		private AlphaImage _img;

		public AlphaImage Img
		{
			get { return _img; }
		}

		public void setImage(AlphaImage img)
		{
			_img = img;
			Invalidate();
		}

		/// <summary>
		/// Img is set at once, scaled to the display, so callers can size the control from it.
		/// </summary>
		public void setService(string service)
		{
			setImage(ImageSet.GetServiceImage(service).ResizeByScale());
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			_img.Draw(e.Graphics, BackColor, 0, 0);
		}
	}
}
