using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// The tall panel of a form screen that holds its background panels and labels. It is
	/// scrolled by moving it inside the screen.
	/// </summary>
	public class FormScrollPanel : Control
	{
		public void calculateHeight(int margin)
		{
			// The height is the lowest child bottom plus the margin.
			Height = ComponentHeight + margin;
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
