// Stand-in for Telerik UI for WPF (not served by the package registry here): the charts this
// project shows. Each is a plain Control holding its series and axes; the stand-in draws no chart.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Windows.Controls
{
    /// <summary>A chart made of series.</summary>
    [ContentProperty(nameof(Series))]
    public class RadChartBase : Control
    {
        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();
    }

    public class RadPieChart : RadChartBase
    {
    }

    public class RadFunnelChart : RadChartBase
    {
    }

    /// <summary>A chart with a horizontal and a vertical axis.</summary>
    public class RadCartesianChart : RadChartBase
    {
        public static readonly DependencyProperty HorizontalAxisProperty =
            DependencyProperty.Register(nameof(HorizontalAxis), typeof(Axis), typeof(RadCartesianChart), new PropertyMetadata(null));

        public static readonly DependencyProperty VerticalAxisProperty =
            DependencyProperty.Register(nameof(VerticalAxis), typeof(Axis), typeof(RadCartesianChart), new PropertyMetadata(null));

        public Axis HorizontalAxis
        {
            get => (Axis)GetValue(HorizontalAxisProperty);
            set => SetValue(HorizontalAxisProperty, value);
        }

        public Axis VerticalAxis
        {
            get => (Axis)GetValue(VerticalAxisProperty);
            set => SetValue(VerticalAxisProperty, value);
        }

        /// <summary>The area the series are drawn in.</summary>
        public Rect PlotAreaClip { get; } = Rect.Empty;

        public event EventHandler PlotAreaClipChanged;
    }

    /// <summary>The legend of a chart.</summary>
    public class RadLegend : ItemsControl
    {
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    /// <summary>A series of a chart, with its data points taken from ItemsSource.</summary>
    public class ChartSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries), new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>Plays the series' entry animation; the stand-in draws no series.</summary>
        public void PlaySeriesAnimation()
        {
        }
    }

    /// <summary>A series of slices of a pie chart.</summary>
    public class PieSeries : ChartSeries
    {
        public static readonly DependencyProperty DefaultSliceStyleProperty =
            DependencyProperty.Register(nameof(DefaultSliceStyle), typeof(Style), typeof(PieSeries), new PropertyMetadata(null));

        /// <summary>Name of the items' member that gives each slice's value.</summary>
        public string ValueBinding { get; set; }

        public Style DefaultSliceStyle
        {
            get => (Style)GetValue(DefaultSliceStyleProperty);
            set => SetValue(DefaultSliceStyleProperty, value);
        }
    }

    public class DoughnutSeries : PieSeries
    {
    }

    public class FunnelSeries : ChartSeries
    {
        public static readonly DependencyProperty ValueBindingProperty =
            DependencyProperty.Register(nameof(ValueBinding), typeof(string), typeof(FunnelSeries), new PropertyMetadata(null));

        /// <summary>Name of the items' member that gives each segment's value.</summary>
        public string ValueBinding
        {
            get => (string)GetValue(ValueBindingProperty);
            set => SetValue(ValueBindingProperty, value);
        }
    }

    /// <summary>A series of bars of a cartesian chart, one for each category.</summary>
    public class BarSeries : ChartSeries
    {
        public static readonly DependencyProperty ValueBindingProperty =
            DependencyProperty.Register(nameof(ValueBinding), typeof(string), typeof(BarSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty CategoryBindingProperty =
            DependencyProperty.Register(nameof(CategoryBinding), typeof(string), typeof(BarSeries), new PropertyMetadata(null));

        /// <summary>Name of the items' member that gives each bar's value.</summary>
        public string ValueBinding
        {
            get => (string)GetValue(ValueBindingProperty);
            set => SetValue(ValueBindingProperty, value);
        }

        /// <summary>Name of the items' member that gives each bar's category on the horizontal axis.</summary>
        public string CategoryBinding
        {
            get => (string)GetValue(CategoryBindingProperty);
            set => SetValue(CategoryBindingProperty, value);
        }
    }

    /// <summary>An axis of a cartesian chart.</summary>
    public class Axis : Control
    {
    }

    public class CategoricalAxis : Axis
    {
        public static readonly DependencyProperty GapLengthProperty =
            DependencyProperty.Register(nameof(GapLength), typeof(double), typeof(CategoricalAxis), new PropertyMetadata(0.3));

        /// <summary>The share of each category's width left empty between bars.</summary>
        public double GapLength
        {
            get => (double)GetValue(GapLengthProperty);
            set => SetValue(GapLengthProperty, value);
        }
    }

    public class LinearAxis : Axis
    {
    }
}
