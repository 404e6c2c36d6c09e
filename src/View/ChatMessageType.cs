namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Different types of messages used in the ChatCanvas.
    /// </summary>
    public enum ChatMessageType
    {
        /// <summary>
        /// Values are fixed explicitly, so the numbers stay stable if they are stored or compared
        /// as integers.
        /// </summary>
        NORMAL = 0,
        ERROR = 1,
        STATUS = 2,
        TIMESTAMP = 3,
        DATE = 4
    }
}
