/*
 * Waits for the server's reply to one sent chat message. If the reply is not a success or never
 * arrives, it reports the message back to the Server through AddSendMessageError, along with its
 * account, resource and room.
 */
using System;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.Network
{
    public class SendMessageResponseHandler : IPacketResponseHandler
    {
        private Account _acct;
        private Resource _resource;
        private string _room;
        private string _message;
        private Server _server;

        public SendMessageResponseHandler(Server server, Account acct, Resource resource, String room, string message)
        {
            _acct = acct;
            _server = server;
            _resource = resource;
            _room = room;
            _message = message;
        }

        public int TimeoutMilliseconds
        {
            get { return Preferences.INSTANCE.SendTimeoutMilliseconds; }
        }

        public void HandlePacket(Packet packet)
        {
            try
            {
                // A failed result throws, and the catch turns it into a send error; a successful
                // reply leaves nothing to do.
                Server.AssertCallResultIsSuccessful(packet);
            }
            catch (Exception ex)
            {
                // pass the error to the callback
                _server.AddSendMessageError(_acct, _resource, _room, _message, ex);
            }
        }

        public void HandleError(Exception error)
        {
            Log.error("Adding send message timeout, " + _resource);

            // pass the error to the callback
            _server.AddSendMessageError(_acct, _resource, _room, "SEND CONFIRMATION TIMEOUT!!  Your message: " + _message, error);
        }
    }
}
