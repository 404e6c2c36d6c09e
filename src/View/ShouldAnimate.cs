/*
 * Parameterless callback whose boolean answer is consulted before animating.
 */
namespace Prireria.JiveTalk.View
{
    public delegate bool ShouldAnimate();
}
