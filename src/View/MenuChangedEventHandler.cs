using System;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// The event that is raised when the Menu for a particular screen has changed.
    /// </summary>
    public delegate void MenuChangedEventHandler(object sender, EventArgs args);
}
