using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;

using IM=Prireria.JiveTalk;

namespace Prireria.JiveTalk.View
{
    public abstract class AbstractFormScreen : UserControl
    {
        #region Fields
        /// <summary>
        /// Defines the control panel background color in logon/setting screens
        /// </summary>
        public static Color LABEL_BACKCOLOR = Color.Gainsboro;
        /// <summary>
        /// Defines the control panel foreground color in logon/setting screens. It is "real" black.
        /// </summary>
        public static Color LABEL_COLOR = Color.Black;
        /// <summary>
        /// Defines the common background color of panel label in logon/settings screens
        /// </summary>
        public static Color PANELLABEL_BACKCOLOR = Color.White;
        /// <summary>
        /// Defines the common foreground color of panel label in logon/settings screens
        /// </summary>
        public static Color PANELLABEL_COLOR = Color.DimGray;
        /// <summary>
        /// Defines the common foreground color of panel content label in logon/settings screens
        /// </summary>
        public static Color LABELVALUE_COLOR = Color.Black;
        /// <summary>
        /// Defines the common background color of panel content label in logon/settings screens
        /// </summary>
        public static Color LABELVALUE_BACKCOLOR = Color.White;
        /// <summary>
        /// Defines the background color of text box in logon screens
        /// </summary>
        public static Color INPUT_BACKCOLOR = Color.Black;
        /// <summary>
        /// Defines the foreground color of text box in logon screens
        /// </summary>
        public static Color INPUT_FORECOLOR = Color.White;
        /// <summary>
        /// Defines the background color of check box in settings screen
        /// </summary>
        public static Color CHECK_BACKCOLOR = Color.White;
        /// <summary>
        /// Defines the foreground color of check box in settings screen
        /// </summary>
        public static Color CHECK_FORECOLOR = Color.DimGray;
        #endregion

        /// <summary>
        /// Define the panel label text color
        /// </summary>
        private static Color PL_COLOR = PANELLABEL_COLOR;

        // Related to background panels

        /// <summary>
        /// background form panels
        /// </summary>
        private List<FormBackgroundPanel> _formBackgroundPanels = new List<FormBackgroundPanel>();

        /// <summary>
        /// The backgraoud form fanel index
        /// </summary>
        private int _fbpIndex = -1;

        /// <summary>
        /// unique control name index
        /// </summary>
        private int _ctrindex = 0;

        /// <summary>
        /// last control height
        /// </summary>
        private int _lastHeight = 0;

        /// <summary>
        /// flick adaptor that scrolls the scroll panel
        /// </summary>
        private FlickFormScreenAdaptor _flickAdaptor;

        /// <summary>
        /// the scroll panel holding all the controls
        /// </summary>
        private FormScrollPanel _scrollPanel;

        // Use the same x/y/width for all the controls
        // These are pixels on default resolution (240x320)
        #region UI constants

        /// <summary>
        /// title assetion y offset
        /// </summary>
        private const int L_TOP = 10;

        /// <summary>
        /// title assetion x offset
        /// </summary>
        private const int L_LEFT = 15;

        /// <summary>
        /// title assetion right displacement
        /// </summary>
        private const int L_RIGHT = 15;

        /// <summary>
        /// panel label y offset
        /// </summary>
        private const int PL_TOP = 10;
        
        /// <summary>
        /// panel label x offset
        /// </summary>
        private const int PL_LEFT = 4;

        /// <summary>
        /// panel label right displacement
        /// </summary>
        private const int PL_RIGHT = 4;

        /// <summary>
        /// panel label text alignment
        /// </summary>
        private const ContentAlignment PL_ALIGN = ContentAlignment.TopLeft;

        /// <summary>
        /// Panel value label top y offset
        /// </summary>
        private const int VL_TOP = 3;

         /// <summary>
        /// Panel value label left x offset
        /// </summary>
        private const int VL_LEFT = 7;
        
        /// <summary>
        /// Panel value label right displacement
        /// </summary>
        private const int VL_RIGHT = 7;

        /// <summary>
        /// Panel value label service image padding
        /// </summary>
        private const int VL_IMG_PADDING = 3;

