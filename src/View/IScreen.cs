using System.Windows.Forms;
using System.Collections.Generic;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Specifies a common interface for all screens. 
    /// </summary>
    public interface IScreen
    {
        // This is the UI component that Screen manages
        Control UIComponent { get; }

        /// <summary>
        /// Items for the right soft-key menu; raise MenuChanged when this list changes so the menu
        /// is rebuilt.
        /// </summary>
        List<MenuItem> RightSoftKeyMenuItems { get; }
        /// <summary>
        /// A single item bound to the left soft key.
        /// </summary>
        ScreenMenuItem LeftSoftKeyMenuItem { get; }

        /// <summary>
        /// Raise TitleChanged whenever this value changes so the shown title stays in step.
        /// </summary>
        string Title { get; }

        //
        // Called prior to this screen being activated on the screen stack.
        //
        void Activated();

        //
        // Called prior to this screen being disactivated on the screen stack.
        //
        void Deactivated();

        //
        // Called prior to this screen potentially closing (other screens are expected
        // to subscribe to the ClosingEvent to determine whether this screen is 
        // going to close in the next second, and take appropriate action).
        //
        bool Closing();

        //
        // Called subsequent to this screen being closed on the screen stack (ie. 1 second
        // after the ClosingEvent period).
        //
        void Closed();

        //
        // Raised when this screen has changed its title.
        //
        event TitleChangedEventHandler TitleChanged;

        //
        // Raised when this screen has changed its menu.
        //
        event MenuChangedEventHandler MenuChanged;
    }
}
