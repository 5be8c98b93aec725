/*
 * Compares ListView rows by the text of one sub-item column. The comparison is numeric when both
 * texts parse as numbers, and choosing the same column again reverses the direction.
 */
using System.Collections;

namespace UsbAuswerfen;

internal sealed class ColumnSorter : IComparer
{
    private int column;
    private SortOrder order = SortOrder.Ascending;

    public void SetColumn(int newColumn)
    {
        if (newColumn == column)
        {
            // The sorter starts at column 0 ascending, so the first SetColumn(0) switches to
            // descending.
            order = order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            return;
        }

        column = newColumn;
        order = SortOrder.Ascending;
    }

    public int Compare(object? x, object? y)
    {
        var a = GetText(x);
        var b = GetText(y);

        int result;
        // With the current culture's number parsing, "10" and "9" compare as 10 > 9, whereas a
        // text comparison would put "10" first.
        if (double.TryParse(a, out var da) && double.TryParse(b, out var db))
            result = da.CompareTo(db);
        else
            result = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);

        return order == SortOrder.Ascending ? result : -result;
    }

    private string GetText(object? item)
    {
        if (item is not ListViewItem li) return "";
        // Rows that lack this column compare as empty text.
        if (column >= li.SubItems.Count) return "";
        return li.SubItems[column].Text;
    }
}
