/*
 * Drives a status-picker list screen, acting at once as the screen (menus, title, closing), as the
 * list's data model and as its row painter. The rows are rebuilt from fixed standard statuses plus
 * custom messages loaded from storage, then sorted, and StateChangedEvent tells the view to
 * refresh. Choosing a row sets the mode and message on one account or on every logged-in account,
 * or logs out for Offline. Placeholder rows open an inline editor whose save writes all custom
 * rows back as one XML record and rebuilds the list; a non-null lvEdit marks editing mode and
 * switches the soft-key menus.
 */
using System;
using System.Collections.Generic;
using Prireria.JiveTalk.Domain;
using System.Windows.Forms;
using Prireria.JiveTalk.Persist;
using System.Text;
using System.Drawing;
using System.Xml;
using System.IO;

namespace Prireria.JiveTalk.View
{
    public class SetStatusController : IScreen, IListModel, IListRowRenderer
    {
// -----------------------------------------------------------------------

        private const String STATUS_TYPE = "status";
        /// <summary>
        /// All custom statuses share one record of type STATUS_TYPE under this key, and loading
        /// reads only the first record of that type.
        /// </summary>
        private const String STATUS_KEY = "custom_statuses";

        private ListView _view;
        private List<StatusRow> _entries = new List<StatusRow>();
        private List<MenuItem> _menuItems = new List<MenuItem>();
        private IScreen _returnTo;
        private bool _returnToModal;
        private Account _account;

        /// <summary>
        /// Row geometry in pixels, computed once in the constructor and shared by row painting and
        /// by the placement of the inline editor.
        /// </summary>
        private int _rowHeight;
        private int _modeX;
        private int _modeYOffset;
        private int _textX;
        private int _textYOffset;
        private int _fontHeight;
        
        private ScreenMenuItem _menuItemSelect;
        private ScreenMenuItem _menuItemSave;
        private ScreenMenuItem _menuItemCancel;
        private ScreenMenuItem _menuItemDelete;
        private ScreenMenuItem _menuItemEdit;

        /// <summary>
        /// Non-null only while an inline edit box is open. The menus, the Cancel action and the
        /// left soft key all branch on it, and both editor outcomes reset it to null.
        /// </summary>
        private ListViewEdit lvEdit;

// -----------------------------------------------------------------------
        
        public SetStatusController(Account acct, IScreen returnTo)
        {
            _account = acct;
            _view = new ListView(this);
            _view.SelectionChangedEvent += new SelectionChangedEventHandler(_view_SelectionChangedEvent);
            _view.SelectionFiredEvent += new SelectionFiredEventHandler(_view_SelectionFiredEvent);
            _view.DeleteFiredEvent += new DeleteFiredEventHandler(_view_DeleteFiredEvent);
            _returnTo = returnTo;
            // The return screen's modality is captured once here and reused by Closing and Closed.
            _returnToModal = returnTo != null && JTWindowManager.IsModal(_returnTo);

            _fontHeight = DisplayUtils.ListFontHeight;
            // Example: with a 12 px list font and a 16x16 mode icon, row height = 12+2+2+10 = 26,
            // _modeX = (2+4)/2 = 3, icon offset = (26-16)/2 = 5, text offset = (26-12)/2 = 7, and
            // _textX = 3+16+4 = 23.
            _rowHeight = _fontHeight +
                ListViewConstants.rowInsetTop + ListViewConstants.rowInsetBottom + 10;
            _modeX = (ListViewConstants.rowInsetLeft + ListViewConstants.textMargin) / 2;
            _modeYOffset = (_rowHeight - ImageSet.GetModeIcon(Mode.AVAILABLE).Height) / 2;
            _textYOffset = (_rowHeight - _fontHeight) / 2;
            _textX = _modeX + ImageSet.GetModeIcon(Mode.AVAILABLE).Width + ListViewConstants.textMargin;

            RebuildStatusEntries();

            BuildMenuItems();
        }

