/*
 * Handler signature for unread-conversation notifications, carrying plain EventArgs.
 */
using System;
namespace Prireria.JiveTalk.View
{
    public delegate void UnreadConversationEventHandler(object sender, EventArgs args);
}
