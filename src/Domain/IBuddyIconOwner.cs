/*
 * Exposes a read-only key, service, user name, display name and online state.
 */
namespace Prireria.JiveTalk.Domain
{
	public interface IBuddyIconOwner
	{
		string Key { get; }
		string Service { get; }
		string UserName { get; }
		string UIDisplayName { get; }
		bool IsOnline { get; }
	}
}