        private void RebuildStatusEntries()
        {
            // Every call re-creates the nine fixed rows and reloads saved rows from storage, so
            // edits held only in memory are lost; callers therefore save before rebuilding.
            _entries.Clear();

            //standard shit
            _entries.Add(StatusRow.NewStandardStatus(Mode.AVAILABLE, null));
            _entries.Add(StatusRow.NewStandardStatus(
                Mode.AVAILABLE, Account.DEFAULT_MSG));
            // Placeholder (IsNew) rows start a new custom message for their mode. Only Available,
            // Away and DND get one.
            _entries.Add(StatusRow.NewCreateNewStatus(Mode.AVAILABLE));

            _entries.Add(StatusRow.NewStandardStatus(Mode.AWAY, null));
            _entries.Add(StatusRow.NewCreateNewStatus(Mode.AWAY));

            _entries.Add(StatusRow.NewStandardStatus(Mode.DND, null));
            _entries.Add(StatusRow.NewCreateNewStatus(Mode.DND));

            _entries.Add(StatusRow.NewStandardStatus(Mode.INVISIBLE, null));
            _entries.Add(StatusRow.NewStandardStatus(Mode.OFFLINE, null));

            //load the shit we've saved
            _entries.AddRange(LoadSavedCustomStatuses());

            //sort it
            _entries.Sort();

            //tell the view
            if (StateChangedEvent != null) StateChangedEvent(this, new EventArgs());
        }

        /// <summary>
        /// A null account means the screen acts on all logged-in accounts.
        /// </summary>
        public bool IsForAllAccounts { get { return _account == null; } }
        public Account Account { get { return _account; } }

        private void DoSelect(StatusRow r)
        {
            if (r == null) return;

            // A placeholder row opens the editor instead of changing status.
            if (r.IsNew)
            {
                //Toggle editing mode
                EditSelectedRow();
                return;
            }

            Mode mode = r.Mode;

            try
            {
                // The screen closes first and the logout is posted through BeginInvoke, so it runs
                // after this handler returns. A single account goes through the confirming logout,
                // all accounts through DoLogoutAll.
                if (mode == Mode.OFFLINE)
                {
                    DoClose();
                    JiveTalkParams.BeginInvoke(delegate() 
                    {
                        if (IsForAllAccounts)
                        {
                            BuddyListController.DoLogoutAll();
                        }
                        else 
                        {
                            BuddyListController.DoLogoutAccountWithConfirm(_account);
                        }
                    });
                }
                else
                {
                    string msg = r.CustomMessage;
                    List<Account> accts;
                    // For all accounts, only the currently logged-in ones get the status. A
                    // standard row with no message passes a null msg through.
                    if (IsForAllAccounts) accts = Accounts.LoggedInAccounts;
                    else 
                    {
                        accts = new List<Account>();
                        accts.Add(_account);
                    }

                    JiveTalkParams.Server.SetStatus(accts, mode, msg);
                    // The screen closes only after SetStatus returns. If it throws, the catch logs
                    // and shows the error and the screen stays open.
                    DoClose();
                }
            }
            catch (Exception e)
            {
                Log.error("set status error, mode=" + mode, e);
                DisplayUtils.ShowError("Set Status Error: " + e.Message, "Error", e);
            }

        }

        void _view_SelectionFiredEvent(object sender, SelectionEventArgs args)
        {
            // A fire after a press longer than 400 ms that also moved the selection counts as a
            // plain selection change and is ignored. Example: previous index 2, now 4, 500 ms
            // press → ignored; the same press on the row already selected → selects. The Select
            // menu passes null args, so it always selects.
            if (args != null &&
                args.PreviousSelectedIndex != _view.SelectedIndex && args.MouseDownDuration >
                400)
            {
                if (Log.IsDebugEnabled) Log.debug("Just a change...");
                return;
            }

            StatusRow r = (StatusRow)_view.SelectedItem;
            DoSelect(r);
        }

        void _view_SelectionChangedEvent(object sender, SelectionEventArgs args)
        {
            FireMenuChanged();
        }

