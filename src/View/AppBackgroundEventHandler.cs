using System;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Represents a method that handles an event when the app is either moving to the
    /// background or back to the foreground.
    /// </summary>
    public delegate void AppBackgroundEventHandler(object sender, EventArgs args);
}
