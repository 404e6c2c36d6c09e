using System;
using System.Drawing;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Rows are addressed from 0 to Size - 1; GetItem and GetRenderer take the same row index.
    /// </summary>
    public interface IListModel
    {
        // the number of items (rows) in this model
        int Size { get; }

        // Gets a specific item
        Object GetItem(int row);

        // Based on the row and type of the item at that row position,
        // returns a renderer to use for drawing that row.
        IListRowRenderer GetRenderer(int row);

        // This event allows a ListModel to notify a view that its state has changed.
        // The ListView should requery the properties of this model, to reset 
        // its scroll state etc. The reason is that this list view is out of scope
        // in handling of the model, its a separate concern thus this extra
        // event provided to decouple the modl from the view.
        event ListModelStateChangedEventHandler StateChangedEvent;

        // Tell the ListModel that it is about to be scrolled on display.
        // This is useful for setting model state, such as regenerating chat rows
        // (see ChatListModel.cs) or re-drawing custom controls (see JiveTalk.cs)
        void BeforeDisplay();
    }
}
