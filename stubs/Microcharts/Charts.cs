// Stand-in for the Microcharts / Microcharts.Maui charting library, which is not served here.
// It holds the members StraightShot's StatsPage calls: the chart types keep their entries and
// settings, and ChartView keeps the chart it shows. Nothing is drawn (no renderer here); the
// HeadlessHost prints a ChartView's chart type and entries instead.
using Microsoft.Maui.Controls;
using SkiaSharp;
using System.Collections.Generic;

namespace Microcharts
{
    public enum LabelMode { None, LeftOnly, RightOnly, LeftAndRight }

    public enum LineMode { None, Spline, Straight }

    public enum Orientation { Horizontal, Vertical }

    public class ChartEntry
    {
        public ChartEntry(float? value)
        {
            Value = value;
        }

        public float? Value { get; }
        public string Label { get; set; }
        public string ValueLabel { get; set; }
        public SKColor Color { get; set; }
    }

    public abstract class Chart
    {
        public SKColor BackgroundColor { get; set; }
        public IEnumerable<ChartEntry> Entries { get; set; } = new List<ChartEntry>();
        public float LabelTextSize { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
    }

    public class DonutChart : Chart
    {
        public LabelMode LabelMode { get; set; }
    }

    public class LineChart : Chart
    {
        public LineMode LineMode { get; set; }
        public Orientation LabelOrientation { get; set; }
    }
}

namespace Microcharts.Maui
{
    public class ChartView : View
    {
        public static readonly BindableProperty ChartProperty =
            BindableProperty.Create(nameof(Chart), typeof(Chart), typeof(ChartView));

        public Chart Chart
        {
            get => (Chart)GetValue(ChartProperty);
            set => SetValue(ChartProperty, value);
        }
    }
}
