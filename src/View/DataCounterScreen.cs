using System;
using System.Collections.Generic;
using System.Windows.Forms;



using IM = Prireria.JiveTalk;

namespace Prireria.JiveTalk.View 
{
    /// <summary>
    /// Screen to display data counts
    /// </summary>
    public class DataCounterScreen : AbstractFormScreen, IScreen
    {
        #region Constructor
        /// <summary>
        /// Adds no controls, so this screen lays out as an empty scroll panel.
        /// </summary>
        protected override void BuildScreen()
        {
        }
        #endregion

        #region IScreen Members
        public System.Windows.Forms.Control UIComponent
        {
            // Every IScreen member of this class throws, so any screen manager that reads them
            // fails.
            get { throw new Exception("The method or operation is not implemented."); }
        }
        public List<MenuItem> RightSoftKeyMenuItems
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }
        public ScreenMenuItem LeftSoftKeyMenuItem
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }
        public string Title
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        #region Event Handlers
        /// <summary>
        /// Note: This means the screen has become visible/active NOT that it has been added to the ScreenManager
        /// </summary>
        public void Activated()
        {
            // Activation throws, so this screen cannot be shown through the normal screen
            // lifecycle.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Deactivated is used instead of Removed, as Deactivated is NOT always followed by Removed, 
        /// but Removed is always preceded by Deactivated
        /// Deactivated is also generally a more logical place to cleanup / unsubscribe
        /// </summary>
        public void Deactivated()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Screen is closing
        /// </summary>
        /// <returns></returns>
        public bool Closing()
        {
            // Closing also throws rather than returning a value, so a close request never gets an
            // answer.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Screen has closed
        /// </summary>
        public void Closed()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// TitleChanged event
        /// </summary>
        public event TitleChangedEventHandler TitleChanged;

        /// <summary>
        /// MenuChanged event
        /// </summary>
        public event MenuChangedEventHandler MenuChanged;
        #endregion
        #endregion
    }
}