        void _view_DeleteFiredEvent(object sender, SelectionEventArgs args)
        {
            DeleteSelectedRow();
        }

        private void DoClose()
        {
            // TopLevelControl is null until the view sits in a form, and then nothing is closed.
            Form f = (Form)_view.TopLevelControl;
            if (f != null) f.Close();
        }

        private void BuildMenuItems()
        {
            _menuItemSelect = new ScreenMenuItem("Select", new EventHandler(
                                                                  delegate(object o, EventArgs args)
                                                                  {
                                                                      _view_SelectionFiredEvent(null, null);
                                                                  }));

            _menuItemCancel = new ScreenMenuItem("Cancel", new EventHandler(
                                                                  delegate(object o, EventArgs args)
                                                                  {
                                                                      // While editing, Cancel only abandons the edit box;
                                                                      // otherwise it closes the screen.
                                                                      if (lvEdit != null)
                                                                      {
                                                                          lvEdit.FireCanceled();
                                                                      }
                                                                      else
                                                                      {
                                                                          DoClose();
                                                                      }
                                                                  }));

            _menuItemSave = new ScreenMenuItem("Save", new EventHandler(
                                                                  delegate(object o, EventArgs args)
                                                                  {
                                                                      if (lvEdit != null) lvEdit.FireEdited();
                                                                  }));

            _menuItemEdit = new ScreenMenuItem("Edit", new EventHandler(
                                                                  delegate(object o, EventArgs args)
                                                                  {
                                                                      EditSelectedRow();
                                                                  }));

            _menuItemDelete = new ScreenMenuItem("Delete", new EventHandler(
                                                                  delegate(object o, EventArgs args)
                                                                  {
                                                                      DeleteSelectedRow();
                                                                  }));

            // Only Edit, Delete and Cancel go in the right menu; Select and Save are offered
            // through LeftSoftKeyMenuItem.
            _menuItems.Add(_menuItemEdit);
            _menuItems.Add(_menuItemDelete);
            _menuItems.Add(_menuItemCancel);
        }

        private void DeleteSelectedRow()
        {
            StatusRow r = (StatusRow)_view.SelectedItem;
            // Standard rows and placeholders can't be deleted; only saved custom messages can.
            if (r == null || !r.IsCustomMessage || r.IsNew) return;

            _entries.Remove(r);
            // The row is removed, the remaining custom rows are written back, and the list is then
            // reloaded from storage.
            SaveCustomStatuses(_entries);
            RebuildStatusEntries();
        }

        private void EditSelectedRow()
        {
            int idx = _view.SelectedIndex;
            StatusRow r = (StatusRow)_view.SelectedItem;
            if (idx < 0 || idx >= _entries.Count) return;

            // Editor top = total height of the rows above the selection plus the text offset minus
            // 3. Example: idx 2, row 26, offset 7 → 52 + 4 = 56. For idx 0 the range is empty and
            // gives 0.
            int y = CalculateCumulativeHeight(0, idx - 1);
            y += _textYOffset - 3;
            int x = _textX;

            // A new row opens with an empty box, an existing one with its current text.
            ListViewEdit edit = new ListViewEdit(
                                            _view,
                                            x, y,
                                            4, _fontHeight + 4,
                                            r.IsNew ? "" : r.DisplayText);

            edit.Edited += delegate(object sender, EventArgs args)
            {
                StatusRow savedRow = null;
                try
                {
                    string statusTxt = edit.EditedText;
                    // Empty text saves nothing, but the finally block still leaves editing mode.
                    if (string.IsNullOrEmpty(statusTxt)) return;

                    // A placeholder adds a new custom row with the placeholder's mode, while an
                    // existing custom row has its message replaced in place.
                    if (r.IsNew)
                    {
                        savedRow = StatusRow.NewCustomStatus(r.Mode, statusTxt);
                        _entries.Add(savedRow);
                    }
                    else
                    {
                        r.CustomMessage = statusTxt;
                        savedRow = r;
                    }

                    SaveCustomStatuses(_entries);
                    RebuildStatusEntries();

                    // Looks up the saved row in the rebuilt, re-sorted list and selects that
                    // index.
                    int nextIdx = _entries.IndexOf(savedRow);
                    _view.SetSelectedIndex(nextIdx);
                }
                finally
                {
                    lvEdit = null;
                    FireMenuChanged();
                }

            };

            edit.Canceled += delegate(object sender, EventArgs args)
            {
                lvEdit = null;
                FireMenuChanged();
            };

            // Storing the editor before FireMenuChanged makes the menus switch to Save and Cancel.
            lvEdit = edit;
            FireMenuChanged();
        }

