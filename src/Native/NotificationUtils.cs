/*
 * Declares an internal class that has no fields, methods or other members.
 */
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Native {
	class NotificationUtils {
	}
}
