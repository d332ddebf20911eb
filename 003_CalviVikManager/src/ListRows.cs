using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace CalviVik.Manager;

/// <summary>Refreshes the rows of a list in place.</summary>
public static class ListRows
{
    /// <summary>
    /// Shows the rows, replacing only those that differ (rows are compared with Equals, so records
    /// compare by value). Unchanged rows stay, and so do the scroll position and selection.
    /// </summary>
    public static void Set<T>(ListView list, IReadOnlyList<T> rows)
    {
        if (list.ItemsSource is not ObservableCollection<T> shown)
        {
            list.ItemsSource = new ObservableCollection<T>(rows);
            return;
        }

        for (var i = 0; i < rows.Count; i++)
        {
            if (i == shown.Count)
                shown.Add(rows[i]);
            else if (!Equals(shown[i], rows[i]))
                shown[i] = rows[i];
        }

        while (shown.Count > rows.Count)
            shown.RemoveAt(shown.Count - 1);
    }
}
