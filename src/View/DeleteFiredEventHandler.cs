/*
 * Handler signature for delete actions, receiving the selection through SelectionEventArgs.
 */
namespace Prireria.JiveTalk.View
{
    public delegate void DeleteFiredEventHandler(object sender, SelectionEventArgs args);
}
