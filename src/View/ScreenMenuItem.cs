/*
 * A menu item that calls the click handler given at construction instead of raising the usual
 * Click event whenever that handler is set.
 */
using System;
using System.Windows.Forms;

using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;


namespace Prireria.JiveTalk.View
{
    public class ScreenMenuItem : MenuItem
    {
        private EventHandler _clickHandler;

        public EventHandler ClickEventHandler { get { return _clickHandler; } }
        
        public ScreenMenuItem(string text, EventHandler clickHandler)
        {
            this.Text = text;
            _clickHandler = clickHandler;
        }

        protected override void OnClick(EventArgs e)
        {
            // With a null handler the base OnClick raises Click as usual.
            if (_clickHandler != null) 
            {
                _clickHandler(this, e);
            }
            else base.OnClick(e);
        }
    }
}
