/*
 * Holds a fixed soft-key type and title pair; the one-argument constructor uses a single space as
 * the title.
 */
namespace syritia.windowsce.forms
{
    public class NotificationSoftKey
    {
        string title;

        SoftKeyType type;
        public NotificationSoftKey(SoftKeyType type) : this(type, " "){}
        public NotificationSoftKey(SoftKeyType type, string title)
		{
			this.title=title;
			this.type=type;
		}
		public string Title
		{
			get{return title;}
		}
		public SoftKeyType Type
		{
			get{return type;}
		}
    }
}
