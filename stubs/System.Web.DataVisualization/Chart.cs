// Stand-in for System.Web.DataVisualization, the ASP.NET Chart control that Mono lacks: only the members that
// ReportChartControl calls. The chart draws its series with System.Drawing into a PNG at ImageLocation and
// renders an img tag for it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum ImageStorageMode { UseHttpHandler, UseImageLocation }
    public enum AntiAliasingStyles { None, Text, Graphics, All }
    public enum ChartColorPalette { None, BrightPastel }
    public enum AxisEnabled { Auto, True, False }
    public enum LightStyle { None, Simplistic, Realistic }
    public enum IntervalAutoMode { FixedCount, VariableCount }
    public enum DateTimeIntervalType { Auto, Number, Years, Months, Weeks, Days }
    public enum SeriesChartType { Line, Column, Bar, Pie }
    public enum ChartValueType { Auto, Double, DateTime }

    public class Grid
    {
        public Color LineColor { get; set; }
        public bool Enabled { get; set; }
    }

    public class TickMark : Grid
    {
    }

    public class LabelStyle
    {
        public bool Enabled { get; set; }
        public int Angle { get; set; }
        public string Format { get; set; }
    }

    public class Axis
    {
        public Axis()
        {
            MajorGrid = new Grid() { Enabled = true };
            MajorTickMark = new TickMark() { Enabled = true };
            LabelStyle = new LabelStyle() { Enabled = true };
            IsMarginVisible = true;
        }

        public Color LineColor { get; set; }
        public Grid MajorGrid { get; private set; }
        public TickMark MajorTickMark { get; private set; }
        public LabelStyle LabelStyle { get; private set; }
        public bool IsLabelAutoFit { get; set; }
        public AxisEnabled Enabled { get; set; }
        public string Title { get; set; }
        public bool IsMarginVisible { get; set; }
        public IntervalAutoMode IntervalAutoMode { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public DateTimeIntervalType IntervalOffsetType { get; set; }
        public double Interval { get; set; }
        public double IntervalOffset { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }
        public bool IsRightAngleAxes { get; set; }
        public int WallWidth { get; set; }
        public LightStyle LightStyle { get; set; }
        public int PointDepth { get; set; }
        public int PointGapDepth { get; set; }
    }

    public class Legend
    {
        public Color BorderColor { get; set; }
        public bool IsTextAutoFit { get; set; }
        public int TextWrapThreshold { get; set; }
        public bool IsEquallySpacedItems { get; set; }
        public float MaximumAutoSize { get; set; }
    }

    public class DataPoint
    {
        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new double[] { yValue };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public string AxisLabel { get; set; }
        public string Label { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public void AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
        }

        public void InsertXY(int index, double xValue, double yValue)
        {
            Insert(index, new DataPoint(xValue, yValue));
        }
    }

    public class Series
    {
        private Dictionary<string, string> m_CustomProperties = new Dictionary<string, string>();

        public Series(string name)
        {
            Name = name;
            Points = new DataPointCollection();
        }

        public string Name { get; private set; }
        public string LegendText { get; set; }
        public SeriesChartType ChartType { get; set; }
        public int BorderWidth { get; set; }
        public int ShadowOffset { get; set; }
        public Color ShadowColor { get; set; }
        public ChartValueType XValueType { get; set; }
        public DataPointCollection Points { get; private set; }

        public string this[string name]
        {
            get { string value; return m_CustomProperties.TryGetValue(name, out value) ? value : null; }
            set { m_CustomProperties[name] = value; }
        }
    }

    public class ChartArea
    {
        internal List<Series> m_Series;

        public ChartArea()
        {
            AxisX = new Axis();
            AxisY = new Axis();
            AxisX2 = new Axis();
            AxisY2 = new Axis();
            Area3DStyle = new ChartArea3DStyle();
        }

        public Color BorderColor { get; set; }
        public Color BackColor { get; set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Axis AxisX2 { get; private set; }
        public Axis AxisY2 { get; private set; }
        public bool IsSameFontSizeForAllAxes { get; set; }
        public ChartArea3DStyle Area3DStyle { get; private set; }

        public void RecalculateAxesScale()
        {
        }
    }

    public class Chart : WebControl
    {
        public Chart()
        {
            Series = new List<Series>();
            ChartAreas = new List<ChartArea>();
            Legends = new List<Legend>();
        }

        public ImageStorageMode ImageStorageMode { get; set; }
        public string ImageLocation { get; set; }
        public AntiAliasingStyles AntiAliasing { get; set; }
        public ChartColorPalette Palette { get; set; }
        public List<Series> Series { get; private set; }
        public List<ChartArea> ChartAreas { get; private set; }
        public List<Legend> Legends { get; private set; }
    }
}
