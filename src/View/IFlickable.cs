using System.Drawing;
using System.Windows.Forms;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Should model the JiveTalk.Client's Flickable class
    /// Base class for objects which offer a way for GestureDetector to interact with it.
    /// Has -some- similarities to the android animate view.
    /// </summary>
    public interface IFlickable
    {
        // flickable ignores this call if new position invalid..
        bool MoveByY(int changeInYOffset);

        // these are used to determine the appropriate touch sensitive area
        // of this flickable (somewhat superflous to the flick implementation)
        Rectangle ActiveNonFlickRegion { get; }

        // for reporting clicks on particular messages
        Control UIComponent { get; }

        // For determining bounds of ClientRegion
        int TotalClientHeight { get; }
        /// <summary>
        /// When TotalClientHeight is no larger than this value, there is nothing to scroll.
        /// </summary>
        int VisibleClientHeight { get; }
        /// <summary>
        /// Current scroll offset of the visible window within the total client height.
        /// </summary>
        int ClientYTop { get; }

    }
}
