/*
 * Takes a vertical offset change and returns a boolean, the same shape as IFlickable.MoveByY, so
 * that method can be bound to it.
 */
namespace Prireria.JiveTalk.View
{
    public delegate bool FlickDelegate(int deltaY);
}
