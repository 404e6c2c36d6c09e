/*
 * Event data for a spinner click, holding only whether it stepped forward, set once at
 * construction.
 */
using System;

namespace syritia.windowsce.forms
{
    public class SpinnerClickEventArgs : System.EventArgs
    {
        private bool forward;

        public SpinnerClickEventArgs(bool forward)
        {
            this.forward = forward;
        }

        public bool Forward
        {
            get
            {
                return this.forward;
            }
        }
    }

}
