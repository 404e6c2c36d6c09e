/*
 * Handler signature for I/O state changes, typed with plain EventArgs.
 */
using System;
namespace Prireria.JiveTalk.Network
{
    public delegate void IOStateChangedEventHandler(object sender, EventArgs args);
}
