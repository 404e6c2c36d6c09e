/*
 * A modal progress form that shows a message centred above a ProgressAnimation. Popup lays out
 * both, starts the animation and posts ShowDialog, and Cancel closes the form or stops a pending
 * show. It also reports its own activation and deactivation to JTWindowManager for foreground
 * tracking, and it tells ProgressDialog when it has closed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Summary description for ProgressFormSph.
	/// </summary>
	public class ProgressFormSph : Form, IProgressForm
	{
		private String _messageText;
		public String MessageText 
		{
			get { return _messageText; }
			set 
			{
				_messageText = value; 
				// This only repaints. textRect keeps the size measured in the last Reposition
				// call.
				Invalidate();
			}
		}


		/// <summary>
		/// This is set by Cancel and never cleared, so the queued ShowDialog and any later one from
		/// Popup are skipped.
		/// </summary>
		private bool cancelled;
		
		private System.ComponentModel.IContainer components = null;

		private RectangleF textRect;
		
		private ProgressAnimation progressAnimation;

		public ProgressFormSph(String text)
		{
			InitializeComponent();

			_messageText = text;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			progressAnimation.StopAnimation();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			ProgressDialog.checkClosed(this);
		}

		private void startAnimation()
		{
			progressAnimation.StartAnimation();
		}

		public void Popup()
		{
			if(Visible) return;
			Reposition();
			startAnimation();
			// Posting lets Popup return before ShowDialog blocks. The check on cancelled covers a
			// Cancel that arrives before the posted call runs.
			this.BeginInvoke(new InvokeDelegate(delegate()
			                                    {
			                                    	if(cancelled) return;
			                                    	Text = JTWindowManager.MainTitle;
			                                    	ShowDialog();
			                                    }));
		}

		private void Reposition()
		{
			Rectangle clientRect = Bounds;
			// The text wraps within the form width less 40. For a width of 240, that is 200.
			int margin = clientRect.Width - 40;

			Label label = new Label();
			Font font = Fonts.font_generic;

			Size messageSize = DisplayUtils.MeasureString(MessageText, Fonts.font_generic, margin);
			Size progressSize = new Size(progressAnimation.FrameWidth, progressAnimation.FrameHeight);

			SuspendLayout();

			// The leftover height is split into three equal gaps. For example, with height 294,
			// text 40 and animation 115, the border is 46, the text is placed at y=46 and the
			// animation at y=132.
			int border = (Height - messageSize.Height - progressSize.Height) / 3;
			
			textRect = new RectangleF((Width - messageSize.Width) / 2, border, messageSize.Width, messageSize.Height);
			
			progressAnimation.Bounds = new Rectangle((Width - progressSize.Width) / 2, messageSize.Height + border * 2, progressSize.Width, progressSize.Height);

			ResumeLayout();
			return;

		}

		public void Cancel()
		{
			// When the form is not visible, only the flag is set.
			if(Visible) Close();
			cancelled = true;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.DrawString(_messageText, Fonts.font_generic, NativeResources.SolidBrush(Color.Black), textRect);
		}
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// The Cancel and Delete keys cancel the dialog. All other keys go to the base handler.
			if(e.KeyCode == Keys.Cancel
				|| e.KeyCode == Keys.Delete)
			{
				Cancel();
			}
			else
			{
				base.OnKeyDown(e);
			}
		}
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			JTWindowManager.activated();
		}

		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);
			JTWindowManager.deactivated();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.progressAnimation = new ProgressAnimation();
			this.SuspendLayout();
			// 
			// progressAnimation1
			// 
			this.progressAnimation.Location = new System.Drawing.Point(53, 59);
			this.progressAnimation.Name = "progressAnimation";
			this.progressAnimation.Size = new System.Drawing.Size(126, 115);
			this.progressAnimation.TabIndex = 0;
			this.progressAnimation.Text = "progressAnimation1";
			// 
			// ProgressFormSph
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Controls.Add(this.progressAnimation);
			this.Name = "ProgressFormSph";
			this.Text = "PrireriaIM";
			this.ResumeLayout(false);

        }

		#endregion

		#region IProgressForm Members


        /// <summary>
        /// The interface member forwards to Control.Visible.
        /// </summary>
        bool IProgressForm.Visible
        {
            get { return Visible; }
        }

        #endregion
    }
}
