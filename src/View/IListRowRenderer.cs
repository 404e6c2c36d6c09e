using System.Drawing;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// The renderer of a row in a list control. Handles custom row height and drawing.
    /// </summary>
    public interface IListRowRenderer
    {
        // Can be used by the client (eg. ListView) to perform additional layout related
        // calculations, without needing to recalculate the row height for each row.
        // Note that the row height may be altered when the row is drawn.
        int GetRowHeight(int row);

        /// <summary>
        /// Largest height any row can take, usable as an upper bound for layout without measuring
        /// each row.
        /// </summary>
        int MaxRowHeight { get; }

        // Can be used to optimize the calculation of the total height of all rows
        int CalculateCumulativeHeight(int start, int end);

        // Paints the row with the provided item passed in.
        void PaintRow(Graphics g, int row, int y, int width, bool selected, object item);
    }
}
