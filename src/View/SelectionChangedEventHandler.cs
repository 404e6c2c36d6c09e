/*
 * Handler signature for selection changes, receiving the selection in SelectionEventArgs.
 */
namespace Prireria.JiveTalk.View
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionEventArgs args);
}
