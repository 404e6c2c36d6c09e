/*
 * Ties a controller object to the server's coverage-state and I/O-state change events by
 * subscribing its handlers when it is constructed. The constructor is private, so instances can
 * only be created from inside the class.
 */
using System;
using Prireria.JiveTalk.Network;
using Prireria.JiveTalk.Domain;
using System.Windows.Forms;
using Microsoft.WindowsCE;
using Microsoft.WindowsCE.Forms;
namespace Prireria.JiveTalk.View
{
    public class ToolbarController
    {
        /// <summary>
        /// A static slot for one shared instance, which only code inside this class can create
        /// through the private constructor.
        /// </summary>
        private static ToolbarController _instance;

        private ToolbarController()
        {
            // Subscribing in the constructor requires JiveTalkParams.Server to exist before an
            // instance is made.
            JiveTalkParams.Server.CoverageStateChangedEvent += new CoverageStateChangedEventHandler(Server_CoverageStateChangedEvent);
            JiveTalkParams.Server.IOStateChangedEvent += new IOStateChangedEventHandler(Server_IOStateChangedEvent);
        }

        private void Server_IOStateChangedEvent(object sender, EventArgs args)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        private void Server_CoverageStateChangedEvent(object sender, EventArgs args)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        
    }
}
