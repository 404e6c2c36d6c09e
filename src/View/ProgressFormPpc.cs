using System;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// The progress dialog of touch devices: the smartphone form, with its window handle made at
	/// once, because Popup posts ShowDialog through BeginInvoke and the desktop framework refuses
	/// BeginInvoke on a control without one.
	/// </summary>
	public class ProgressFormPpc : ProgressFormSph
	{
		public ProgressFormPpc(String text) : base(text)
		{
			CreateHandle();
		}
	}
}
