// Stand-in for Telerik UI for WPF (not served by the package registry here): the input, menu and
// navigation controls this project uses. Each is its nearest WPF control with the properties and
// events the project sets or handles. None adds behaviour of its own, beyond raising the base
// control's own events in the form the project handles (a menu item's Click, a context menu's
// Opening, a date picker's SelectionChanged); the multi-column combo box shows its items in a grid
// in a drop-down, and the desktop alert manager shows each alert in a plain window.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.Calendar;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadComboBox : ComboBox
    {
        public static readonly DependencyProperty EmptyTextProperty =
            DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(RadComboBox), new PropertyMetadata(null));

        /// <summary>Text shown while nothing is selected.</summary>
        public string EmptyText
        {
            get => (string)GetValue(EmptyTextProperty);
            set => SetValue(EmptyTextProperty, value);
        }
    }

    public class RadComboBoxItem : ComboBoxItem
    {
    }

    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox), new PropertyMetadata(null));

        /// <summary>Content shown while the box is empty.</summary>
        public object WatermarkContent
        {
            get => GetValue(WatermarkContentProperty);
            set => SetValue(WatermarkContentProperty, value);
        }
    }

    #region RadDateTimePicker

    /// <summary>Which parts of a date and time the picker edits.</summary>
    public enum InputMode
    {
        DatePicker,
        TimePicker
    }

    /// <summary>How the picker shows its value.</summary>
    public enum DateTimePickerFormat
    {
        Short
    }

    /// <summary>Result of parsing the text typed into a picker.</summary>
    public class ParseDateTimeEventArgs : EventArgs
    {
        public bool IsParsingSuccessful { get; set; }
    }

    /// <summary>
    /// A date and time picker. The stand-in is WPF's DatePicker with the picker's own settings held
    /// as properties; a picked date becomes SelectedValue and raises SelectionChanged.
    /// </summary>
    public class RadDateTimePicker : DatePicker
    {
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(DateTime?), typeof(RadDateTimePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty InputModeProperty =
            DependencyProperty.Register(nameof(InputMode), typeof(InputMode), typeof(RadDateTimePicker), new PropertyMetadata(InputMode.DatePicker));

        public static readonly DependencyProperty DateSelectionModeProperty =
            DependencyProperty.Register(nameof(DateSelectionMode), typeof(DateSelectionMode), typeof(RadDateTimePicker), new PropertyMetadata(DateSelectionMode.Day));

        public static readonly DependencyProperty DateTimeWatermarkContentProperty =
            DependencyProperty.Register(nameof(DateTimeWatermarkContent), typeof(object), typeof(RadDateTimePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty DisplayFormatProperty =
            DependencyProperty.Register(nameof(DisplayFormat), typeof(DateTimePickerFormat), typeof(RadDateTimePicker), new PropertyMetadata(DateTimePickerFormat.Short));

        public static readonly DependencyProperty ErrorTooltipContentProperty =
            DependencyProperty.Register(nameof(ErrorTooltipContent), typeof(object), typeof(RadDateTimePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty OpenDropDownOnFocusProperty =
            DependencyProperty.Register(nameof(OpenDropDownOnFocus), typeof(bool), typeof(RadDateTimePicker), new PropertyMetadata(false));

        public static readonly DependencyProperty TodayButtonContentProperty =
            DependencyProperty.Register(nameof(TodayButtonContent), typeof(object), typeof(RadDateTimePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectableDateStartProperty =
            DependencyProperty.Register(nameof(SelectableDateStart), typeof(DateTime?), typeof(RadDateTimePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectableDateEndProperty =
            DependencyProperty.Register(nameof(SelectableDateEnd), typeof(DateTime?), typeof(RadDateTimePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty CultureProperty =
            DependencyProperty.Register(nameof(Culture), typeof(CultureInfo), typeof(RadDateTimePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty TodayButtonVisibilityProperty =
            DependencyProperty.Register(nameof(TodayButtonVisibility), typeof(Visibility), typeof(RadDateTimePicker), new PropertyMetadata(Visibility.Collapsed));

        public DateTime? SelectedValue
        {
            get => (DateTime?)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public InputMode InputMode
        {
            get => (InputMode)GetValue(InputModeProperty);
            set => SetValue(InputModeProperty, value);
        }

        public DateSelectionMode DateSelectionMode
        {
            get => (DateSelectionMode)GetValue(DateSelectionModeProperty);
            set => SetValue(DateSelectionModeProperty, value);
        }

        public object DateTimeWatermarkContent
        {
            get => GetValue(DateTimeWatermarkContentProperty);
            set => SetValue(DateTimeWatermarkContentProperty, value);
        }

        public DateTimePickerFormat DisplayFormat
        {
            get => (DateTimePickerFormat)GetValue(DisplayFormatProperty);
            set => SetValue(DisplayFormatProperty, value);
        }

        public object ErrorTooltipContent
        {
            get => GetValue(ErrorTooltipContentProperty);
            set => SetValue(ErrorTooltipContentProperty, value);
        }

        public bool OpenDropDownOnFocus
        {
            get => (bool)GetValue(OpenDropDownOnFocusProperty);
            set => SetValue(OpenDropDownOnFocusProperty, value);
        }

        public object TodayButtonContent
        {
            get => GetValue(TodayButtonContentProperty);
            set => SetValue(TodayButtonContentProperty, value);
        }

        public Visibility TodayButtonVisibility
        {
            get => (Visibility)GetValue(TodayButtonVisibilityProperty);
            set => SetValue(TodayButtonVisibilityProperty, value);
        }

        /// <summary>First date that can be chosen.</summary>
        public DateTime? SelectableDateStart
        {
            get => (DateTime?)GetValue(SelectableDateStartProperty);
            set => SetValue(SelectableDateStartProperty, value);
        }

        /// <summary>Last date that can be chosen.</summary>
        public DateTime? SelectableDateEnd
        {
            get => (DateTime?)GetValue(SelectableDateEndProperty);
            set => SetValue(SelectableDateEndProperty, value);
        }

        /// <summary>Culture the value is shown and parsed in.</summary>
        public CultureInfo Culture
        {
            get => (CultureInfo)GetValue(CultureProperty);
            set => SetValue(CultureProperty, value);
        }

        /// <summary>Raised after typed text was parsed.</summary>
        public event EventHandler<ParseDateTimeEventArgs> ParseDateTimeValue;

        /// <summary>Raised when the selected value changes.</summary>
        public event SelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            SetCurrentValue(SelectedValueProperty, SelectedDate);
            SelectionChanged?.Invoke(this, e);
        }
    }

    #endregion

    #region RadContextMenu

    /// <summary>
    /// A context menu that remembers which element was under the mouse when it opened.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        public static readonly new DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null, OnContextMenuChanged));

        private DependencyObject _clickedElement;

        public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);

        /// <summary>
        /// Raised as the menu opens; a handler that sets Handled closes it again.
        /// </summary>
        public event EventHandler<RadRoutedEventArgs> Opening;

        /// <summary>
        /// The element of type <typeparamref name="T"/> that was right-clicked, or one of its
        /// ancestors; null when there is none.
        /// </summary>
        public T GetClickedElement<T>() where T : FrameworkElement
        {
            return _clickedElement as T ?? _clickedElement?.ParentOfType<T>();
        }

        protected override void OnOpened(RoutedEventArgs e)
        {
            _clickedElement = PlacementTarget is UIElement target ? target.InputHitTest(Mouse.GetPosition(target)) as DependencyObject : null;

            var args = new RadRoutedEventArgs(e.RoutedEvent, this);
            Opening?.Invoke(this, args);
            if (args.Handled)
            {
                IsOpen = false;
                return;
            }

            base.OnOpened(e);
        }

        /// <summary>The attached menu becomes the element's own context menu.</summary>
        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element) element.ContextMenu = e.NewValue as RadContextMenu;
        }
    }

    /// <summary>
    /// A menu item whose Click passes RadRoutedEventArgs.
    /// </summary>
    public class RadMenuItem : MenuItem
    {
        public new event EventHandler<RadRoutedEventArgs> Click;

        protected override void OnClick()
        {
            base.OnClick();
            Click?.Invoke(this, new RadRoutedEventArgs(MenuItem.ClickEvent, this));
        }
    }

    #endregion

    #region RadNavigationView

    /// <summary>How the navigation pane is laid out.</summary>
    public enum NavigationViewDisplayMode
    {
        Compact
    }

    /// <summary>
    /// A side menu. The stand-in is a ListBox of <see cref="RadNavigationViewItem"/> with the pane
    /// settings held as properties.
    /// </summary>
    public class RadNavigationView : ListBox
    {
        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register(nameof(DisplayMode), typeof(NavigationViewDisplayMode), typeof(RadNavigationView), new PropertyMetadata(NavigationViewDisplayMode.Compact));

        public static readonly DependencyProperty PaneToggleButtonVisibilityProperty =
            DependencyProperty.Register(nameof(PaneToggleButtonVisibility), typeof(Visibility), typeof(RadNavigationView), new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty PaneFooterProperty =
            DependencyProperty.Register(nameof(PaneFooter), typeof(object), typeof(RadNavigationView), new PropertyMetadata(null));

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(RadNavigationView), new PropertyMetadata(null));

        public static readonly DependencyProperty IsPaneOpenProperty =
            DependencyProperty.Register(nameof(IsPaneOpen), typeof(bool), typeof(RadNavigationView), new PropertyMetadata(false));

        public NavigationViewDisplayMode DisplayMode
        {
            get => (NavigationViewDisplayMode)GetValue(DisplayModeProperty);
            set => SetValue(DisplayModeProperty, value);
        }

        public Visibility PaneToggleButtonVisibility
        {
            get => (Visibility)GetValue(PaneToggleButtonVisibilityProperty);
            set => SetValue(PaneToggleButtonVisibilityProperty, value);
        }

        public object PaneFooter
        {
            get => GetValue(PaneFooterProperty);
            set => SetValue(PaneFooterProperty, value);
        }

        /// <summary>The content shown beside the pane.</summary>
        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsPaneOpen
        {
            get => (bool)GetValue(IsPaneOpenProperty);
            set => SetValue(IsPaneOpenProperty, value);
        }

        public event RoutedEventHandler ItemExpanded;

        public event RoutedEventHandler ItemCollapsed;

        public event RoutedEventHandler PaneOpened;

        public event RoutedEventHandler PaneClosed;
    }

    /// <summary>An entry of the pane, with its sub-entries.</summary>
    public class RadNavigationViewItem : ListBoxItem
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(RadNavigationViewItem), new PropertyMetadata(false));

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();
    }

    #endregion

    #region RadDesktopAlert

    /// <summary>Corner of the screen that desktop alerts stack from.</summary>
    public enum AlertScreenPosition
    {
        TopRight
    }

    /// <summary>A notification shown on the desktop.</summary>
    public class RadDesktopAlert : HeaderedContentControl
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(RadDesktopAlert), new PropertyMetadata(null));

        public static readonly DependencyProperty CanAutoCloseProperty =
            DependencyProperty.Register(nameof(CanAutoClose), typeof(bool), typeof(RadDesktopAlert), new PropertyMetadata(true));

        public static readonly DependencyProperty CanMoveProperty =
            DependencyProperty.Register(nameof(CanMove), typeof(bool), typeof(RadDesktopAlert), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowDurationProperty =
            DependencyProperty.Register(nameof(ShowDuration), typeof(int), typeof(RadDesktopAlert), new PropertyMetadata(5000));

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>Whether the alert closes by itself after <see cref="ShowDuration"/>.</summary>
        public bool CanAutoClose
        {
            get => (bool)GetValue(CanAutoCloseProperty);
            set => SetValue(CanAutoCloseProperty, value);
        }

        public bool CanMove
        {
            get => (bool)GetValue(CanMoveProperty);
            set => SetValue(CanMoveProperty, value);
        }

        /// <summary>Milliseconds the alert stays on screen.</summary>
        public int ShowDuration
        {
            get => (int)GetValue(ShowDurationProperty);
            set => SetValue(ShowDurationProperty, value);
        }
    }

    /// <summary>
    /// Shows desktop alerts in a small window at a corner of the work area.
    /// </summary>
    public class RadDesktopAlertManager
    {
        private readonly AlertScreenPosition _screenPosition;

        private readonly Point _offset;

        public RadDesktopAlertManager() : this(AlertScreenPosition.TopRight, new Point())
        {
        }

        public RadDesktopAlertManager(AlertScreenPosition screenPosition, Point offset)
        {
            _screenPosition = screenPosition;
            _offset = offset;
        }

        public Animation.RadAnimation ShowAnimation { get; set; }

        public Animation.RadAnimation HideAnimation { get; set; }

        /// <summary>
        /// Shows the alert; one that can auto close is closed after its ShowDuration. The
        /// animations are not played.
        /// </summary>
        public void ShowAlert(RadDesktopAlert alert, bool activate)
        {
            var window = new Window
            {
                Content = alert,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = activate
            };

            window.Loaded += (_, _) =>
            {
                var workArea = SystemParameters.WorkArea;
                window.Left = workArea.Right - window.ActualWidth - _offset.X;
                window.Top = workArea.Top + _offset.Y;
            };

            window.Show();

            if (!alert.CanAutoClose) return;

            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(alert.ShowDuration) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                window.Close();
            };
            timer.Start();
        }
    }

    #endregion

    /// <summary>
    /// Gives the strings that Telerik controls show; an application may set its own manager.
    /// </summary>
    public class LocalizationManager
    {
        public static LocalizationManager Manager { get; set; } = new LocalizationManager();
    }

    /// <summary>
    /// A TextBlock that marks the parts of its text matching a grid's search.
    /// </summary>
    public class HighlightTextBlock : TextBlock
    {
        public static readonly DependencyProperty HighlightTextProperty =
            DependencyProperty.Register(nameof(HighlightText), typeof(string), typeof(HighlightTextBlock), new PropertyMetadata(null));

        public static readonly DependencyProperty HighlightBrushProperty =
            DependencyProperty.Register(nameof(HighlightBrush), typeof(Brush), typeof(HighlightTextBlock), new PropertyMetadata(null));

        /// <summary>The stand-in marks no matches, so it keeps nothing of the grid's search state.</summary>
        public HighlightTextBlock(SearchStateManager searchStateManager)
        {
        }

        public string HighlightText
        {
            get => (string)GetValue(HighlightTextProperty);
            set => SetValue(HighlightTextProperty, value);
        }

        public Brush HighlightBrush
        {
            get => (Brush)GetValue(HighlightBrushProperty);
            set => SetValue(HighlightBrushProperty, value);
        }

        /// <summary>Type of the value shown.</summary>
        public Type DataType { get; set; }

        /// <summary>Whether the text holds a search match; the stand-in marks none.</summary>
        public bool ContainsMatch => false;
    }

    #region RadMultiColumnComboBox

    /// <summary>
    /// A combo box whose drop-down is a grid fed by <see cref="ItemsSourceProvider"/>. Like WPF's
    /// ComboBox it shows its selection in a box that opens the drop-down, a <see cref="RadGridView"/>
    /// in a popup; the items picked there are its selection and their changes its SelectionChanged.
    /// </summary>
    public class RadMultiColumnComboBox : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProviderProperty =
            DependencyProperty.Register(nameof(ItemsSourceProvider), typeof(GridViewItemsSourceProvider), typeof(RadMultiColumnComboBox), new PropertyMetadata(null, OnItemsSourceProviderChanged));

        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(RadMultiColumnComboBox), new PropertyMetadata(null, OnSelectionBoxChanged));

        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(SelectionMode), typeof(RadMultiColumnComboBox), new PropertyMetadata(SelectionMode.Single));

        public static readonly DependencyProperty AutoGenerateColumnsProperty =
            DependencyProperty.Register(nameof(AutoGenerateColumns), typeof(bool), typeof(RadMultiColumnComboBox), new PropertyMetadata(true));

        public static readonly DependencyProperty SelectionBoxTemplateProperty =
            DependencyProperty.Register(nameof(SelectionBoxTemplate), typeof(DataTemplate), typeof(RadMultiColumnComboBox), new PropertyMetadata(null, OnSelectionBoxChanged));

        /// <summary>The drop-down grid, which holds the items and the selection.</summary>
        private readonly RadGridView _dropDown = new RadGridView { IsReadOnly = true, RowIndicatorVisibility = Visibility.Collapsed };

        /// <summary>The box that shows the selected items and opens the drop-down.</summary>
        private readonly ToggleButton _selectionBox = new ToggleButton { HorizontalContentAlignment = HorizontalAlignment.Left };

        /// <summary>The selected items, as the selection box shows them.</summary>
        private readonly ItemsControl _selectedItemsView = new ItemsControl { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))) };

        public RadMultiColumnComboBox()
        {
            var popup = new Popup { Child = _dropDown, PlacementTarget = _selectionBox, StaysOpen = false, MaxHeight = 300 };
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = _selectionBox, Mode = BindingMode.TwoWay });
            _dropDown.SetBinding(DataControl.SelectionModeProperty, new Binding(nameof(SelectionMode)) { Source = this });
            _dropDown.SelectionChanged += (_, e) => SelectionChanged?.Invoke(this, e);
            _selectedItemsView.ItemsSource = SelectedItems;
            _selectedItemsView.ItemContainerStyle = new Style(typeof(ContentPresenter)) { Setters = { new Setter(MarginProperty, new Thickness(0, 0, 6, 0)) } };
            _selectionBox.Content = _selectedItemsView;
            DropDownContentManager = new DropDownContentManager { DropDownElement = _dropDown };
            Content = new Grid { Children = { _selectionBox, popup } };
        }

        public GridViewItemsSourceProvider ItemsSourceProvider
        {
            get => (GridViewItemsSourceProvider)GetValue(ItemsSourceProviderProperty);
            set => SetValue(ItemsSourceProviderProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        public bool AutoGenerateColumns
        {
            get => (bool)GetValue(AutoGenerateColumnsProperty);
            set => SetValue(AutoGenerateColumnsProperty, value);
        }

        public DataTemplate SelectionBoxTemplate
        {
            get => (DataTemplate)GetValue(SelectionBoxTemplateProperty);
            set => SetValue(SelectionBoxTemplateProperty, value);
        }

        /// <summary>The selected items: those of the drop-down grid.</summary>
        public ObservableCollection<object> SelectedItems => _dropDown.SelectedItems;

        /// <summary>Shows the drop-down part, the grid.</summary>
        public DropDownContentManager DropDownContentManager { get; }

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        /// <summary>Opens the drop-down.</summary>
        public void OpenDropDown()
        {
            _selectionBox.IsChecked = true;
        }

        /// <summary>The drop-down grid takes the provider's items, columns and column generation.</summary>
        private static void OnItemsSourceProviderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not GridViewItemsSourceProvider provider) return;

            var dropDown = ((RadMultiColumnComboBox)d)._dropDown;
            dropDown.SetBinding(DataControl.ItemsSourceProperty, new Binding(nameof(provider.ItemsSource)) { Source = provider });
            dropDown.AutoGenerateColumns = provider.AutoGenerateColumns;
            dropDown.Columns.Clear();
            foreach (var column in provider.Columns) dropDown.Columns.Add(column);
        }

        /// <summary>The selection box shows each selected item by SelectionBoxTemplate, or else by its DisplayMemberPath member.</summary>
        private static void OnSelectionBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var comboBox = (RadMultiColumnComboBox)d;
            comboBox._selectedItemsView.DisplayMemberPath = null;
            comboBox._selectedItemsView.ItemTemplate = comboBox.SelectionBoxTemplate;
            if (comboBox.SelectionBoxTemplate == null) comboBox._selectedItemsView.DisplayMemberPath = comboBox.DisplayMemberPath;
        }
    }

    /// <summary>Holds the element shown in a drop-down.</summary>
    public class DropDownContentManager
    {
        public FrameworkElement DropDownElement { get; set; }
    }

    /// <summary>
    /// Supplies the items and columns of a <see cref="RadMultiColumnComboBox"/>'s drop-down grid.
    /// A Freezable, so that bindings on it find the combo box's ancestors.
    /// </summary>
    public class GridViewItemsSourceProvider : Freezable
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(GridViewItemsSourceProvider), new PropertyMetadata(null));

        public static readonly DependencyProperty AutoGenerateColumnsProperty =
            DependencyProperty.Register(nameof(AutoGenerateColumns), typeof(bool), typeof(GridViewItemsSourceProvider), new PropertyMetadata(true));

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool AutoGenerateColumns
        {
            get => (bool)GetValue(AutoGenerateColumnsProperty);
            set => SetValue(AutoGenerateColumnsProperty, value);
        }

        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();

        protected override Freezable CreateInstanceCore() => new GridViewItemsSourceProvider();
    }

    #endregion
}
