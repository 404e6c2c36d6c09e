/*
 * Handler signature for list view edit notifications, with plain EventArgs.
 */
using System;
namespace Prireria.JiveTalk.View
{
    public delegate void ListViewEditEventHandler(object sender, EventArgs args);
}
