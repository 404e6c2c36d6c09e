/*
 * Handler signature for coverage state changes, typed with plain EventArgs.
 */
using System;
namespace Prireria.JiveTalk.Network
{
    public delegate void CoverageStateChangedEventHandler(object sender, EventArgs args);
}
