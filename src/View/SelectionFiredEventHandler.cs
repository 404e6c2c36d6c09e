/*
 * Handler for fired selections, sharing SelectionEventArgs with the change and delete handlers.
 */
namespace Prireria.JiveTalk.View
{
    public delegate void SelectionFiredEventHandler(object sender, SelectionEventArgs args);
}
