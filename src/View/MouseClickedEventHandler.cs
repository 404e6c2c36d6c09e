namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Raised when the mouse is clicked on a screen
    /// </summary>
    public delegate void MouseClickedEventHandler(object sender, MouseClickedEventArgs args);
}
