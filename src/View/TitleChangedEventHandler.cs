using System;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Raised when a screen has changed its title.
    /// </summary>
    public delegate void TitleChangedEventHandler(object sender, EventArgs args);
}
