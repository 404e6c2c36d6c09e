/*
 * A packet collector is handed packets one at a time and returns a boolean for each.
 */
namespace Prireria.JiveTalk.Network
{
    public interface IPacketCollector
    {
        bool consumePacket(Packet packet);
    }
}
