/*
 * Event data that wraps a Windows CE soft input panel. Enabled and Bounds are read from the panel
 * each time they are accessed, so they report its current state rather than a copy taken when the
 * event was raised.
 */
using System;
using Microsoft.WindowsCE.Forms;

namespace Prireria.JiveTalk.View
{
    public class SIPEnabledEventArgs : EventArgs
    {
        private InputPanel _sipPanel;
        public InputPanel SIPPanel
        {
            get {return _sipPanel;}
        }

        public bool Enabled
        {
            get {return _sipPanel.Enabled;}
        }

        public System.Drawing.Rectangle Bounds
        {
            get { return _sipPanel.Bounds; }
        }

        public SIPEnabledEventArgs(InputPanel panel)
        {
            _sipPanel = panel;
        }
    }
}
