/*
 * Delegate type of IListModel.StateChangedEvent, carrying plain EventArgs.
 */
using System;
namespace Prireria.JiveTalk.View
{
    public delegate void ListModelStateChangedEventHandler(object sender, EventArgs args);
}
