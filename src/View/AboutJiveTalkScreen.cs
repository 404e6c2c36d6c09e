/*
 * A Windows Forms user control declared as an IScreen. Its TitleChanged and MenuChanged events use
 * explicit add and remove accessors that keep subscribers in private delegate fields.
 */
using System;
namespace Prireria.JiveTalk.View {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Collections.Generic;

	public class AboutJiveTalkScreen : UserControl, IScreen {
		public Control UIComponent { get { throw new Exception("The method or operation is not implemented."); } }
		public List<MenuItem> RightSoftKeyMenuItems { get { throw new Exception("The method or operation is not implemented."); } }
		public ScreenMenuItem LeftSoftKeyMenuItem { get { throw new Exception("The method or operation is not implemented."); } }
		public string Title { get { throw new Exception("The method or operation is not implemented."); } }
		public void Activated() { throw new Exception("The method or operation is not implemented."); }
		public void Deactivated() { throw new Exception("The method or operation is not implemented."); }
		public bool Closing() { throw new Exception("The method or operation is not implemented."); }
		public void Closed() { throw new Exception("The method or operation is not implemented."); }
		/// <summary>
		/// Subscribers are combined into this field with += and removed with -=. Both operators
		/// accept a null delegate, so the field needs no setup.
		/// </summary>
		private TitleChangedEventHandler _titleChanged;
		public event TitleChangedEventHandler TitleChanged { add { _titleChanged += value; } remove { _titleChanged -= value; } }
		private MenuChangedEventHandler _menuChanged;
		public event MenuChangedEventHandler MenuChanged { add { _menuChanged += value; } remove { _menuChanged -= value; } }

		#region Component Designer generated code

		/// <summary>
		/// Designer-style setup: suspends layout, sets inherited scaling, a Gainsboro background
		/// and the control name, then resumes without forcing an immediate layout pass.
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// AboutJiveTalkScreen
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.BackColor = System.Drawing.Color.Gainsboro;
			this.Name = "AboutJiveTalkScreen";
			this.ResumeLayout(false);
		}

		#endregion

	}
}