        #region IScreen Members

        public Control UIComponent
        {
            get { return _view; }
        }

        public List<MenuItem> RightSoftKeyMenuItems
        {
            get
            {
                StatusRow r = (StatusRow)_view.SelectedItem;
                // Enabled states are recomputed on every read. Edit works on custom rows and
                // placeholders, Delete only on saved custom rows, and both are off while an editor
                // is open.
                _menuItemEdit.Enabled = lvEdit == null && r != null && (r.IsCustomMessage || r.IsNew);
                _menuItemDelete.Enabled = lvEdit == null && r != null && r.IsCustomMessage && !r.IsNew;
                return _menuItems;
            }
        }

        public ScreenMenuItem LeftSoftKeyMenuItem
        {
            get
            {
                // Save replaces Select only while an edit box is open.
                if (lvEdit != null) return _menuItemSave;
                else return _menuItemSelect;
            }
        }

        public string Title
        {
            get
            {
                if (IsForAllAccounts) return "Set Status";
                else return "Set Status - " + Account.UIDisplayName;
            }
        }

        public void Activated() { }
        public void Deactivated() { }

        public bool Closing()
        {
            // When the return screen was modal, it is pushed back modally here and true is
            // returned; otherwise nothing is pushed and false is returned.
            if (_returnTo != null && _returnToModal)
            {
                JTWindowManager.PushScreen(_returnTo, true);
                return true;
            }
            else return false;
        }

        public void Closed()
        {
            // Pushes the return screen again with the modality captured in the constructor.
            if (_returnTo != null)
            {
                JTWindowManager.PushScreen(_returnTo, _returnToModal);
            }
        }

        public event TitleChangedEventHandler TitleChanged;
        private void FireMenuChanged()
        {
            if (MenuChanged != null) MenuChanged(this, new EventArgs());
        }
        public event MenuChangedEventHandler MenuChanged;

        #endregion IScreen Members

        #region IListModel Members
        public event ListModelStateChangedEventHandler StateChangedEvent;

        public int Size
        {
            get { return _entries.Count; }
        }

        public object GetItem(int row)
        {
            // Out-of-range rows give null, which PaintRow and DoSelect treat as nothing to do.
            if (row < 0 || row >= _entries.Count) return null;
            return _entries[row];
        }

        public IListRowRenderer GetRenderer(int row)
        {
            // One renderer serves every row, as all rows share one layout and height.
            return this;
        }

        public void BeforeDisplay()
        {
        }
        #endregion

        #region IListRowRenderer Members
        public void PaintRow(Graphics g, int row, int y, int width, bool selected, object item)
        {
            StatusRow r = (StatusRow)item;
            if (r == null) return;

            Color bgcol;
            // Background choice: the selected row uses the system highlight, odd rows the
            // alternate shade and even rows the plain one; for example, row 3 unselected gets
            // bgcolor_alt.
            if (selected) bgcol = ListViewConstants.bgcolor_selected;
            else if (row % 2 == 1) bgcol = ListViewConstants.bgcolor_alt;
            else bgcol = ListViewConstants.bgcolor;

            g.FillRectangle(NativeResources.SolidBrush(bgcol),
                            new Rectangle(0, y, width, _rowHeight));

            AlphaImage icon = ImageSet.GetModeIcon(r.Mode);
            // The row's background colour is passed so the icon is drawn against the same colour.
            icon.Draw(g, bgcol, _modeX, y + _modeYOffset);

            Color textcol = selected ? ListViewConstants.textcolor_selected : ListViewConstants.textcolor_not_selected;
            // Placeholder rows are drawn in bold italic, all others in bold.
            g.DrawString(r.DisplayText,
                            r.IsNew ? Fonts.font_buddyListLabel_Italic : Fonts.font_buddyListLabel,
                            NativeResources.SolidBrush(textcol),
                            _textX, y + _textYOffset);
        }

