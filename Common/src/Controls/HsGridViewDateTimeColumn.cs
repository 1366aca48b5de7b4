/*
 * Supplies a Telerik grid date-time column whose field filter editor is a RadDateTimePicker rather
 * than the default editor. CreateFieldFilterEditor builds the picker and binds its selected value
 * two-way to the filter's Value through FilterEditorToDateTimeConverter. It then sets the picker
 * up for day-level date entry and applies an application-wide style. If any step throws, it logs
 * the error and returns a bare, unbound picker instead of propagating the exception.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Calendar;
using Telerik.Windows.Controls.GridView;
using Common.Converters;
using Common.Shared;
using static System.Windows.FontWeights;
using static System.Windows.VerticalAlignment;
using static Common.Shared.SharedEnums;
using static System.Windows.Visibility;

namespace Common.Controls
{
    public class HsGridViewDateTimeColumn : GridViewDataColumn
    {
        #region DateTimeFilterEditorTemplateProperty
        /// <summary>
        /// Backing store for DateTimeFilterEditorTemplate, registered on this column type with a
        /// null default.
        /// </summary>
        private static readonly DependencyProperty DateTimeFilterEditorTemplateProperty = DependencyProperty.Register("DateTimeFilterEditorTemplate",
                                                                                                                        typeof(DataTemplate),
                                                                                                                        typeof(HsGridViewDateTimeColumn),
                                                                                                                        new PropertyMetadata(null));
        #endregion

        public DataTemplate DateTimeFilterEditorTemplate
        {
            get => (DataTemplate)GetValue(DateTimeFilterEditorTemplateProperty);
            set => SetValue(DateTimeFilterEditorTemplateProperty, value);
        }

        public override FrameworkElement CreateFieldFilterEditor()
        {
            try
            {
                var dateTimePicker = new RadDateTimePicker();

                // The path "Value" resolves against the DataContext the picker inherits where it
                // is placed; TwoWay lets a picked date flow back into the filter, and the
                // converter translates between that value and the picker's DateTime.
                var valueBinding = new Binding("Value")
                {
                    Mode = BindingMode.TwoWay,
                    FallbackValue = null,
                    Converter = new FilterEditorToDateTimeConverter()
                };

                dateTimePicker.SetBinding(RadDateTimePicker.SelectedValueProperty, valueBinding);

                dateTimePicker.MinWidth = 120;
                dateTimePicker.Padding = new Thickness(10, 8, 10, 8);
                dateTimePicker.VerticalAlignment = Stretch;
                dateTimePicker.DateSelectionMode = DateSelectionMode.Day;
                dateTimePicker.DateTimeWatermarkContent = "";
                dateTimePicker.DisplayFormat = DateTimePickerFormat.Short;
                dateTimePicker.ErrorTooltipContent = "";
                dateTimePicker.FontWeight = Medium;
                dateTimePicker.InputMode = InputMode.DatePicker;
                dateTimePicker.OpenDropDownOnFocus = true;
                dateTimePicker.TodayButtonContent = "Today";
                dateTimePicker.TodayButtonVisibility = Visible;
                // FindResource throws when the key is missing, which lands in the catch below; if
                // the resource exists but is not a Style, the as-cast yields null and the picker
                // keeps its default style.
                dateTimePicker.Style = Application.Current.FindResource("HsDateTimePickerStyle") as Style;

                return dateTimePicker;
            }
            catch (Exception ex)
            {
                // The fallback picker has no binding, so choosing a date in it does not reach the
                // filter value.
                Log.Event("Unexpected error when CreateFieldFilterEditor", ex, LogLevel.Error);

                return new RadDateTimePicker();
            }
        }
    }
}
