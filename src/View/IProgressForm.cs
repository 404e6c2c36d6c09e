namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Displays progress when blocking I/O is occurring.
    /// </summary>
    public interface IProgressForm
    {
        /// <summary>
        /// Text shown while the blocking operation runs; it can be changed while the form is up.
        /// </summary>
        string MessageText { get; set; }
        /// <summary>
        /// Popup shows the form and Cancel hides it; Visible reports which of the two happened
        /// last.
        /// </summary>
        void Popup();
        void Cancel();
        bool Visible { get; }
    }
}
