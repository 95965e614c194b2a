using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace DaldaTia.Infrastructure.WPF;

public static class DaldaTiaDataGridExtension
{
    public const int DEFAULT_SELECTION_BATCH_SIZE = 100;

    /// <summary>
    /// The GoF State cycle for a column's sort direction: Ascending →
    /// Descending → None → (wrap to) Ascending. Reusable by any grid that
    /// wants tri-state column sorting.
    /// </summary>
    public static ListSortDirection? NextSortDirection(this ListSortDirection? current) => current switch
    {
        ListSortDirection.Ascending  => ListSortDirection.Descending,
        ListSortDirection.Descending => null,
        _                            => ListSortDirection.Ascending
    };

    /// <summary>
    /// Applies a column header click as a tri-state cycle rather than the grid's
    /// default two-state toggle: Ascending → Descending → None (clears this
    /// column's sort and the DataGrid's visual sort state, restoring the
    /// collection's natural order). Returns the direction that's active after
    /// the click.
    /// </summary>
    public static ListSortDirection? ApplyTriStateSort(this DataGrid grid, DataGridSortingEventArgs e)
    {
        // Read before clearing, because ClearColumnSortDirections resets e.Column.SortDirection to
        // null.
        var next = e.Column.SortDirection.NextSortDirection();
        grid.ClearColumnSortDirections();

        var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
        // With no default view, the columns are still cleared and the computed direction is still
        // returned.
        if (view == null) return next;

        // Only one description is kept, so sorting is always single-column. When next is null, the
        // cleared view shows the collection's natural order.
        view.SortDescriptions.Clear();
        if (next is { } direction)
        {
            e.Column.SortDirection = direction;
            view.SortDescriptions.Add(new SortDescription(e.Column.SortMemberPath, direction));
        }

        return next;
    }

    public static void ClearColumnSortDirections(this DataGrid grid)
    {
        foreach (var column in grid.Columns)
            column.SortDirection = null;
    }

    /// <summary>
    /// Selects <paramref name="items"/> into the grid's <c>SelectedItems</c> in
    /// batches with a yield between each batch, so even very large
    /// selections (thousands of items) don't freeze the UI. The caller owns
    /// busy-indicator state; the grid's selection behavior is unchanged.
    /// </summary>
    /// <remarks>
    /// Reports normalized percent (0–100) to <paramref name="onProgress"/> and
    /// honors <paramref name="cancellationToken"/> by stopping between
    /// batches (whatever is already selected stays selected).
    /// </remarks>
    public static async Task SelectItemsInBatchesAsync<T>(
        this DataGrid grid,
        IList<T> items,
        CancellationToken cancellationToken,
        Action<double>? onProgress = null,
        Action<int, int>? onStatus = null,
        int batchSize = DEFAULT_SELECTION_BATCH_SIZE)
    {
        // A zero or negative batch size falls back to 100.
        if (batchSize < 1)
            batchSize = DEFAULT_SELECTION_BATCH_SIZE;

        var total = items.Count;
        var selected = 0;
        // The old selection is dropped even if cancellation is already requested.
        grid.SelectedItems.Clear();

        // An empty list never enters the loop, so no progress is reported and there is no division
        // by zero.
        for (var offset = 0; offset < total; offset += batchSize)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // This is the item count of the current batch. For 250 items with a batch size of 100,
            // the batches hold 100, 100 and 50.
            var batchEnd = Math.Min(batchSize, total - offset);

            for (var i = offset; i < offset + batchEnd; i++)
                grid.SelectedItems.Add(items[i]);

            selected += batchEnd;

            // After the second of those batches, 200 * 100.0 / 250 reports 80.
            if (onProgress != null)
                onProgress(selected * 100.0 / total);

            onStatus?.Invoke(selected, total);

            // Yield to the dispatcher so the busy indicator can paint and the
            // UI stays responsive between batches.
            await grid.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Width-management pattern for grids where a contiguous block of fixed
    /// columns (typically path columns that must never truncate) coexists with
    /// flexible numeric columns: sum the width of every fixed column, then size
    /// the flexible columns from the width left over, weighted per column.
    /// Nothing is changed when no width is left over.
    /// </summary>
    public static void DistributeRemainingWidth(
        this DataGrid grid,
        double availableWidth,
        int fixedColumnStartIndex,
        params (int columnIndex, double weight)[] flexibleColumnWeights)
    {
        // Columns that already rendered contribute their real ActualWidth;
        // columns not yet laid out fall back to their declared DisplayValue.
        var fixedWidth = grid.Columns.Skip(fixedColumnStartIndex).Sum(
            column => column.ActualWidth > 0
                ? column.ActualWidth
                : column.Width.DisplayValue);

        // Reserve room for the vertical scrollbar and a small border.
        var remaining = availableWidth - fixedWidth - SystemParameters.VerticalScrollBarWidth - 2;
        // Every column from fixedColumnStartIndex to the end counts as fixed. For example, 1000
        // available minus 600 fixed minus a 17 scrollbar minus 2 leaves 381.
        if (remaining <= 0)
            return;

        // Weights are multiplied as given and never normalized. With 381 left, 0.6 and 0.4 give
        // 228.6 and 152.4.
        foreach (var (columnIndex, weight) in flexibleColumnWeights)
        {
            // Out-of-range indices are skipped without error.
            if (columnIndex >= 0 && columnIndex < grid.Columns.Count)
                grid.Columns[columnIndex].Width = new DataGridLength(remaining * weight);
        }
    }
}