        /// <summary>
        /// Panel form image top y offset
        /// </summary>
        private const int FI_TOP = 3;
        
        /// <summary>
        /// Panel form image left x offset
        /// </summary>
        private const int FI_LEFT = 7;
        
        /// <summary>
        /// Panel text box top y offset
        /// </summary>
        private const int TB_TOP = 3;
        
        /// <summary>
        /// Panel text box left x offset
        /// </summary>
        private const int TB_LEFT = 7;
        
        /// <summary>
        /// Panel text box right displacement
        /// </summary>
        private const int TB_RIGHT = 7;
        
        /// <summary>
        /// Panel combo box top y offset
        /// </summary>
        private const int CB_TOP = 2;
        
        /// <summary>
        /// Panel combo box left x offset
        /// </summary>
        private const int CB_LEFT = 7;
        
        /// <summary>
        /// Panel combo box right displacement
        /// </summary>
        private const int CB_RIGHT = 7;
        
        /// <summary>
        /// Panel combo box service image padding
        /// </summary>
        private const int CB_IMG_PADDING = 3;

        /// <summary>
        /// Panel check box top y offset
        /// </summary>
        private const int ChB_TOP = 5;

        /// <summary>
        /// Panel check box left x offset
        /// </summary>
        private const int ChB_LEFT = 7;

        /// <summary>
        /// Panel check box right displacement
        /// </summary>
        private const int ChB_RIGHT = 7;
        #endregion

        /// <summary>
        /// Build the screen UI - implemented by subclasses
        /// </summary>
        protected abstract void BuildScreen();

        #region Properties
        private int ScrollWidth
        {
            get
            {
                // Scroll-strip width in unscaled pixels: 8 on smartphones, 15 otherwise. It is
                // scaled by scaleW wherever it is used.
                return JiveTalkParams.IsSmartphone ? 8 : 15;
            }
        }
        #endregion

        /// <summary>
        /// Create form screen - not done in the constructor as C# should not call virtual methods there
        /// </summary>
        protected void InitializeScreen()
        {
            // We expect 240x320 - should we be calculating this?
            AutoScaleMode = AutoScaleMode.Dpi;
            // With Dpi scaling and a 96 DPI base, sizes given here are scaled for the device DPI.
            AutoScaleDimensions = new SizeF(DisplayUtils.DEFAULT_DPI, DisplayUtils.DEFAULT_DPI);

            // Create the scroll panel
            CreateScrollPanel();
            // Screen-level containers are kept out of the tab order so that focus lands only on
            // input controls.
            TabStop = false;

            // Create the flick adapter
            _flickAdaptor = new FlickFormScreenAdaptor(this, _scrollPanel);

            // Register a handler to add mouse events when controls are added as children
            AddHandlers(_scrollPanel);

            // Build the screen UI - implemented by subclasses
            BuildScreen();

            // Read only after BuildScreen, because ComponentHeight reflects the controls the
            // subclass has just stacked.
            int scrollHeight = _scrollPanel.ComponentHeight;

            this.SuspendLayout();
            BackColor = Color.Gainsboro;
            // The scroll panel is narrower than the screen by the scaled scroll width, leaving a
            // strip on the right; its height is the stacked content plus a scaled margin of 10.
            _scrollPanel.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width - scaleW(ScrollWidth), scrollHeight + scaleH(10));
            Controls.Add(_scrollPanel);
            // The control is sized to the scroll panel plus another scaled 10, so its height
            // follows the content and not the screen.
            Size = new Size(Screen.PrimaryScreen.WorkingArea.Width, _scrollPanel.Height + scaleH(10));
            // Pairs with the SuspendLayout in CreateScrollPanel, so the scroll panel lays out
            // nothing while BuildScreen adds controls.
            _scrollPanel.ResumeLayout(false);
            this.ResumeLayout(false);

            // make the first argument to have focus if set
            if (_focusOnLoad != null)
                _focusOnLoad.Focus();
        }

        private Control _focusOnLoad;

