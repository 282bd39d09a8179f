using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Intel.DS.CameraCalibrator.Controls
{
    /// <summary>
    /// A Grid whose columns and rows can also be given as comma-separated GridLength lists, for
    /// example "Auto,8,*", so that a Style can lay it out; a Style cannot fill ColumnDefinitions
    /// or RowDefinitions.
    /// </summary>
    public class Grid : System.Windows.Controls.Grid
    {
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns", typeof(string), typeof(Grid), new PropertyMetadata(null, OnColumnsChanged));

        public static readonly DependencyProperty RowsProperty = DependencyProperty.Register("Rows", typeof(string), typeof(Grid), new PropertyMetadata(null, OnRowsChanged));

        public string Columns
        {
            get { return (string)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public string Rows
        {
            get { return (string)GetValue(RowsProperty); }
            set { SetValue(RowsProperty, value); }
        }

        private static void OnColumnsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var grid = (Grid)dependencyObject;
            // Each set replaces the definitions, so a Style and a local value never add up.
            grid.ColumnDefinitions.Clear();
            foreach (var length in ParseLengths(grid.Columns))
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = length });
            }
        }

        private static void OnRowsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var grid = (Grid)dependencyObject;
            grid.RowDefinitions.Clear();
            foreach (var length in ParseLengths(grid.Rows))
            {
                grid.RowDefinitions.Add(new RowDefinition() { Height = length });
            }
        }

        private static IEnumerable<GridLength> ParseLengths(string lengths)
        {
            var converter = new GridLengthConverter();
            foreach (var length in (lengths ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return (GridLength)converter.ConvertFromInvariantString(length.Trim());
            }
        }
    }
}
