/*
 * Renders report data as a server-side image on the ASP.NET chart control, or shows a notice when
 * nothing was plotted. Callers drive it in a fixed order: InitChart resets the chart and sets up
 * one chart area for the chosen chart and axis type, AddSeries starts a series that later AddPoint
 * calls fill, and Page_Load then either hides the chart or runs PostProcessChart to pad single-x
 * data and pick x-axis label intervals. These calls share state through fields: the current series
 * and area, the chart and axis types, the legend and dashboard flags, and whether any point was
 * added.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Xsl;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp {
	public partial class ReportChartControl : System.Web.UI.UserControl {
		/// <summary>
		/// Pixel sizes for the chart image; the dashboard sizes take precedence over both the
		/// normal and the wide sizes.
		/// </summary>
		protected const int		Width				= 630;
		protected const int		WideTrendWidth		= 900;
		protected const int		Height				= 315;
		protected const int		DashboardWidth		= 425;
		protected const int		DashboardHeight		= 242;

		protected WLEReporter.ChartType		m_ChartType = WLEReporter.ChartType.Line;
		/// <summary>
		/// Stays true until AddPoint actually adds a point; Page_Load uses it to choose between the
		/// chart and the info message.
		/// </summary>
		protected bool						m_Empty = true;
		protected string					m_Title;
		protected string					m_UID;
		protected string					m_XAxisName = "";
		protected string					m_YAxisName = "";
		protected bool						m_Dashboard = false;
		protected bool						m_Fallback = false;
		protected bool						m_WideTrendChart = false;
		protected string					m_DateFormat = "";
		protected int						m_SeriesNum = 0;
		protected int						m_PointNum = 0;
		protected int						m_nPointsInSeries = 0;
		protected int						m_nMaxPointsInSeries = 0;
		protected double					m_MaxValue = 0;
		protected int						m_nWeekShift = 0;
		/// <summary>
		/// Chooses which end of long series names and labels TruncateLongString cuts away.
		/// </summary>
		protected WLEReporter.ChartTruncateType	m_TruncateType;

		protected WLEReporter.ChartAxisType	m_XAxisType;
		protected bool						m_ShowLegend = false;
		protected bool						m_VertXLabels = false;

		/// <summary>
		/// Series that AddPoint appends to; null until the first AddSeries call, and replaced by
		/// each later one.
		/// </summary>
		protected System.Web.UI.DataVisualization.Charting.Series currentSeries = null;
		/// <summary>
		/// The single chart area created by InitChart and read by PostProcessChart, so InitChart
		/// has to run first.
		/// </summary>
		protected System.Web.UI.DataVisualization.Charting.ChartArea currentArea = null;

		public string Title {
			get { return m_Title; }
			// The label gets the HTML-encoded text while the field keeps the raw value, which
			// ReportDashboardControl reads back and encodes itself.
			set { 
				titleLabel.Text = Server.HtmlEncode (value);
				m_Title = value;
			}
		}

		public string UID {
			get { return m_UID; }
			set { m_UID= value; }
		}

		public bool Dashboard {
			get { return m_Dashboard; }
			set { m_Dashboard = value; }
		}

		public bool Fallback {
			get { return m_Fallback; }
			set { m_Fallback = value; }
		}

		public bool WideTrendChart {
			get { return m_WideTrendChart; }
			set { m_WideTrendChart = value; }
		}

		protected bool m_b3D = false;

		/// <summary>
		/// Shortens st in place to at most maxLength characters, marking the cut with "...";
		/// strings already short enough are left unchanged.
		/// </summary>
		protected void TruncateLongString (ref string st, int maxLength)
		{
			if (st.Length <= maxLength) {
				return;
			}

			string findChars;
			switch (m_TruncateType) {
			case WLEReporter.ChartTruncateType.Left:
				findChars = "/\\ ";
				break;
			case WLEReporter.ChartTruncateType.Right:
				findChars = " /\\";
				break;
			default:
				if (st.Substring (0, 1) == "/" || st.Substring (0, 7) == "http://") {
					findChars = "/\\ ";
				} else {
					findChars = " /\\";
				}
				break;
			}

			if (findChars [0] == '/') {
				int breakPos = 0;

				// Scans from where the last maxLength - 3 characters begin for the first
				// separator; a slash or backslash is kept, a space is dropped. Example: length 50
				// and maxLength 30 start the scan at 23; a '/' at 25 keeps 25 characters, 28 with
				// the "..." prefix.
				for (int findPos = Math.Max (0, st.Length - maxLength + 3); findPos < st.Length; findPos++) {
					if (st [findPos] == ' ' || st [findPos] == '/' || st [findPos] == '\\') {
						if (st [findPos] == ' ') {
							breakPos = findPos + 1;
							break;
						} else {
							breakPos = findPos;
							break;
						}
					}
				}

				if (breakPos > 0) {
					st = st.Substring (breakPos);
				} else {
					// No separator in that tail, so exactly the last maxLength - 3 characters are
					// kept and the result is maxLength long.
					st = st.Substring (Math.Max (0, st.Length - maxLength + 3));
				}

				st = "..." + st;
			} else {
				// Keep-start mode: the first maxLength - 3 characters plus the marker, so the
				// result is exactly maxLength long.
				st = st.Substring (0, maxLength - 3) + "...";
			}
		}

		/// <summary>
		/// Builds a per-session image path under the temp files directory from up to 64 ASCII
		/// letters and digits of the session ID, so no other characters from the ID reach the file
		/// name. The trailing #SEQ token is passed on in the location for the chart control to
		/// handle when it writes the image.
		/// </summary>
		protected string GetImageLocation ()
		{
			StringBuilder builder = new StringBuilder ();
			string sessionId = Session.SessionID;

			for (int i = 0; i < sessionId.Length; i++) {
				char c = sessionId [i];
				if (c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') {
					builder.Append (c);
					if (builder.Length >= 64) {
						break;
					}
				}
			}

			return "~/" + WLESession.TempFilesDir + "/ChartPic_" + builder.ToString () + "_#SEQ(300,3)";
		}

		/// <summary>
		/// Must run before AddSeries and AddPoint: it clears earlier series and areas, sets the
		/// image location and size, and creates the one chart area that later calls use. Example: a
		/// wide Line chart is 900 x 315 pixels, but on the dashboard it is 425 x 242, because the
		/// dashboard sizes override the wide width.
		/// </summary>
		public void InitChart (WLEReporter.ChartType chartType, string XAxisName, string YAxisName, WLEReporter.ChartAxisType XAxisType, bool showLegend, bool vertXLabels, WLEReporter.ChartTruncateType truncateType, string dateFormat)
		{
			chart.ImageStorageMode = System.Web.UI.DataVisualization.Charting.ImageStorageMode.UseImageLocation;
			chart.ImageLocation = GetImageLocation ();
			m_ChartType = chartType;
			m_XAxisName = XAxisName;
			m_YAxisName = YAxisName;
			m_XAxisType = XAxisType;
			m_ShowLegend = showLegend;
			m_VertXLabels = vertXLabels;
			m_TruncateType = truncateType;

			m_DateFormat = dateFormat;

			chart.Series.Clear ();
			chart.ChartAreas.Clear ();

			chart.Height = m_Dashboard ? DashboardHeight : Height;

			// Only Line, MultiLine and Bar charts can use the wide width.
			if (m_WideTrendChart && (m_ChartType == WLEReporter.ChartType.Line || m_ChartType == WLEReporter.ChartType.MultiLine || m_ChartType == WLEReporter.ChartType.Bar)) {
				chart.Width = m_Dashboard ? DashboardWidth : WideTrendWidth;
			} else {
				chart.Width = m_Dashboard ? DashboardWidth : Width;
			}

			chart.AntiAliasing = System.Web.UI.DataVisualization.Charting.AntiAliasingStyles.All;

			currentArea = new System.Web.UI.DataVisualization.Charting.ChartArea ();
			chart.ChartAreas.Add (currentArea);

			chart.Palette = System.Web.UI.DataVisualization.Charting.ChartColorPalette.BrightPastel;

			currentArea.BorderColor = Color.Silver;

			currentArea.AxisX.LineColor = Color.Gray;
			currentArea.AxisY.LineColor = Color.Gray;

			currentArea.AxisX.MajorGrid.LineColor = Color.Gray;
			currentArea.AxisY.MajorGrid.LineColor = Color.Gray;

			currentArea.AxisX.MajorTickMark.LineColor = Color.Gray;
			currentArea.AxisY.MajorTickMark.LineColor = Color.Gray;

			currentArea.AxisX.IsLabelAutoFit = false;
			currentArea.AxisY.IsLabelAutoFit = false;

			// The secondary axes are turned on only to draw lines along the top and right edges;
			// their grid, ticks and labels are disabled, so together they frame the plot.
			currentArea.AxisX2.Enabled = System.Web.UI.DataVisualization.Charting.AxisEnabled.True;
			currentArea.AxisY2.Enabled = System.Web.UI.DataVisualization.Charting.AxisEnabled.True;

			currentArea.AxisX2.MajorGrid.Enabled = false;
			currentArea.AxisY2.MajorGrid.Enabled = false;

			currentArea.AxisX2.MajorTickMark.Enabled = false;
			currentArea.AxisY2.MajorTickMark.Enabled = false;

			currentArea.AxisX2.LabelStyle.Enabled = false;
			currentArea.AxisY2.LabelStyle.Enabled = false;

			currentArea.AxisX2.LineColor = Color.Gray;
			currentArea.AxisY2.LineColor = Color.Gray;

			currentArea.AxisX2.MajorGrid.LineColor = Color.Gray;
			currentArea.AxisY2.MajorGrid.LineColor = Color.Gray;

			currentArea.AxisX2.MajorTickMark.LineColor = Color.Gray;
			currentArea.AxisY2.MajorTickMark.LineColor = Color.Gray;

			currentArea.IsSameFontSizeForAllAxes = true;

			switch (m_ChartType) {
			case WLEReporter.ChartType.Line:
			case WLEReporter.ChartType.MultiLine:
				currentArea.AxisX.Title = m_XAxisName;
				currentArea.AxisY.Title = m_YAxisName;
				currentArea.AxisX.IsMarginVisible = false;
				currentArea.BackColor = Color.White;

				if (m_b3D) {
					currentArea.Area3DStyle.Enable3D = true;
					currentArea.Area3DStyle.IsRightAngleAxes = true;
					currentArea.Area3DStyle.WallWidth = 0;
					currentArea.Area3DStyle.LightStyle = System.Web.UI.DataVisualization.Charting.LightStyle.Realistic;
				}

				if (m_ShowLegend) {
					System.Web.UI.DataVisualization.Charting.Legend legend = new System.Web.UI.DataVisualization.Charting.Legend ();
					legend.BorderColor = Color.Silver;
					legend.IsTextAutoFit = false;
					legend.TextWrapThreshold = 0;
					legend.IsEquallySpacedItems = true;
					legend.MaximumAutoSize = 50;
					chart.Legends.Add (legend);
				}

				if (m_VertXLabels) {
					currentArea.AxisX.LabelStyle.Angle = 90;
				}

				// Date-based axes get the caller's label format and day, week, month or year
				// intervals, while an Auto axis keeps the chart defaults. PostProcessChart later
				// switches all four date types to numeric intervals once the data range is known.
				switch (m_XAxisType) {
				case WLEReporter.ChartAxisType.Date:
					currentArea.AxisX.LabelStyle.Format = m_DateFormat;
					currentArea.AxisX.IntervalAutoMode = System.Web.UI.DataVisualization.Charting.IntervalAutoMode.VariableCount;

					currentArea.AxisX.IntervalType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Days;
					currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Days;
					break;
				case WLEReporter.ChartAxisType.Week:
					currentArea.AxisX.LabelStyle.Format = m_DateFormat;
					currentArea.AxisX.IntervalAutoMode = System.Web.UI.DataVisualization.Charting.IntervalAutoMode.VariableCount;

					currentArea.AxisX.IntervalType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Weeks;
					currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Weeks;
					break;
				case WLEReporter.ChartAxisType.Month:
					currentArea.AxisX.LabelStyle.Format = m_DateFormat;
					currentArea.AxisX.IntervalAutoMode = System.Web.UI.DataVisualization.Charting.IntervalAutoMode.VariableCount;

					currentArea.AxisX.IntervalType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Months;
					currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Months;
					break;
				case WLEReporter.ChartAxisType.Year:
					currentArea.AxisX.LabelStyle.Format = m_DateFormat;
					currentArea.AxisX.IntervalAutoMode = System.Web.UI.DataVisualization.Charting.IntervalAutoMode.VariableCount;

					currentArea.AxisX.IntervalType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Years;
					currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Years;
					break;
				}
				break;
			case WLEReporter.ChartType.Bar:
				currentArea.AxisX.Title = m_XAxisName;
				currentArea.AxisY.Title = m_YAxisName;
				currentArea.BackColor = Color.White;

				currentArea.Area3DStyle.Enable3D = true;
				currentArea.Area3DStyle.IsRightAngleAxes = true;
				currentArea.Area3DStyle.WallWidth = 0;
				currentArea.Area3DStyle.LightStyle = System.Web.UI.DataVisualization.Charting.LightStyle.Realistic;
				// Bars label every category, or every second one on the dashboard, with the label
				// start shifted by an offset of -1.
				currentArea.AxisX.Interval = m_Dashboard ? 2 : 1;
				currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Number;
				currentArea.AxisX.IntervalOffset = -1;
				break;
			case WLEReporter.ChartType.Pie:
				currentArea.Area3DStyle.Enable3D = true;
				currentArea.Area3DStyle.LightStyle = System.Web.UI.DataVisualization.Charting.LightStyle.Realistic;
				break;
			case WLEReporter.ChartType.HorizBar:
				// In a horizontal bar chart the value axis is AxisY, so the caller's X axis name
				// is placed there and the Y axis name is not shown.
				currentArea.AxisY.Title = m_XAxisName;
				currentArea.BackColor = Color.White;

				currentArea.Area3DStyle.Enable3D = true;
				currentArea.Area3DStyle.IsRightAngleAxes = true;
				currentArea.Area3DStyle.WallWidth = 0;
				currentArea.Area3DStyle.LightStyle = System.Web.UI.DataVisualization.Charting.LightStyle.Realistic;
				break;
			}
		}

		/// <summary>
		/// Starts a new series and makes it the target of AddPoint. Series are named by the current
		/// series count ("0", "1", ...), so names stay unique after InitChart clears the
		/// collection. Legend text is cut to 30 characters for Line charts and 40 for other types.
		/// </summary>
		public void AddSeries (string name, int color)
		{
			if (m_ChartType == WLEReporter.ChartType.Line) {
				TruncateLongString (ref name, 30);
			} else {
				TruncateLongString (ref name, 40);
			}

			currentSeries = new System.Web.UI.DataVisualization.Charting.Series (chart.Series.Count.ToString ());

			currentSeries.LegendText = name;

			switch (m_ChartType) {
			case WLEReporter.ChartType.Line:
			case WLEReporter.ChartType.MultiLine:
				currentSeries.ChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType.Line;

				// Line width depends on 3D mode, and the soft shadow is drawn only in flat charts.
				if (m_b3D) {
					currentSeries.BorderWidth = 2;
				} else {
					currentSeries.BorderWidth = 3;

					currentSeries.ShadowOffset = 2;
					currentSeries.ShadowColor = Color.FromArgb (64, 0, 0, 0);
				}

				// Date-based axes treat X values as DateTime, matching the conversion AddPoint
				// applies to x.
				if (m_XAxisType != WLEReporter.ChartAxisType.Auto) {
					currentSeries.XValueType = System.Web.UI.DataVisualization.Charting.ChartValueType.DateTime;
				}

				break;
			case WLEReporter.ChartType.Bar:
				currentSeries.ChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType.Column;

				currentSeries ["BarLabelStyle"] = "Left";
				break;
			case WLEReporter.ChartType.HorizBar:
				currentSeries.ChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType.Bar;
				break;
			case WLEReporter.ChartType.Pie:
				currentSeries.ChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType.Pie;
				currentSeries ["PieLabelStyle"] = "Outside";
				currentSeries ["PieLineColor"] = "Gray";
				break;
			}

			chart.Series.Add (currentSeries);
		}

		/// <summary>
		/// Appends one point to the latest series; calls made before any AddSeries are ignored.
		/// </summary>
		public void AddPoint (double x, double y, string text, int color)
		{
			if (currentSeries == null) {
				return;
			}

			// For date-based axes x is rebased: x - 25569 days are added to the 1970 reference and
			// the result is converted with ToOADate. Example: x = 25571.5 becomes the reference
			// plus 2.5 days.
			if (m_XAxisType != WLEReporter.ChartAxisType.Auto) {
				DateTime stRef = new DateTime (1970, 1, 1);
				DateTime st = stRef.AddSeconds ((x - 25569) * 24 * 60 * 60);
				x = st.ToOADate ();
			}

			System.Web.UI.DataVisualization.Charting.DataPoint point = null;

			switch (m_ChartType) {
			case WLEReporter.ChartType.Line:
			case WLEReporter.ChartType.MultiLine:
				point = new System.Web.UI.DataVisualization.Charting.DataPoint (x, y);
				point.AxisLabel = text;
				break;
			case WLEReporter.ChartType.Bar:
				point = new System.Web.UI.DataVisualization.Charting.DataPoint (x, y);
				point.AxisLabel = text;

				break;
			case WLEReporter.ChartType.HorizBar:
				// Horizontal bars pass x and y to the DataPoint in swapped order, and long
				// category labels are cut to 50 characters.
				point = new System.Web.UI.DataVisualization.Charting.DataPoint (y, x);
				TruncateLongString (ref text, 50);
				point.AxisLabel = text;

				break;
			case WLEReporter.ChartType.Pie:
				point = new System.Web.UI.DataVisualization.Charting.DataPoint (x, y);
				// Pie slices show their text as a point label, drawn outside the slice as set in
				// AddSeries, instead of an axis label, cut to 35 characters.
				TruncateLongString (ref text, 35);
				point.Label = text;
				break;
			}

			// m_Empty is cleared only when a point was really added, so a chart type not handled
			// above leaves the control empty.
			if (point != null) {
				currentSeries.Points.Add (point);
				m_Empty = false;
			}
		}

		/// <summary>
		/// Called from Page_Load only when at least one point exists. RecalculateAxesScale runs
		/// first so AxisX.Minimum and Maximum reflect the plotted data before they are compared and
		/// used.
		/// </summary>
		protected void PostProcessChart ()
		{
			currentArea.RecalculateAxesScale ();

			switch (m_ChartType) {
			case WLEReporter.ChartType.Line:
			case WLEReporter.ChartType.MultiLine:
				bool zeroRange = false;
				// If every point shares one X value the axis has no width, so each non-empty
				// series gets copies of its first point's Y value at x - 0.5 and x + 0.5. After
				// the insert at index 0 the original first point sits at index 1, which is why the
				// second call reads Points[1]. Example: one point at x = 100 becomes points at
				// 99.5, 100 and 100.5.
				if (currentArea.AxisX.Minimum == currentArea.AxisX.Maximum) {
					zeroRange = true;
					foreach (System.Web.UI.DataVisualization.Charting.Series series in chart.Series) {
						if (series.Points.Count > 0) {
							series.Points.InsertXY (0, series.Points [0].XValue - 0.5, series.Points [0].YValues [0]);
							series.Points.AddXY (series.Points [1].XValue + 0.5, series.Points [1].YValues [0]);
						}
					}
					currentArea.RecalculateAxesScale ();
				}

				switch (m_XAxisType) {
				case WLEReporter.ChartAxisType.Date:
				case WLEReporter.ChartAxisType.Month:
				case WLEReporter.ChartAxisType.Year:
					currentArea.AxisX.IntervalType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Number;
					currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Number;

					if (!zeroRange) {
						// Aims at about 3 labels when a legend or the dashboard narrows the plot,
						// otherwise about 6, with at least 1 unit per interval. Example: range 31
						// with divisor 6 gives floor(5.16) = 5, but 31 / 5 = 6.2 exceeds 6, so the
						// interval becomes 6.
						currentArea.AxisX.Interval = Math.Max (Math.Floor ((currentArea.AxisX.Maximum - currentArea.AxisX.Minimum) / ((m_ShowLegend || m_Dashboard) ? 3 : 6)), 1);
						if ((currentArea.AxisX.Maximum - currentArea.AxisX.Minimum) / currentArea.AxisX.Interval > ((m_ShowLegend || m_Dashboard) ? 3 : 6)) {
							currentArea.AxisX.Interval += 1;
						}
					} else {
						// With padded single-x data, one label per unit offset by 0.5 falls on the
						// original point, for example 100 between 99.5 and 100.5.
						currentArea.AxisX.Interval = 1;
						currentArea.AxisX.IntervalOffset = 0.5;
					}
					break;
				case WLEReporter.ChartAxisType.Week:
					currentArea.AxisX.IntervalType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Number;
					currentArea.AxisX.IntervalOffsetType = System.Web.UI.DataVisualization.Charting.DateTimeIntervalType.Number;

					if (!zeroRange) {
						// Same rule in whole weeks: the interval is a multiple of 7 and at least
						// 7. Example: range 100 with divisor 6 gives floor(100 / 6 / 7) * 7 = 14,
						// and 100 / 14 is about 7.1, so it grows to 21.
						currentArea.AxisX.Interval = Math.Max (Math.Floor ((currentArea.AxisX.Maximum - currentArea.AxisX.Minimum) / ((m_ShowLegend || m_Dashboard) ? 3 : 6) / 7) * 7, 7);
						if ((currentArea.AxisX.Maximum - currentArea.AxisX.Minimum) / currentArea.AxisX.Interval > ((m_ShowLegend || m_Dashboard) ? 3 : 6)) {
							currentArea.AxisX.Interval += 7;
						}
					} else {
						currentArea.AxisX.Interval = 1;
						currentArea.AxisX.IntervalOffset = 0.5;
					}
					break;
				}

				if (m_b3D) {
					// 3D depth follows the longest series at 2 units per point, capped at 1000,
					// with a gap a quarter of that; padded single-x data counts as 2 points.
					int pointDepth = 1;
					foreach (System.Web.UI.DataVisualization.Charting.Series series in chart.Series) {
						if (series.Points.Count > pointDepth) {
							pointDepth = series.Points.Count;
						}
					}
					if (zeroRange) {
						pointDepth = 2;
					}
					currentArea.Area3DStyle.PointDepth = Math.Min (pointDepth * 2, 1000);
					currentArea.Area3DStyle.PointGapDepth = currentArea.Area3DStyle.PointDepth / 4;
				}
				break;
			case WLEReporter.ChartType.Bar:
				// Bar and horizontal bar charts use the same longest-series depth rule, capped at
				// 15.
				int pointDepth1 = 1;
				foreach (System.Web.UI.DataVisualization.Charting.Series series in chart.Series) {
					if (series.Points.Count > pointDepth1) {
						pointDepth1 = series.Points.Count;
					}
				}

				currentArea.Area3DStyle.PointDepth = Math.Min (pointDepth1 * 2, 15);
				break;
			case WLEReporter.ChartType.HorizBar:
				int pointDepth2 = 1;
				foreach (System.Web.UI.DataVisualization.Charting.Series series in chart.Series) {
					if (series.Points.Count > pointDepth2) {
						pointDepth2 = series.Points.Count;
					}
				}

				currentArea.Area3DStyle.PointDepth = Math.Min (pointDepth2 * 2, 15);
				break;
			case WLEReporter.ChartType.Pie:
				break;
			}
		}

		/// <summary>
		/// Needs the chart to be filled before this control's Load event. With no points it hides
		/// the chart and shows a translated, HTML-encoded message; otherwise it finishes the axis
		/// setup.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			if (m_Empty) {
				chart.Visible = false;
				infoPanel.Visible = true;
				infoLabel.Text = Server.HtmlEncode (WLEReporter.TranslateString ("No data available for the selected date range."));
			} else {
				chart.Visible = true;
				PostProcessChart ();
				infoPanel.Visible = false;
			}
            
			// Dashboard and fallback charts hide the title panel; on the dashboard,
			// ReportDashboardControl can draw its own title row around the control.
			if (m_Dashboard || m_Fallback) {
				titlePanel.Visible = false;
			}

			// An empty paragraph follows as spacing everywhere except below a dashboard chart that
			// has data.
			if (!m_Dashboard || m_Empty) {
				this.Controls.Add (new LiteralControl ("<p><br /></p>"));
			}
		}
	}
}
