/*
 * Lays out a top bar with pills pinned left and right and a stats element between them, moving the
 * stats to a full-width second row when they don't fit. Pills come in through AddLeft and
 * AddRight, and the stats through SetStats. Place reruns the fit check after every SetStats and
 * every resize. When the stats are a UniformGrid, it also sets that grid's rows, columns and tile
 * margins.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ZenroZo.Desktop.Accounts
{
    /// <summary>Full-width top bar: left pill · centred stats · right pill(s).</summary>
    public sealed class HeadBar : Grid
    {
        /// <summary>
        /// Minimum width counted for each stat; the widest child of a stats panel can raise it.
        /// </summary>
        const double PerStat = 150; // width a stat needs; below this pair up

        readonly StackPanel _left = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        readonly StackPanel _right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Set only through SetStats; _count times PerStat is the floor for the width the stats
        /// need.
        /// </summary>
        FrameworkElement _stats;
        int _count;

        public HeadBar()
        {
            Margin = new Thickness(0, 0, 0, 8);
            ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ColumnDefinitions.Add(new());
            ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            RowDefinitions.Add(new() { Height = GridLength.Auto });

            Children.Add(_left);
            Grid.SetColumn(_right, 2);
            Children.Add(_right);
            // Each resize re-decides between one line and two.
            SizeChanged += (_, _) => Place();
        }

        /// <summary>True when the stats no longer fit beside the pills and wrap
        /// onto a second row.</summary>
        public bool TwoLines { get; private set; }

        /// <summary>
        /// Leaves _count and TwoLines as they are until the next SetStats.
        /// </summary>
        public void Clear()
        {
            _left.Children.Clear();
            _right.Children.Clear();
            if (_stats != null) Children.Remove(_stats);
            _stats = null;
        }

        public void AddLeft(FrameworkElement e)
        {
            AccKit.Detach(e).Margin = new Thickness(0, 0, 12, 0);
            e.VerticalAlignment = VerticalAlignment.Center;
            _left.Children.Add(e);
        }

        public void AddRight(FrameworkElement e)
        {
            AccKit.Detach(e).Margin = new Thickness(8, 0, 0, 0);
            e.VerticalAlignment = VerticalAlignment.Center;
            // Inserting at index 0 puts each new right pill before earlier ones, so the most
            // recent one sits furthest left.
            _right.Children.Insert(0, e);
        }

        public void SetStats(FrameworkElement stats, int count)
        {
            // Only one stats element may be in the grid at a time.
            if (_stats != null) Children.Remove(_stats);
            _stats = AccKit.Detach(stats);
            _count = count;
            _stats.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(_stats);
            Place();
        }

        void Place()
        {
            if (_stats == null) return;
            var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            _left.Measure(infinite);
            _right.Measure(infinite);

            // Width the stats row needs on one line; stat panels measure their children.
            var need = _count * PerStat;
            // Example: 4 stats whose widest child is 180 give max(600, 720) = 720.
            if (_stats is Panel p && p.Children.Count > 0)
            {
                var cell = 0.0;
                foreach (UIElement e in p.Children)
                {
                    e.Measure(infinite);
                    cell = Math.Max(cell, e.DesiredSize.Width);
                }
                need = Math.Max(need, cell * p.Children.Count);
            }

            // The 8 is kept back as a gap between the pills and the stats.
            var free = ActualWidth - _left.DesiredSize.Width - _right.DesiredSize.Width - 8;
            // Before the first layout ActualWidth is 0, so the bar stays on one line.
            TwoLines = ActualWidth > 0 && free < need;

            Grid.SetRow(_stats, TwoLines ? 1 : 0);
            Grid.SetColumn(_stats, TwoLines ? 0 : 1);
            Grid.SetColumnSpan(_stats, TwoLines ? 3 : 1);
            _stats.Margin = TwoLines ? new Thickness(0, 8, 0, 0) : new Thickness(0, 0, 4, 0);

            // One line while it fits. Only when even the full width is too narrow
            // does the grid open a second row, and then the cells split evenly.
            if (_stats is UniformGrid ug && ug.Children.Count > 1)
            {
                // Two rows only when even the whole bar width is narrower than need, not merely
                // the space between the pills.
                var rows = TwoLines && ActualWidth < need ? 2 : 1;
                ug.Rows = rows;
                // Ceiling division: 5 tiles on 2 rows give 3 columns.
                ug.Columns = (ug.Children.Count + rows - 1) / rows;
                // Inner edges get 4 px on each side and outer edges get none; tiles on the second
                // row get 6 px on top.
                for (int i = 0; i < ug.Children.Count; i++)
                if (ug.Children[i] is FrameworkElement tile)
                    tile.Margin = new Thickness(i % ug.Columns == 0 ? 0 : 4, rows > 1 && i >= ug.Columns ? 6 : 0,
                                                i % ug.Columns == ug.Columns - 1 ? 0 : 4, 0);
            }
        }
    }
}
