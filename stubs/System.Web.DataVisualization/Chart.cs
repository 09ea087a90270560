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
    /// <summary>
    /// Chart keeps one series list, and every ChartArea added through ChartAreaCollection is given
    /// that same list, so areas do not pick their own series as in the real control. Render draws
    /// only the first area into a bitmap, saves it as a PNG at ImageLocation whatever
    /// ImageStorageMode says, and emits a plain img tag. The 3D style, grids, titles, label angles
    /// and the legend's layout settings are stored but never drawn, while the real Chart applies
    /// them.
    /// </summary>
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
        /// <summary>
        /// Minimum and Maximum default to 0 here, unlike the real Axis, where they default to NaN
        /// for automatic scaling; Draw rescales only while Maximum is not above Minimum.
        /// </summary>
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
        /// <summary>
        /// The real AddXY returns the new point's index; this one returns nothing.
        /// </summary>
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

        // Sets the axes' Minimum and Maximum: X from the points' X values, Y from zero to the largest Y value
        public void RecalculateAxesScale()
        {
            double xMin = double.MaxValue, xMax = double.MinValue, yMax = 0;
            foreach (Series series in m_Series)
                foreach (DataPoint point in series.Points)
                {
                    xMin = Math.Min(xMin, point.XValue);
                    xMax = Math.Max(xMax, point.XValue);
                    yMax = Math.Max(yMax, point.YValues[0]);
                }
            if (xMin > xMax)
                xMin = xMax = 0;
            AxisX.Minimum = xMin;
            AxisX.Maximum = xMax;
            AxisY.Minimum = 0;
            AxisY.Maximum = yMax > 0 ? yMax : 1;
        }
    }

    public class ChartAreaCollection : Collection<ChartArea>
    {
        private Chart m_Chart;

        internal ChartAreaCollection(Chart chart)
        {
            m_Chart = chart;
        }

        protected override void InsertItem(int index, ChartArea item)
        {
            item.m_Series = m_Chart.Series;
            base.InsertItem(index, item);
        }
    }

    public class Chart : WebControl
    {
        /// <summary>
        /// Series take these colours by index whatever Palette is set to, while in the real control
        /// Palette chooses them.
        /// </summary>
        private static readonly Color[] BrightPastel = { Color.FromArgb(0x41, 0x8c, 0xf0), Color.FromArgb(0xfc, 0xb4, 0x41),
            Color.FromArgb(0xe0, 0x40, 0x0a), Color.FromArgb(0x05, 0x64, 0x92), Color.FromArgb(0xbf, 0xbf, 0xbf),
            Color.FromArgb(0x1a, 0x3b, 0x69), Color.FromArgb(0xff, 0xe3, 0x82), Color.FromArgb(0x12, 0x9c, 0xdd),
            Color.FromArgb(0xca, 0x6b, 0x4b), Color.FromArgb(0x00, 0x5c, 0xdb) };
        private static int m_Sequence;

        public Chart()
        {
            Series = new List<Series>();
            ChartAreas = new ChartAreaCollection(this);
            Legends = new List<Legend>();
        }

        public ImageStorageMode ImageStorageMode { get; set; }
        public string ImageLocation { get; set; }
        public AntiAliasingStyles AntiAliasing { get; set; }
        public ChartColorPalette Palette { get; set; }
        public List<Series> Series { get; private set; }
        public ChartAreaCollection ChartAreas { get; private set; }
        public List<Legend> Legends { get; private set; }

        // Draws the chart into the PNG file that ImageLocation names (its #SEQ(max,minutes) part numbered) and renders
        // an img tag for it
        protected override void Render(HtmlTextWriter writer)
        {
            int width = (int)Width.Value, height = (int)Height.Value;
            // The minutes part of #SEQ(max,minutes) is ignored here, and one static counter
            // numbers images across all charts: with max 300, the 300th call gives 300 % 300 + 1 =
            // 1, so 000001.
            string location = System.Text.RegularExpressions.Regex.Replace(ImageLocation, @"#SEQ\((\d+),\d+\)", m =>
                (System.Threading.Interlocked.Increment(ref m_Sequence) % int.Parse(m.Groups[1].Value) + 1).ToString("D6")) + ".png";
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Only All turns smoothing on here; in the real control Graphics also smooths
                // shapes.
                g.SmoothingMode = AntiAliasing == AntiAliasingStyles.All ? System.Drawing.Drawing2D.SmoothingMode.AntiAlias : System.Drawing.Drawing2D.SmoothingMode.None;
                g.Clear(Color.White);
                // Only the first chart area is drawn here; the real control draws every area.
                if (ChartAreas.Count > 0)
                    Draw(g, ChartAreas[0], width, height);
                bitmap.Save(Page.Server.MapPath(location), System.Drawing.Imaging.ImageFormat.Png);
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, ResolveClientUrl(location));
            writer.AddAttribute(HtmlTextWriterAttribute.Width, width.ToString());
            writer.AddAttribute(HtmlTextWriterAttribute.Height, height.ToString());
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
        }

        private void Draw(Graphics g, ChartArea area, int width, int height)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif, 8))
            {
                bool pie = Series.Count > 0 && Series[0].ChartType == SeriesChartType.Pie;
                int legendWidth = Legends.Count > 0 ? 110 : 0;
                Rectangle plot = new Rectangle(50, 10, width - 70 - legendWidth, height - 45);
                for (int i = 0; i < Series.Count && legendWidth > 0; i++)
                {
                    g.FillRectangle(new SolidBrush(BrightPastel[i % BrightPastel.Length]), width - legendWidth, 14 + i * 16, 10, 10);
                    g.DrawString(Series[i].LegendText, font, Brushes.Black, width - legendWidth + 14, 12 + i * 16);
                }
                if (pie)
                {
                    DrawPie(g, font, Series[0], new Rectangle(width / 2 - height / 3, height / 6, height * 2 / 3, height * 2 / 3));
                    return;
                }
                if (area.AxisY.Maximum <= area.AxisY.Minimum)
                    area.RecalculateAxesScale();
                using (Pen axisPen = new Pen(area.AxisX.LineColor.IsEmpty ? Color.Gray : area.AxisX.LineColor))
                    g.DrawRectangle(axisPen, plot);
                g.DrawString(area.AxisY.Maximum.ToString("N0"), font, Brushes.Black, 2, plot.Top);
                g.DrawString("0", font, Brushes.Black, 2, plot.Bottom - 12);
                for (int i = 0; i < Series.Count; i++)
                {
                    Color color = BrightPastel[i % BrightPastel.Length];
                    if (Series[i].ChartType == SeriesChartType.Line)
                        DrawLine(g, font, area, Series[i], plot, color, i == 0);
                    else
                        DrawBars(g, font, area, Series[i], plot, color);
                }
            }
        }

        private static float Scale(double value, double min, double max, float from, float length)
        {
            return max > min ? from + (float)((value - min) / (max - min) * length) : from + length / 2;
        }

        private static void DrawLine(Graphics g, Font font, ChartArea area, Series series, Rectangle plot, Color color, bool labels)
        {
            List<PointF> points = new List<PointF>();
            foreach (DataPoint point in series.Points)
                points.Add(new PointF(Scale(point.XValue, area.AxisX.Minimum, area.AxisX.Maximum, plot.Left, plot.Width),
                                      Scale(point.YValues[0], area.AxisY.Minimum, area.AxisY.Maximum, plot.Bottom, -plot.Height)));
            using (Pen pen = new Pen(color, Math.Max(1, series.BorderWidth)))
                if (points.Count > 1)
                    g.DrawLines(pen, points.ToArray());
            double interval = area.AxisX.Interval > 0 ? area.AxisX.Interval : Math.Max(1, (area.AxisX.Maximum - area.AxisX.Minimum) / 6);
            for (double x = area.AxisX.Minimum + area.AxisX.IntervalOffset; labels && x <= area.AxisX.Maximum; x += interval)
            {
                string text = series.XValueType == ChartValueType.DateTime ? DateTime.FromOADate(x).ToString(area.AxisX.LabelStyle.Format) : x.ToString();
                g.DrawString(text, font, Brushes.Black, Scale(x, area.AxisX.Minimum, area.AxisX.Maximum, plot.Left, plot.Width) - 25, plot.Bottom + 4);
            }
        }

        private static void DrawBars(Graphics g, Font font, ChartArea area, Series series, Rectangle plot, Color color)
        {
            int count = series.Points.Count;
            for (int i = 0; i < count; i++)
            {
                DataPoint point = series.Points[i];
                if (series.ChartType == SeriesChartType.Column)
                {
                    float slot = plot.Width / (float)count, top = Scale(point.YValues[0], area.AxisY.Minimum, area.AxisY.Maximum, plot.Bottom, -plot.Height);
                    g.FillRectangle(new SolidBrush(color), plot.Left + i * slot + slot / 5, top, slot * 3 / 5, plot.Bottom - top);
                    g.DrawString(point.AxisLabel, font, Brushes.Black, new RectangleF(plot.Left + i * slot, plot.Bottom + 2, slot, 28));
                }
                else
                {
                    float slot = plot.Height / (float)count, right = Scale(point.YValues[0], area.AxisY.Minimum, area.AxisY.Maximum, plot.Left, plot.Width);
                    g.FillRectangle(new SolidBrush(color), plot.Left, plot.Top + i * slot + slot / 5, right - plot.Left, slot * 3 / 5);
                    g.DrawString(point.AxisLabel, font, Brushes.Black, plot.Left + 4, plot.Top + i * slot);
                }
            }
        }

        private static void DrawPie(Graphics g, Font font, Series series, Rectangle bounds)
        {
            double total = 0;
            foreach (DataPoint point in series.Points)
                total += point.YValues[0];
            float angle = -90;
            for (int i = 0; i < series.Points.Count && total > 0; i++)
            {
                float sweep = (float)(series.Points[i].YValues[0] / total * 360);
                g.FillPie(new SolidBrush(BrightPastel[i % BrightPastel.Length]), bounds, angle, sweep);
                double middle = (angle + sweep / 2) * Math.PI / 180;
                g.DrawString(series.Points[i].Label, font, Brushes.Black, bounds.Left + bounds.Width / 2 + (float)Math.Cos(middle) * (bounds.Width / 2 + 8) - 20,
                             bounds.Top + bounds.Height / 2 + (float)Math.Sin(middle) * (bounds.Height / 2 + 8) - 6);
                angle += sweep;
            }
        }
    }
}
