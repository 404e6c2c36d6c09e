using System.Windows.Forms;
using System.Drawing;

namespace Prireria.JiveTalk.View
{
    partial class LogScreen
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TextBox txtBoxLogContent;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IScreen returnTo;
        private bool returnToModal;
        private ScreenMenuItem _menuItemClose;
        private ScreenMenuItem _menuItemClear;
        private ScreenMenuItem _menuItemTrace;
        private ScreenMenuItem _menuItemDebug;
        private ScreenMenuItem _menuItemInfo;
        private ScreenMenuItem _menuItemError;
        private ScreenMenuItem _menuItemSilent;
        private ScreenMenuItem _menuItemDump;
        private ScreenMenuItem _menuItemMoveToEnd;
        private LogChangedEventHandler LogChangedHandler;
        private LogLevelChangedEventHandler LevelChangedHandler;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtBoxLogContent = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtBoxLogContent
            // 
            this.txtBoxLogContent.BackColor = System.Drawing.SystemColors.ControlLight;
            this.txtBoxLogContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtBoxLogContent.Location = new System.Drawing.Point(0, 0);
            this.txtBoxLogContent.MaxLength = 32567;
            this.txtBoxLogContent.Multiline = true;
            this.txtBoxLogContent.Name = "txtBoxLogContent";
            this.txtBoxLogContent.ReadOnly = true;
            this.txtBoxLogContent.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtBoxLogContent.Size = new System.Drawing.Size(240, 268);
            this.txtBoxLogContent.TabIndex = 0;
            // 
            // LogScreen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.txtBoxLogContent);
            this.Name = "LogScreen";
            this.Size = new System.Drawing.Size(240, 268);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