        /// <summary>
        /// the first argument get focus when screen loads
        /// </summary>
        protected Control FocusOnLoad
        {
            get { return _focusOnLoad; }
            set { _focusOnLoad = value; }
        }

        /// <summary>
        /// Leaves the panel in a suspended layout state; InitializeScreen resumes it once
        /// BuildScreen has added the controls.
        /// </summary>
        private void CreateScrollPanel()
        {
            _scrollPanel = new FormScrollPanel();
            _scrollPanel.SuspendLayout();

            _scrollPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            _scrollPanel.BackColor = Color.Gainsboro;
            _scrollPanel.Location = new Point(0, 0);
            _scrollPanel.TabStop = false;
        }

        /// <summary>
        /// Current Background panel
        /// </summary>
        protected FormBackgroundPanel CurrentBackgroundPanel
        {
            // Throws if no background panel has been started, since _fbpIndex begins at -1.
            get { return _formBackgroundPanels[_fbpIndex]; }
        }

        /// <summary>
        /// Start new FormBackgroundPanel
        /// </summary>
        /// <param name="yoffset">y offset</param>
        protected void StartBackgroundPanel(int yoffset)
        {
            // The index is incremented before the panel is added, so it matches the new panel's
            // position in the list. This holds only while UseBackgroundPanel has not moved the
            // index away from the last panel.
            _fbpIndex++;
            FormBackgroundPanel fbp = new FormBackgroundPanel();
            fbp.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            // The panel is stacked below everything already in the scroll panel. The offset is
            // scaled here.
            fbp.Location = new Point(scaleW(ScrollWidth), _scrollPanel.ComponentHeight + scaleH(yoffset));
            // The width leaves the scaled scroll width as a margin on both sides. The height of
            // 100 is only provisional until EndBackgroundPanel calls calculateHeight.
            fbp.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width - scaleW(ScrollWidth) * 2, 100); // cheat until height is set properly
            fbp.TabStop = false;
            AddToScrollPanel(fbp);
            _formBackgroundPanels.Add(fbp);
        }

        /// <summary>
        /// Start new FormBackgroundPanel, the yoffset is default
        /// </summary>
        protected void StartBackgroundPanel()
        {
            StartBackgroundPanel(10);
        }

        /// <summary>
        /// End current FormBackgroundPanel and calculate rendering size
        /// </summary>
        protected void EndBackgroundPanel()
        {
            CurrentBackgroundPanel.calculateHeight();
        }

        /// <summary>
        /// Add mouse handlers to a control and possibly change focus
        /// </summary>
        /// <param name="control">Control</param>
        private void AddHandlers(Control control)
        {
            // Any later change of parent triggers controlParentChanged, so panel heights stay in
            // step when a control is added or removed.
            control.ParentChanged += new EventHandler(controlParentChanged);
            // Every control forwards touch events to the flick adaptor, so dragging on any child
            // scrolls the form.
            control.MouseDown += _flickAdaptor.DownHandler;
            control.MouseMove += _flickAdaptor.MoveHandler;
            control.MouseUp += _flickAdaptor.UpHandler;

            // Only text boxes, combo boxes and check boxes scroll themselves into view on focus.
            if (isInputControl(control))
                control.GotFocus += new EventHandler(scrollOnFocus);
        }

        /// <summary>
        /// add the control to background panel
        /// </summary>
        /// <param name="control">Control</param>
        /// <returns>param control</returns>
        private Control AddToBackgroundPanel(Control control)
        {
            // NB: Don't add controls to the scroll panel
            AddHandlers(control);
            _formBackgroundPanels[_fbpIndex].Controls.Add(control);
            return control;
        }

        /// <summary>
        /// add the control to scroll panel
        /// </summary>
        /// <param name="control">Control</param>
        /// <returns>param control</returns>
        private Control AddToScrollPanel(Control control)
        {
            AddHandlers(control);
            _scrollPanel.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Remove the control from background panel
        /// </summary>
        /// <param name="control">the control to remove</param>
        public void RemoveFromBackgroundPanel(Control control)
        {
            _formBackgroundPanels[_fbpIndex].Controls.Remove(control);
        }

        /// <summary>
        /// Remove the control from scroll panel
        /// </summary>
        /// <param name="control">the control to remove</param>
        public void RemoveFromScrollPanel(Control control)
        {
            _scrollPanel.Controls.Remove(control);
        }

        /// <summary>
        /// event handler triggered on Control's parentChanged event
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event</param>
        private void controlParentChanged(object sender, EventArgs e)
        {
            Control control = sender as Control;
            if (Log.IsDebugEnabled)
                Log.debug("control, parent: " + control + ", " + control.Parent);
            // Heights are recalculated only for visible controls that left a parent or joined one
            // of the form panels. Controls placed in other containers are ignored.
            if (control.Visible && (control.Parent == null || control.Parent is FormBackgroundPanel || control.Parent is FormScrollPanel))
                RecalculateHeight();
        }

        /// <summary>
        /// event handler triggered on Control's gotFocus event
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event</param>
        protected void scrollOnFocus(object sender, EventArgs e)
        {
            Control control = sender as Control;
            // scroll down
            int bottom = _flickAdaptor.ClientYTop + _flickAdaptor.VisibleClientHeight;
            // The focused control plus a scaled 12-pixel margin must be visible below it, and a
            // scaled 5-pixel margin above it.
            int needBottom = control.Bottom + scaleH(12);
            int top = control.Top - scaleH(5);
            // Child positions are relative to their background panel, so the panel's Top is added
            // to get scroll-panel coordinates. Example: a control at Bottom 40 in a panel at Top
            // 200 needs 252 at an unscaled size.
            if (control.Parent != null && control.Parent is FormBackgroundPanel) {
                needBottom = control.Parent.Top + needBottom;
                top = control.Parent.Top + top;
            }
            // Scroll down just far enough to show the bottom. Otherwise, if the top is above the
            // view, scroll up to it. Nothing moves when the control is already fully visible.
            if (needBottom > bottom)
                _flickAdaptor.MoveByY(needBottom - bottom);
            else if (_flickAdaptor.ClientYTop > top)
                _flickAdaptor.MoveByY(top - _flickAdaptor.ClientYTop);
        }

        /// <summary>
        /// switch to a background panel
        /// </summary>
        /// <param name="index">background panel index</param>
        protected void UseBackgroundPanel(int index)
        {
            // The index is not checked; later Create calls throw if it is out of range. Following
            // StartBackgroundPanel calls continue counting from this index.
            _fbpIndex = index;
        }

        /// <summary>
        /// get the next position in the current background panel
        /// </summary>
        /// <param name="x"></param>
        /// <param name="yoffset"></param>
        /// <returns></returns>
        private Point getPanelLocation(int x, int yoffset)
        {
            return new Point(x, CurrentBackgroundPanel.ComponentHeight + yoffset);
        }

        /// <summary>
        /// Get the next position in the scroll panel
        /// </summary>
        /// <param name="x"></param>
        /// <param name="yoffset"></param>
        /// <returns></returns>
        private Point getScrollPanelLocation(int x, int yoffset)
        {
            return new Point(x, _scrollPanel.ComponentHeight + yoffset);
        }

        /// <summary>
        /// recalculate the background panel and scroll panel height
        /// </summary>
        protected void RecalculateHeight()
        {
            // Resize the background panels
            foreach (Control c in _scrollPanel.Controls)
            {
                if (c is FormBackgroundPanel)
                    ((FormBackgroundPanel)c).calculateHeight();
            }
            // Background panels are measured first because the scroll panel's height depends on
            // their final heights.
            _scrollPanel.calculateHeight(scaleH(10));
            if (Log.IsDebugEnabled)
                Log.debug("_scrollPanel.Height: " + _scrollPanel.Height);
        }

        #region Factory Methods

        /// <summary>
        /// read only scroll panel
        /// </summary>
        public FormScrollPanel ScrollPanel
        {
            get
            {
                return _scrollPanel;
            }
        }

        /// <summary>
        /// Generate a unique name for the control
        /// </summary>
        /// <param name="val">prefix that is used to name the control</param>
        /// <returns></returns>
        private string GetName(string val)
        {
            // A null prefix falls back to "control". Names stay unique per screen because the
            // counter only increases, for example "lbl 0", then "combo 1".
            string prefix = ((val == null) ? "control" : val) + " ";
            return prefix + (_ctrindex++);
        }

        /// <summary>
        /// Check if it is an input control
        /// </summary>
        /// <param name="control"></param>
        /// <returns>True if it is</returns>
        private bool isInputControl(Control control)
        {
            return control is TextBox || control is ComboBox || control is CheckBox;
        }

        /// <summary>
        /// Scale the width based on the screen width
        /// </summary>
        /// <param name="val">width to scale</param>
        /// <returns>param val</returns>
        protected int scaleW(int val)
        {
            return DisplayUtils.scalew(val);
        }

        /// <summary>
        /// Scale the height based on the screen height
        /// </summary>
        /// <param name="val">height to scale</param>
        /// <returns>param val</returns>
        protected int scaleH(int val)
        {
            return DisplayUtils.scaleh(val);
        }

        /// <summary>
        /// calculate size and return
        /// </summary>
        /// <param name="w">width</param>
        /// <param name="h">height</param>
        /// <returns>calculated size</returns>
        private Size getSize(int w, int h)
        {
            return new Size(w, h);
        }

        #region Util methods
        /// <summary>
        /// Create simple label with default style.
        /// </summary>
        /// <param name="text">text to show</param>
        /// <returns>The label</returns>
        protected Label CreateLabel(string text)
        {
            return CreateLabel(text, L_TOP, L_LEFT, L_RIGHT);
        }

        /// <summary>
        /// Create simple label with default style.
        /// </summary>
        /// <param name="text">text to show</param>
        /// <param name="top">y offset</param>
        /// <param name="left">x offset</param>
        /// <param name="right">right displacement</param>
        /// <returns></returns>
        protected Label CreateLabel(string text, int top, int left, int right)
        {
            // WARNING - anchor left and right not allowed for WinForms label
            Label label = new Label();
            top = scaleH(top);
            left = scaleW(left);
            right = scaleW(right);

            // WARNING: These props need to be set before Size
            label.BackColor = LABEL_BACKCOLOR;
            label.Font = new Font(label.Font.Name, label.Font.Size, FontStyle.Bold);
            label.ForeColor = LABEL_COLOR;
            label.Text = text;
            label.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            label.TextAlign = ContentAlignment.TopCenter;
            // The width is based on the whole screen, not on the scroll panel.
            int actualWidth = Screen.PrimaryScreen.WorkingArea.Width - left - right;
            // The height is that of one line of "A" in the bold font, so multi-line text is
            // clipped.
            int actualHeight = DisplayUtils.MeasureString("A", label.Font).Height;
            label.Size = getSize(actualWidth, actualHeight);
            label.Location = getScrollPanelLocation(left, top);
            _lastHeight = label.Size.Height; // so that the next control can use this as parameter
            return AddToScrollPanel(label) as Label;
        }

        /// <summary>
        /// Create a display panel label for the current panel
        /// </summary>
        /// <param name="text">content</param>
        /// <returns>the label</returns>
        protected Label CreatePanelLabel(string text)
        {
            return CreatePanelLabel(text, PL_ALIGN, PL_COLOR);
        }

        /// <summary>
        /// Create a display panel label for the current panel
        /// </summary>
        /// <param name="text">content</param>
        /// <param name="align">text alignment</param>
        /// <param name="color">text color</param>
        /// <returns>the label</returns>
        protected Label CreatePanelLabel(string text, ContentAlignment align, Color color)
        {
            return CreatePanelLabel(text, PL_TOP, PL_LEFT, PL_RIGHT, align, color);
        }

        /// <summary>
        /// Create a display panel label for the current panel
        /// </summary>
        /// <param name="text">content</param>
        /// <param name="top">y offset</param>
        /// <param name="left">x offset</param>
        /// <param name="right">right displacement</param>
        /// <param name="align">text alignment</param>
        /// <param name="color">text color</param>
        /// <returns>the label</returns>
        protected Label CreatePanelLabel(string text, int top, int left, int right, ContentAlignment align, Color color)
        {
            // WARNING - anchor left and right not allowed for WinForms label
            Label label = new Label();
            top = scaleH(top);
            left = scaleW(left);
            right = scaleW(right);

            label.Name = GetName("lbl");
            label.BackColor = PANELLABEL_BACKCOLOR;
            label.Font = new Font(label.Font.Name, label.Font.Size, FontStyle.Bold);
            label.ForeColor = color;
            label.Text = text;
            label.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
            label.TextAlign = align;
            int actualWidth = CurrentBackgroundPanel.Width - left - right;
            // The height is measured with wrapping at the label width, but with "A" as the sample
            // it is still one line.
            int actualHeight = DisplayUtils.MeasureString("A", label.Font, actualWidth).Height;
            label.Size = getSize(actualWidth, actualHeight);
            label.Location = getPanelLocation(left, top);
            _lastHeight = label.Size.Height; // so that the next control can use this as parameter
            return AddToBackgroundPanel(label) as Label;
        }

        /// <summary>
        /// Create a display panel value label for the current panel
        /// </summary>
        /// <param name="text">content</param>
        /// <returns>the label</returns>
        protected Label CreatePanelValueLabel(string text)
        {
            return CreatePanelValueLabel(text, VL_TOP, VL_LEFT, VL_RIGHT, false);
        }

        /// <summary>
        /// Create a display panel value label for the current panel
        /// </summary>
        /// <param name="text">content</param>
        /// <param name="formImage">the form image to follow</param>
        /// <returns>the label</returns>
        protected Label CreatePanelValueLabel(string text, FormImage formImage)
        {
            // The image's Right is in pixels, so it is taken back to the unscaled units that the
            // overload scales.
            return CreatePanelValueLabel(text, VL_TOP, (int)(formImage.Right / DisplayUtils.GetScale()) + VL_IMG_PADDING, VL_RIGHT, true);
        }

        /// <summary>
        /// Create a display panel value label for the current panel
        /// </summary>
        /// <param name="text">content</param>
        /// <param name="top">y offset</param>
        /// <param name="left">x offset</param>
        /// <param name="right">right displacement</param>
        /// <param name="sameHeight">indicate whether it has same height as the previous control</param>
        /// <returns>the label</returns>
        protected Label CreatePanelValueLabel(string text, int top, int left, int right, bool sameHeight)
        {
            // WARNING - anchor left and right not allowed for WinForms label
            Label label = new Label();
            // With sameHeight, a negative offset of the last control's height places this label on
            // the same row as the previous control, for example beside an image.
            top = sameHeight ? -_lastHeight : scaleH(top);
            left = scaleW(left);
            right = scaleW(right);

            label.Name = GetName("lblval");
            label.BackColor = LABELVALUE_BACKCOLOR;
            label.ForeColor = LABELVALUE_COLOR;
            label.Text = text;
            label.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
            int actualWidth = CurrentBackgroundPanel.Width - left - right;
            // there must be some text, otherwise Measure String will return (w, 0)
            if (text == null || text.Length == 0)
                text = "A";
            // The height follows the wrapped text, so long values take several lines. The label's
            // Text keeps the original value, and "A" is used only for measuring.
            Size sz = DisplayUtils.MeasureString(text, label.Font, actualWidth);
            label.Size = getSize(actualWidth, sz.Height);
            label.Location = getPanelLocation(left, top);
            // Controls created after this one read _lastHeight to align to its row.
            _lastHeight = label.Size.Height; // so that the next control can use this as parameter
            return AddToBackgroundPanel(label) as Label;
        }

        /// <summary>
        /// Create a display form image for the current panel
        /// </summary>
        /// <param name="service">the service whose image is shown</param>
        /// <returns>the display form image</returns>
        protected FormImage CreatePanelServiceImage(string service)
        {
            AlphaImage alphaImage = ImageSet.GetAlphaImage(service);
            return CreatePanelFormImage(alphaImage.ResizeByScale(), VL_TOP, VL_LEFT);
        }

        /// <summary>
        /// Create a display form image for the current panel
        /// </summary>
        /// <param name="img">the image</param>
        /// <returns>the display form image</returns>
        protected FormImage CreatePanelFormImage(AlphaImage img, int top, int left)
        {
            // WARNING - anchor left and right not allowed for WinForms label
            FormImage picture = new FormImage();
            top = scaleH(top);
            left = scaleW(left);

            picture.Name = GetName("img");
            // Need to resize md icons if dpi is not standard? - done automatically on conversion to AlphaBitmap
            picture.setImage(img);
            picture.TabStop = false;
            picture.Size = getSize(picture.Img.Width, picture.Img.Height);
            picture.Location = getPanelLocation(left, top);
            _lastHeight = picture.Height; // so that the next control can use this as parameter
            return AddToBackgroundPanel(picture) as FormImage;
        }

        /// <summary>
        /// Create text box for the current panel
        /// </summary>
        /// <param name="value">content</param>
        /// <returns>The text box</returns>
        protected TextBox CreatePanelTextBox(string value)
        {
            return CreatePanelTextBox(value, TB_TOP, TB_LEFT, TB_RIGHT);
        }

        /// <summary>
        /// Create text box for the current panel
        /// </summary>
        /// <param name="value">content</param>
        /// <param name="top">y offset</param>
        /// <param name="left">x offset</param>
        /// <param name="right">right displacement</param>
        /// <returns>The text box</returns>
        protected TextBox CreatePanelTextBox(string value, int top, int left, int right)
        {
            TextBox txtbox = new TextBox();
            top = scaleH(top);
            left = scaleW(left);
            right = scaleW(right);

            txtbox.Name = GetName("txtbox");
            // The INPUT colors are applied swapped, giving a white background and black text.
            txtbox.BackColor = INPUT_FORECOLOR;
            txtbox.ForeColor = INPUT_BACKCOLOR;
            txtbox.Text = value;
            txtbox.TabStop = true;
            txtbox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
            txtbox.BorderStyle = BorderStyle.FixedSingle;
            int actualWidth = CurrentBackgroundPanel.Width - left - right;
            int actualHeight = DisplayUtils.MeasureString("A", txtbox.Font).Height;
            txtbox.Size = getSize(actualWidth, actualHeight);
            txtbox.Location = getPanelLocation(left, top);
            _lastHeight = txtbox.Height;
            return AddToBackgroundPanel(txtbox) as TextBox;
        }

        /// <summary>
        /// Create combo box for the current panel
        /// </summary>
        /// <returns>The text box</returns>
        protected ComboBox CreatePanelComboBox()
        {
            return CreatePanelComboBox(CB_TOP, CB_LEFT, CB_RIGHT, false);
        }

        /// <summary>
        /// Create combo box for the current panel
        /// </summary>
        /// <param name="img">the form image to follow</param>
        /// <returns>The text box</returns>
        protected ComboBox CreatePanelComboBox(FormImage img)
        {
            // A top of 0 is ignored because sameHeight is true, so the combo box sits on the
            // image's row.
            return CreatePanelComboBox(0, (int)(img.Right / DisplayUtils.GetScale()) + CB_IMG_PADDING, CB_RIGHT, true);
        }

        /// <summary>
        /// Create combo box for the current panel
        /// </summary>
        /// <param name="top">y offset</param>
        /// <param name="left">x offset</param>
        /// <param name="right">right displacement</param>
        /// <param name="sameHeight">indicate whether it has same height as the previous control</param>
        /// <returns>The text box</returns>
        protected ComboBox CreatePanelComboBox(int top, int left, int right, bool sameHeight)
        {
            ComboBox combo = new ComboBox();
            top = sameHeight ? -_lastHeight : scaleH(top);
            left = scaleW(left);
            right = scaleW(right);

            combo.Name = GetName("combo");
            // The same swapped colors as the text box, so combo boxes match the text boxes.
            combo.BackColor = INPUT_FORECOLOR;
            combo.ForeColor = INPUT_BACKCOLOR;
            combo.TabStop = true;
            combo.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
            int actualWidth = CurrentBackgroundPanel.Width - left - right;
            int actualHeight = DisplayUtils.MeasureString("A", combo.Font).Height;
            combo.Size = getSize(actualWidth, actualHeight);
            combo.Location = getPanelLocation(left, top);
            _lastHeight = combo.Height;
            return AddToBackgroundPanel(combo) as ComboBox;
        }

        /// <summary>
        /// Create a check box for current panel
        /// </summary>
        /// <param name="text">content text</param>
        /// <param name="ischecked">boolean to indicate whether the check box is checkable</param>
        /// <returns></returns>
        protected CheckBox CreatePanelCheckBox(string text, bool ischecked)
        {
            return CreatePanelCheckBox(text, ischecked, ChB_TOP);
        }

        /// <summary>
        /// Create a check box for current panel
        /// </summary>
        /// <param name="text">content text</param>
        /// <param name="ischecked">boolean to indicate whether the check box is checkable</param>
        /// <param name="top">y offset</param>
        /// <returns></returns>
        protected CheckBox CreatePanelCheckBox(string text, bool ischecked, int top)
        {
            return CreatePanelCheckBox(text, ischecked, top, ChB_LEFT, ChB_RIGHT);
        }

        /// <summary>
        /// Create a check box for current panel
        /// </summary>
        /// <param name="text">content text</param>
        /// <param name="ischecked">boolean to indicate whether the check box is checkable</param>
        /// <param name="top">y offset</param>
        /// <param name="left">x offset</param>
        /// <param name="right">right displacement</param>
        /// <returns></returns>
        protected CheckBox CreatePanelCheckBox(string text, bool ischecked, int top, int left, int right)
        {
            CheckBox checkbox = new CheckBox();
            top = scaleH(top);
            left = scaleW(left);
            right = scaleW(right);

            checkbox.Name = GetName("check");
            checkbox.BackColor = CHECK_BACKCOLOR;
            checkbox.ForeColor = CHECK_FORECOLOR;
            checkbox.Font = new Font(checkbox.Font.Name, checkbox.Font.Size, FontStyle.Bold);
            checkbox.TabStop = true;
            checkbox.Text = text;
            checkbox.Checked = ischecked;
            // CheckState is set to agree with Checked.
            checkbox.CheckState = ischecked ? CheckState.Checked : CheckState.Unchecked;
            int actualWidth = CurrentBackgroundPanel.Width - left - right;
            // 30 pixels are taken off the width, and a 2-pixel allowance is added to the height.
            int actualHeight = DisplayUtils.MeasureString("A", checkbox.Font, actualWidth - 30).Height + 2;
            checkbox.Width = actualWidth;
            checkbox.Location = getPanelLocation(left, top);
            // _lastHeight uses the check box's current Height, since only its Width is assigned
            // here.
            _lastHeight = checkbox.Height;
            return AddToBackgroundPanel(checkbox) as CheckBox;
        }
        #endregion

        /// <summary>
        /// Scroll the screen with the up/down and page keys.
        /// </summary>
        /// <param name="e">key event data</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Move around using up and down keys
            switch (e.KeyCode)
            {
                case Keys.Prior:    // page up
                case Keys.Up:
                    // Scrolls up by a third of the control height only when not already at the
                    // top.
                    if (_flickAdaptor.ClientYTop > 0)
                        _flickAdaptor.MoveByY(-1 * this.Height / 3); // MoveByY tweaks move - no negative / clipping
                    break;
                case Keys.Next: // page down
                case Keys.Down:
                    // Scrolls down by a third of the control height. Limiting the move is left to
                    // MoveByY.
                    _flickAdaptor.MoveByY(this.Height / 3); // MoveByY tweaks move - no positive / clipping
                    break;
                default:
                    // Keys other than page and arrow keys get the default handling.
                    base.OnKeyDown(e);
                    break;
            }
        }
        #endregion
    }
}