        public int GetRowHeight(int row)
        {
            return _rowHeight;
        }

        public int MaxRowHeight
        {
            get { return _rowHeight; }
        }

        public int CalculateCumulativeHeight(int start, int end)
        {
            // The range is inclusive and every row has the same height: rows 0..2 give 3 ×
            // _rowHeight, and end = start - 1 gives 0.
            return (end - start + 1) * _rowHeight;
        }

        #endregion

        private List<StatusRow> LoadSavedCustomStatuses()
        {
            string xml = null;
            try
            {
                List<StatusRow> result = new List<StatusRow>();

                // Nothing stored yields an empty list, so only the standard rows are shown.
                List<Record> recs = PersistUtils.INSTANCE.LoadAllRecords(STATUS_TYPE);
                if (recs == null || recs.Count == 0) return result;

                Record r = recs[0];
                xml = r.ValueAsString;

                XmlTextReader reader = new XmlTextReader(new StringReader(r.ValueAsString));
                // Clearing the resolver stops the reader from fetching any external resources the
                // stored XML refers to.
                reader.XmlResolver = null;
                reader.Read();
                //read the root element (bogus element to make A SINGLE valid XML)
                Domain.Parser.requireElement(reader, XmlNodeType.Element, "rec");
                reader.Read();

                //loop while not the end element
                while (XmlNodeType.EndElement != reader.NodeType)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name.Equals(STATUS_TYPE))
                        {
                            result.Add(StatusRow.FromXml(reader));
                        }
                        //else don't do jack
                    }
                    reader.Read();
                }
                //crazy weird fucking requirement that we must have 
                //etag also in the root element like other nodes
                Domain.Parser.requireElement(reader, XmlNodeType.EndElement, "rec");

                return result;
            }
            catch (Exception exp)
            {
                Log.error("error loading custom statuses, xml=" + xml, exp);
                DisplayUtils.ShowError("Unable to load status, ex=" + exp.GetType() + ", " + exp.Message, "Error", exp);
                //delete the unreadable stuff
                try { PersistUtils.INSTANCE.DeleteAllRecords(STATUS_TYPE); }
                catch (Exception) { }
                return new List<StatusRow>();
            }
        }

        private void SaveCustomStatuses(List<StatusRow> input)
        {
            //Write the appropriate format
            try
            {
                StringBuilder xml = new StringBuilder();
                foreach (StatusRow r in input)
                {
                    // Only saved custom rows are written. The root tag opens with the first one,
                    // so two custom rows give "<rec>" + row1 + row2 + "</rec>".
                    if (r.IsCustomMessage && !r.IsNew)
                    {
                        if (xml.Length == 0) xml.Append("<rec>");
                        xml.Append(StatusRow.ToXml(r));
                    }
                }

                // With no custom rows, the stored record is deleted rather than saved as an empty
                // root.
                if (xml.Length == 0)
                {
                    PersistUtils.INSTANCE.DeleteAllRecords(STATUS_TYPE);
                    return;
                }

                xml.Append("</rec>");

                bool isNewAdded;
                // Overwrites the single record under STATUS_KEY. Errors are logged and shown, and
                // the list is rebuilt from storage afterwards anyway.
                PersistUtils.INSTANCE.SetRecord(STATUS_TYPE, STATUS_KEY, xml.ToString(), out isNewAdded);
            }
            catch (Exception exp)
            {
                Log.error("unable to save statuses", exp);
                DisplayUtils.ShowError("Unable to save status, ex=" + exp.GetType() + ", " + exp.Message, "Error", exp);
            }
        }
    }
}
