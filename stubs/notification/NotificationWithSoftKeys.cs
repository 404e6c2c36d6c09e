// Stand-in for the Windows Mobile shell notification bubble (aygshell's SHNotificationAdd/Update/
// Remove with two soft keys). While Active, a small top-most window shows the caption and the
// text (its HTML tags dropped) with the soft keys as buttons. The device's tray, duration, sound
// and alert options have nothing to act on here and are taken and ignored.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace syritia.windowsce.forms
{
	// The bubble's WM_NOTIFY codes; nothing here reads them.
	internal enum SHNN : int { }

	public class NotificationWithSoftKeys : IDisposable
	{
		private Bubble window;
		private Label label;
		private Icon icon;
		private string caption, text;
		private NotificationSoftKey leftKey, rightKey;

		public event EventHandler LeftSoftKeyClick;
		public event EventHandler RightSoftKeyClick;

		public NotificationWithSoftKeys(Guid clsid) { }

		public Icon Icon { set { icon = value; } }
		public string Caption { set { caption = value; Refresh(); } }
		public string Text { set { text = value; Refresh(); } }
		public int InitialDuration { set { } }
		public bool StraightToTray { set { } }
		public bool AlertOnUpdate { set { } }
		public bool Silent { set { } }
		public NotificationSoftKey LeftSoftKey { set { leftKey = value; } }
		public NotificationSoftKey RightSoftKey { set { rightKey = value; } }

		public void Update(string caption, string text, bool silent, bool alertOnUpdate)
		{
			this.caption = caption;
			this.text = text;
			Refresh();
		}

		public bool Active
		{
			set
			{
				if(!value)
				{
					Dispose();
					return;
				}
				if(window == null)
				{
					window = new Bubble();
					window.Icon = icon;
					Rectangle area = Screen.PrimaryScreen.WorkingArea;
					window.Location = new Point(area.Right - window.Width, area.Top);
					label = new Label();
					label.Bounds = new Rectangle(5, 5, 230, 60);
					window.Controls.Add(label);
					AddKey(leftKey, 5, delegate { Clicked(leftKey, LeftSoftKeyClick); });
					AddKey(rightKey, 135, delegate { Clicked(rightKey, RightSoftKeyClick); });
				}
				Refresh();
				window.Show();
			}
		}

		public void Dispose()
		{
			if(window != null) window.Dispose();
			window = null;
		}

		private void AddKey(NotificationSoftKey key, int x, EventHandler click)
		{
			Button b = new Button();
			b.Text = key.Title;
			b.Bounds = new Rectangle(x, 70, 100, 25);
			b.Click += click;
			window.Controls.Add(b);
		}

		private void Clicked(NotificationSoftKey key, EventHandler handler)
		{
			if(key.Type != SoftKeyType.StayOpen) window.Hide();
			if(handler != null) handler(this, EventArgs.Empty);
		}

		private void Refresh()
		{
			if(window == null) return;
			window.Text = caption;
			label.Text = caption + "\n" + WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
		}

		// Shown without taking activation, so the program's own window stays the active one: a
		// caption-less popup, which X shows over the program without the window manager focusing it.
		private class Bubble : Form
		{
			public Bubble()
			{
				FormBorderStyle = FormBorderStyle.None;
				BackColor = SystemColors.Info;
				ClientSize = new Size(240, 100);
				ControlBox = false;
				TopMost = true;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.Manual;
			}

			protected override bool ShowWithoutActivation
			{
				get { return true; }
			}

			protected override CreateParams CreateParams
			{
				get
				{
					CreateParams cp = base.CreateParams;
					cp.Style = unchecked((int)0x80000000); // WS_POPUP
					return cp;
				}
			}
		}
	}
}
