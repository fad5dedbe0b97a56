// Stand-in for Syncfusion's SfDataGrid for Xamarin.Forms: the grid keeps its items, columns,
// sort descriptions and settings as bindable properties, orders its records by the sort
// descriptions, asks QueryRowHeight for each row's height when it is measured, and measures to
// the sum of its rows. Nothing is drawn on this host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public enum ColumnSizer
    {
        None,
        Star,
        SizeToHeader,
        LastColumnFill
    }

    /// <summary>The grid's colours; a theme gives every one.</summary>
    public abstract class DataGridStyle
    {
        public abstract Color GetHeaderBackgroundColor();

        public abstract Color GetDataGridBackgroundColor();

        public abstract Color GetHeaderForegroundColor();

        public abstract Color GetRecordBackgroundColor();

        public abstract Color GetRecordForegroundColor();

        public abstract Color GetSelectionBackgroundColor();

        public abstract Color GetSelectionForegroundColor();

        public abstract Color GetCaptionSummaryRowBackgroundColor();

        public abstract Color GetCaptionSummaryRowForeGroundColor();

        public abstract Color GetBorderColor();

        public abstract Color GetLoadMoreViewBackgroundColor();

        public abstract Color GetLoadMoreViewForegroundColor();

        public abstract Color GetAlternatingRowBackgroundColor();
    }

    public class GridTextColumn : BindableObject
    {
        internal const double DefaultTextSize = 14;

        public static readonly BindableProperty MappingNameProperty = BindableProperty.Create(nameof(MappingName), typeof(string), typeof(GridTextColumn));
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(GridTextColumn));
        public static readonly BindableProperty ColumnSizerProperty = BindableProperty.Create(nameof(ColumnSizer), typeof(ColumnSizer), typeof(GridTextColumn), ColumnSizer.None);
        public static readonly BindableProperty HeaderCellTextSizeProperty = BindableProperty.Create(nameof(HeaderCellTextSize), typeof(double), typeof(GridTextColumn), DefaultTextSize);
        public static readonly BindableProperty HeaderFontAttributeProperty = BindableProperty.Create(nameof(HeaderFontAttribute), typeof(FontAttributes), typeof(GridTextColumn), FontAttributes.None);
        public static readonly BindableProperty TextAlignmentProperty = BindableProperty.Create(nameof(TextAlignment), typeof(TextAlignment), typeof(GridTextColumn), TextAlignment.Start);

        /// <summary>The record property the column shows; a dotted path follows nested properties.</summary>
        public string MappingName
        {
            get => (string)GetValue(MappingNameProperty);
            set => SetValue(MappingNameProperty, value);
        }

        /// <summary>The header's text; without one the header shows the mapping name.</summary>
        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public ColumnSizer ColumnSizer
        {
            get => (ColumnSizer)GetValue(ColumnSizerProperty);
            set => SetValue(ColumnSizerProperty, value);
        }

        public double HeaderCellTextSize
        {
            get => (double)GetValue(HeaderCellTextSizeProperty);
            set => SetValue(HeaderCellTextSizeProperty, value);
        }

        public FontAttributes HeaderFontAttribute
        {
            get => (FontAttributes)GetValue(HeaderFontAttributeProperty);
            set => SetValue(HeaderFontAttributeProperty, value);
        }

        public TextAlignment TextAlignment
        {
            get => (TextAlignment)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }
    }

    public class SortColumnDescription : BindableObject
    {
        public static readonly BindableProperty ColumnNameProperty = BindableProperty.Create(nameof(ColumnName), typeof(string), typeof(SortColumnDescription));
        public static readonly BindableProperty SortDirectionProperty = BindableProperty.Create(nameof(SortDirection), typeof(ListSortDirection), typeof(SortColumnDescription), ListSortDirection.Ascending);

        public string ColumnName
        {
            get => (string)GetValue(ColumnNameProperty);
            set => SetValue(ColumnNameProperty, value);
        }

        public ListSortDirection SortDirection
        {
            get => (ListSortDirection)GetValue(SortDirectionProperty);
            set => SetValue(SortDirectionProperty, value);
        }
    }

    public class QueryRowHeightEventArgs : EventArgs
    {
        internal QueryRowHeightEventArgs(int rowIndex, double height)
        {
            RowIndex = rowIndex;
            Height = height;
        }

        /// <summary>0 for the header row, then 1 for the first record.</summary>
        public int RowIndex { get; }

        public double Height { get; set; }

        /// <summary>Set when Height is the row's height; otherwise the row keeps the grid's RowHeight.</summary>
        public bool Handled { get; set; }
    }

    public class DataGridCellTappedEventArgs : EventArgs
    {
        public int RowIndex { get; set; }
    }

    public class SfDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid), null, propertyChanged: (b, o, n) => ((SfDataGrid)b).OnItemsSourceChanged(o, n));
        public static readonly BindableProperty ColumnsProperty = BindableProperty.Create(nameof(Columns), typeof(ObservableCollection<GridTextColumn>), typeof(SfDataGrid), null, defaultValueCreator: b => ((SfDataGrid)b).CreateColumns());
        public static readonly BindableProperty SortColumnDescriptionsProperty = BindableProperty.Create(nameof(SortColumnDescriptions), typeof(ObservableCollection<SortColumnDescription>), typeof(SfDataGrid), null, defaultValueCreator: b => ((SfDataGrid)b).CreateSortColumnDescriptions());
        public static readonly BindableProperty AutoGenerateColumnsProperty = BindableProperty.Create(nameof(AutoGenerateColumns), typeof(bool), typeof(SfDataGrid), true, propertyChanged: (b, o, n) => ((SfDataGrid)b).GenerateColumns());
        /// <summary>
        /// Only stored in this stub: a tap on a header never sorts here, while in Syncfusion's grid
        /// a header tap adds or flips a sort description when sorting is allowed.
        /// </summary>
        public static readonly BindableProperty AllowSortingProperty = BindableProperty.Create(nameof(AllowSorting), typeof(bool), typeof(SfDataGrid), false);
        public static readonly BindableProperty AllowTriStateSortingProperty = BindableProperty.Create(nameof(AllowTriStateSorting), typeof(bool), typeof(SfDataGrid), false);
        public static readonly BindableProperty AllowResizingColumnProperty = BindableProperty.Create(nameof(AllowResizingColumn), typeof(bool), typeof(SfDataGrid), false);
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SfDataGrid), SelectionMode.None);
        public static readonly BindableProperty GridStyleProperty = BindableProperty.Create(nameof(GridStyle), typeof(DataGridStyle), typeof(SfDataGrid), null, propertyChanged: (b, o, n) => ((SfDataGrid)b).OnGridStyleChanged());
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(double), typeof(SfDataGrid), 48d, propertyChanged: (b, o, n) => ((SfDataGrid)b).InvalidateMeasure());

        IReadOnlyList<object> records = Array.Empty<object>();

        public event EventHandler<QueryRowHeightEventArgs> QueryRowHeight;

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ObservableCollection<GridTextColumn> Columns
        {
            get => (ObservableCollection<GridTextColumn>)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        /// <summary>The records are ordered by these, the first deciding first.</summary>
        public ObservableCollection<SortColumnDescription> SortColumnDescriptions
        {
            get => (ObservableCollection<SortColumnDescription>)GetValue(SortColumnDescriptionsProperty);
            set => SetValue(SortColumnDescriptionsProperty, value);
        }

        /// <summary>When true, a text column is made for each public property of the items that has no column yet.</summary>
        public bool AutoGenerateColumns
        {
            get => (bool)GetValue(AutoGenerateColumnsProperty);
            set => SetValue(AutoGenerateColumnsProperty, value);
        }

        public bool AllowSorting
        {
            get => (bool)GetValue(AllowSortingProperty);
            set => SetValue(AllowSortingProperty, value);
        }

        public bool AllowTriStateSorting
        {
            get => (bool)GetValue(AllowTriStateSortingProperty);
            set => SetValue(AllowTriStateSortingProperty, value);
        }

        public bool AllowResizingColumn
        {
            get => (bool)GetValue(AllowResizingColumnProperty);
            set => SetValue(AllowResizingColumnProperty, value);
        }

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        /// <summary>The grid's colours; the grid's background takes the style's.</summary>
        public DataGridStyle GridStyle
        {
            get => (DataGridStyle)GetValue(GridStyleProperty);
            set => SetValue(GridStyleProperty, value);
        }

        /// <summary>The height of a row that QueryRowHeight leaves as it is.</summary>
        public double RowHeight
        {
            get => (double)GetValue(RowHeightProperty);
            set => SetValue(RowHeightProperty, value);
        }

        /// <summary>The items in the order the grid shows them.</summary>
        internal IReadOnlyList<object> Records => records;

        /// <summary>Reads the items again, orders them, and measures the rows anew.</summary>
        public void RefreshRows()
        {
            var items = (ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            IOrderedEnumerable<object> ordered = null;
            foreach (var description in SortColumnDescriptions.ToList())
            {
                string columnName = description.ColumnName;
                Func<object, object> key = record => GetCellValue(record, columnName);
                bool descending = description.SortDirection == ListSortDirection.Descending;
                if (ordered == null)
                    ordered = descending ? items.OrderByDescending(key, Comparer<object>.Default) : items.OrderBy(key, Comparer<object>.Default);
                else
                    ordered = descending ? ordered.ThenByDescending(key, Comparer<object>.Default) : ordered.ThenBy(key, Comparer<object>.Default);
            }
            records = ordered?.ToList() ?? items;
            InvalidateMeasure();
        }

        /// <summary>The value a column shows for a record: the property its mapping name follows.</summary>
        internal static object GetCellValue(object record, string mappingName)
        {
            object value = record;
            foreach (var name in (mappingName ?? string.Empty).Split('.'))
            {
                if (value == null)
                    return null;
                value = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(value);
            }
            return value;
        }

        /// <summary>Each row, the header first, is given the height QueryRowHeight settles on; the grid is as tall as its rows.</summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double height = 0;
            // Every row, from the header through the last record, is queried and summed on each
            // measure in this stub, unlike Syncfusion's grid, which asks for heights as rows come
            // into view and does not size itself to its rows.
            for (int rowIndex = 0; rowIndex <= records.Count; rowIndex++)
            {
                var args = new QueryRowHeightEventArgs(rowIndex, RowHeight);
                QueryRowHeight?.Invoke(this, args);
                height += args.Handled ? args.Height : RowHeight;
            }
            var size = new Size(double.IsPositiveInfinity(widthConstraint) ? base.OnMeasure(widthConstraint, heightConstraint).Request.Width : widthConstraint, height);
            return new SizeRequest(size);
        }

        ObservableCollection<GridTextColumn> CreateColumns()
        {
            var columns = new ObservableCollection<GridTextColumn>();
            columns.CollectionChanged += (s, e) => InvalidateMeasure();
            return columns;
        }

        ObservableCollection<SortColumnDescription> CreateSortColumnDescriptions()
        {
            var descriptions = new ObservableCollection<SortColumnDescription>();
            descriptions.CollectionChanged += (s, e) =>
            {
                foreach (var description in e.OldItems?.Cast<SortColumnDescription>() ?? Enumerable.Empty<SortColumnDescription>())
                    description.PropertyChanged -= OnSortDescriptionChanged;
                foreach (var description in e.NewItems?.Cast<SortColumnDescription>() ?? Enumerable.Empty<SortColumnDescription>())
                    description.PropertyChanged += OnSortDescriptionChanged;
                RefreshRows();
            };
            return descriptions;
        }

        void OnSortDescriptionChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshRows();
        }

        void OnItemsSourceChanged(object oldValue, object newValue)
        {
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += OnItemsChanged;
            GenerateColumns();
            RefreshRows();
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshRows();
        }

        void OnGridStyleChanged()
        {
            // Only the background colour is taken from the style in this stub; the header, record,
            // selection and border colours are never read, unlike Syncfusion's grid, which paints
            // its cells with them.
            if (GridStyle != null)
                BackgroundColor = GridStyle.GetDataGridBackgroundColor();
        }

        void GenerateColumns()
        {
            if (!AutoGenerateColumns || !(ItemsSource is IEnumerable items))
                return;
            var itemType = items.Cast<object>().FirstOrDefault(i => i != null)?.GetType();
            if (itemType == null)
                return;
            foreach (var property in itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (!Columns.Any(c => c.MappingName == property.Name))
                    Columns.Add(new GridTextColumn { MappingName = property.Name, HeaderText = property.Name });
            }
        }
    }

    public static class SfDataGridHelpers
    {
        const double LineSpacing = 1.2;
        const double CellPadding = 16;

        /// <summary>
        /// The height that shows every line of the row's tallest cell (the header's text for row
        /// 0, a record's values for the others), and at least the grid's RowHeight.
        /// </summary>
        public static double GetRowHeight(SfDataGrid dataGrid, int rowIndex)
        {
            double content = 0;
            foreach (var column in dataGrid.Columns)
            {
                double cell = rowIndex == 0
                    ? Lines(column.HeaderText ?? column.MappingName) * column.HeaderCellTextSize * LineSpacing
                    : Lines(Convert.ToString(SfDataGrid.GetCellValue(dataGrid.Records[rowIndex - 1], column.MappingName))) * GridTextColumn.DefaultTextSize * LineSpacing;
                content = Math.Max(content, cell);
            }
            return Math.Max(dataGrid.RowHeight, content + CellPadding);
        }

        static int Lines(string text)
        {
            // Only explicit line breaks are counted, and column width is ignored, so text that
            // would wrap onto more lines in Syncfusion's measured cells counts as a single line
            // here.
            return string.IsNullOrEmpty(text) ? 1 : text.TrimEnd('\r', '\n').Split('\n').Length;
        }
    }
}
