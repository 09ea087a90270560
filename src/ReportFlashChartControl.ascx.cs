/*
 * Renders a report chart as an embedded Flash object. Callers set the properties, call InitChart,
 * then call AddSeries followed by AddPoint for each series, all before this control's Load event.
 * Page_Load calls PostProcessChart, which picks one of the Create…Chart methods by chart type.
 * Each of these writes a settings XML file and a data XML file into the session's temp folder from
 * m_SeriesList, mostly from its first series. PostProcessChart then either inlines those files
 * into the FlashVars string or passes their URLs, and emits container divs plus startup scripts
 * that call swfobject.embedSWF. If embedding fails, client script reveals the fallback control or
 * a no-Flash message; when no data was added or a chart file could not be produced, Page_Load
 * shows an info message instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Jaltavan.WebLogExpert;
using System.Text;
using System.Xml;
using System.Globalization;

namespace Jaltavan.WLEWebApp
{
	/// <summary>
	/// Holds the chart definition that the caller builds between InitChart and the Load event. The
	/// m_ fields are the state shared by every Create…Chart method and by PostProcessChart.
	/// </summary>
	public class ReportFlashChartControl : UserControl
	{
		/// <summary>
		/// Pixel size of the Flash container on a normal report page. A wide trend chart ignores
		/// the width and sizes itself on the client instead.
		/// </summary>
		protected const int Width = 630;
		protected const int Height = 315;

		/// <summary>
		/// Chosen instead of Width and Height when Dashboard is set. PostProcessChart enlarges both
		/// by 10 for non-map dashboard charts.
		/// </summary>
		protected const int DashboardWidth = 400;
		protected const int DashboardHeight = 200;

		/// <summary>
		/// Comma-separated palette, written verbatim into the colors element of the pie and line
		/// chart settings.
		/// </summary>
		protected const string ChartColors = "#418cf0, #fcb441, #e0400a, #056492, #bfbfbf, #1a3b69, #ffe382, #129cdd, #ca6b4b, #005cdb, #f3d288, #506381, #f1b9a8, #e0830a, #7893be";
		/// <summary>
		/// Bar and horizontal bar charts get a two-entry palette that repeats the same color.
		/// </summary>
		protected const string BarColors = "#307fe4, #307fe4";

		/// <summary>
		/// Also used as the map's balloon color and its zoom control color.
		/// </summary>
		protected const string BarBalloonColor = "#0e58b8";

		/// <summary>
		/// FontName and FontSize go into the generated settings and are also the defaults for
		/// GetTextSize, so margins measured on the server use the font the chart draws with.
		/// </summary>
		protected const string FontName = "Arial";
		protected const int FontSize = 11;

		/// <summary>
		/// Controls from the markup: controlsPlaceHolder receives the map/chart switch,
		/// chartPlaceHolder the Flash container, and infoPanel/infoLabel the message shown when no
		/// chart is produced.
		/// </summary>
		protected Panel titlePanel;
		protected Label titleLabel;
		protected PlaceHolder controlsPlaceHolder;
		protected PlaceHolder chartPlaceHolder;
		protected Panel infoPanel;
		protected Label infoLabel;

		protected string m_Title;
		/// <summary>
		/// Builds the Chart{id}_OutDiv and Chart{id}_FlDiv element ids and the per-chart startup
		/// script key. Two charts with the same id on one page would share that key, so only the
		/// first chart's embed script would register.
		/// </summary>
		private int m_ChartID;
		/// <summary>
		/// Inserted into the postback argument of the map/chart switch link.
		/// </summary>
		protected string m_UID;
		protected bool m_Dashboard;
		protected bool m_WideTrendChart;
		/// <summary>
		/// When set, and it reports both map and chart support, PostProcessChart adds the switch
		/// links on non-dashboard pages.
		/// </summary>
		protected ReportStateItem m_State;
		/// <summary>
		/// Shown inside the Flash div in place of the no-Flash message when embedding fails.
		/// </summary>
		protected System.Web.UI.Control m_FallbackChartControl;
		protected WLEReporter.ChartTruncateType m_TruncateType;
		protected WLEReporter.ChartAxisType m_XAxisType;
		protected bool m_ShowLegend;
		protected bool m_VertXLabels;
		protected bool m_b3D;
		/// <summary>
		/// Target of AddPoint. It is the series most recently passed to AddSeries, and null until
		/// the first AddSeries call.
		/// </summary>
		protected Series m_CurrentSeries;

		protected WLEReporter.ChartType m_ChartType = WLEReporter.ChartType.Line;
		/// <summary>
		/// Cleared only by AddPoint. Series that have no points still count as empty, and in that
		/// case PostProcessChart writes no files.
		/// </summary>
		protected bool m_Empty = true;
		protected string m_XAxisName = "";
		protected string m_YAxisName = "";
		/// <summary>
		/// Used only by the line chart, to format categories whose point has no text.
		/// </summary>
		protected string m_DateFormat = "";
		/// <summary>
		/// Defaults for the separators. InitChart may replace them, and they go into every settings
		/// file and into the map's number text.
		/// </summary>
		protected char m_chDecimalSeparator = '.';
		protected char m_chThousandSeparator = ',';

		/// <summary>
		/// Series in the order added. Line charts write one graph per entry; the other chart types
		/// read only entry 0.
		/// </summary>
		protected List<Series> m_SeriesList = new List<Series>();

		/// <summary>
		/// One data point. Which field a chart reads depends on its type: line charts use y as the
		/// value and x as a day count for unlabeled categories, horizontal bars use x as the value,
		/// and the map packs a two-letter area code into x.
		/// </summary>
		protected class Point
		{
			public double x;
			public double y;
			public string text;
			public int color;
		}

		protected class Series
		{
			public string name;
			public int color;
			public List<Point> Points = new List<Point>();
		}

		/// <summary>
		/// The label receives the HTML-encoded text, while the getter returns the raw value that
		/// was set.
		/// </summary>
		public string Title
		{
			set
			{
				titleLabel.Text = Server.HtmlEncode(value);
				m_Title = value;
			}

			get
			{
				return m_Title;
			}
		}

		public string UID
		{
			set
			{
				m_UID = value;
			}

			get
			{
				return m_UID;
			}
		}

		public bool Dashboard
		{
			set
			{
				m_Dashboard = value;
			}

			get
			{
				return m_Dashboard;
			}
		}

		public bool WideTrendChart
		{
			set
			{
				m_WideTrendChart = value;
			}

			get
			{
				return m_WideTrendChart;
			}
		}

		public ReportStateItem State
		{
			set
			{
				m_State = value;
			}

			get
			{
				return m_State;
			}
		}

		public System.Web.UI.Control FallbackChartControl
		{
			set
			{
				m_FallbackChartControl = value;
			}

			get
			{
				return m_FallbackChartControl;
			}
		}

		/// <summary>
		/// Shortens st in place when it is longer than maxLength, adding a "..." marker. Left mode
		/// keeps the end of the string and right mode keeps the start. Strings of maxLength
		/// characters or fewer are left unchanged.
		/// </summary>
		protected void TruncateLongString(ref string st, int maxLength)
		{
			if (st.Length <= maxLength)
				return;

			bool bLeft;
			switch (m_TruncateType)
			{
				case WLEReporter.ChartTruncateType.Left:
					bLeft = true;
					break;

				case WLEReporter.ChartTruncateType.Right:
					bLeft = false;
					break;

				default:
					bLeft = st.Substring(0, 1) == "/" || st.Substring(0, 7) == "http://";
					break;
			}

			if (bLeft)
			{
				int pos = 0;
				// Scans the last maxLength-3 characters for the first space, slash or backslash.
				// The cut falls after a space but before a slash. For example,
				// "/a/very/long/path/file.html" (27 characters) with maxLength 14 starts scanning
				// at index 16, finds '/' at 17 and yields ".../file.html".
				for (int i = Math.Max(0, st.Length - maxLength + 3); i < st.Length; i++)
				{
					if (st[i] == ' ' || st[i] == '/' || st[i] == '\\')
					{
						if (st[i] == ' ')
						{
							pos = i + 1;
						}
						else
						{
							pos = i;
						}

						break;
					}
				}

				// With no boundary found, exactly the last maxLength-3 characters are kept, so the
				// result with its "..." prefix is maxLength long.
				if (pos > 0)
				{
					st = st.Substring(pos);
				}
				else
				{
					st = st.Substring(Math.Max(0, st.Length - maxLength + 3));
				}

				st = "..." + st;
			}
			else
			{
				// Keeps the first maxLength-3 characters; "abcdefghijkl" with maxLength 8 becomes
				// "abcde...".
				st = st.Substring(0, maxLength - 3) + "...";
			}
		}

		protected string GetTruncatedLongString(string st, int maxLength)
		{
			TruncateLongString(ref st, maxLength);
			return st;
		}

		/// <summary>
		/// Stores the chart's layout options, which every Create…Chart method reads, so it must run
		/// before the Load event. When a translation is active, the first character of the
		/// translated DecimalSeparator and ThousandSeparator names replaces each default; an empty
		/// translation keeps the default.
		/// </summary>
		public void InitChart(int chartID, WLEReporter.ChartType chartType, string XAxisName, string YAxisName, WLEReporter.ChartAxisType XAxisType, bool showLegend, bool vertXLabels, WLEReporter.ChartTruncateType truncateType, string dateFormat)
		{
			m_ChartID = chartID;
			m_ChartType = chartType;
			m_XAxisName = XAxisName;
			m_YAxisName = YAxisName;
			m_XAxisType = XAxisType;
			m_ShowLegend = showLegend;
			m_VertXLabels = vertXLabels;
			m_TruncateType = truncateType;
			m_DateFormat = dateFormat;

			if (WLEReporter.IsTranslated())
			{
				string st = WLEReporter.TranslateName("DecimalSeparator", "");
				if (!string.IsNullOrEmpty(st))
					m_chDecimalSeparator = st[0];

				st = WLEReporter.TranslateName("ThousandSeparator", "");
				if (!string.IsNullOrEmpty(st))
					m_chThousandSeparator = st[0];
			}
		}

		/// <summary>
		/// Appends a new series and makes it the target of later AddPoint calls. Adding a series
		/// alone does not clear m_Empty.
		/// </summary>
		public void AddSeries(string name, int color)
		{
			m_CurrentSeries = new Series();
			m_CurrentSeries.name = name;
			m_CurrentSeries.color = color;
			m_SeriesList.Add(m_CurrentSeries);
		}

		/// <summary>
		/// A point added before any AddSeries call is dropped silently and leaves m_Empty set.
		/// </summary>
		public void AddPoint(double x, double y, string text, int color)
		{
			if (m_CurrentSeries == null)
				return;

			Point p = new Point();
			p.x = x;
			p.y = y;
			p.text = text;
			p.color = color;

			m_CurrentSeries.Points.Add(p);
			m_Empty = false;
		}

		/// <summary>
		/// Measures each string with GDI+ on a throwaway 1x1 bitmap, in pixel units, and returns
		/// the widest width truncated to an int. An empty array yields 0. The chart builders add
		/// fixed padding to this result to size plot margins.
		/// </summary>
		protected int GetTextSize(string[] text, string fontName = null, int fontSize = 0)
		{
			if (fontName == null)
				fontName = FontName;

			if (fontSize == 0)
				fontSize = FontSize;

			int maxWidth = 0;
			Font font = null;
			Graphics g = null;
			Bitmap bmp = null;
			try
			{
				bmp = new Bitmap(1, 1);
				g = Graphics.FromImage(bmp);
				font = new Font(fontName, fontSize, GraphicsUnit.Pixel);

				foreach (string st in text)
				{
					int width = (int)g.MeasureString(st, font).Width;
					if (width > maxWidth)
					{
						maxWidth = width;
					}
				}
			}
			finally
			{
				bmp.Dispose();
				font.Dispose();
				g.Dispose();
			}

			return maxWidth;
		}

		protected int GetTextSize(string text, string fontName = null, int fontSize = 0)
		{
			return GetTextSize(new string[] { text }, fontName, fontSize);
		}

		/// <summary>
		/// Writes pie settings and slice data from the first series only: slice values come from y
		/// and labels from text. Each of the two files has its own try block whose exceptions are
		/// swallowed, so a failure leaves that file missing or partial, and PostProcessChart
		/// detects a missing file afterwards.
		/// </summary>
		protected void CreatePieChart(string stSettingsFileName, string stDataFileName)
		{
			string st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stSettingsFileName);
			XmlWriter writer = null;
			try
			{
				// Files are written as UTF-8 without a byte order mark.
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("settings");

				writer.WriteElementString("font", FontName);
				writer.WriteElementString("text_size", FontSize.ToString());
				writer.WriteElementString("decimals_separator", m_chDecimalSeparator.ToString());
				writer.WriteElementString("thousands_separator", m_chThousandSeparator.ToString());
				writer.WriteElementString("js_enabled", "false");
				writer.WriteElementString("redraw", "true");

				writer.WriteStartElement("pie");
				writer.WriteElementString("radius", "33%");
				writer.WriteElementString("height", "10");
				writer.WriteElementString("angle", "15");
				writer.WriteElementString("start_angle", "270");
				writer.WriteElementString("hover_brightness", "20");
				writer.WriteElementString("colors", ChartColors);
				writer.WriteEndElement();

				writer.WriteStartElement("data_labels");
				writer.WriteElementString("show", "{title}");
				writer.WriteEndElement();

				writer.WriteStartElement("legend");
				writer.WriteElementString("enabled", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("balloon");
				writer.WriteElementString("max_width", "400");
				writer.WriteElementString("alpha", "100");
				writer.WriteElementString("enabled", "true");
				writer.WriteStartElement("show");
				// The braced placeholders are left for the chart to fill per slice; only the
				// series name is inserted here.
				writer.WriteCData("{description}<br>" + m_SeriesList[0].name + ": {value} ({percents}%)");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}

			st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stDataFileName);
			writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("pie");

				foreach (Point p in m_SeriesList[0].Points)
				{
					writer.WriteStartElement("slice");

					// The visible label is cut to 35 characters, while the balloon description
					// keeps the full text.
					writer.WriteAttributeString("title", GetTruncatedLongString(p.text, 35));
					writer.WriteAttributeString("description", p.text);

					writer.WriteString(p.y.ToString());
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}
		}

		/// <summary>
		/// Writes a vertical column chart from the first series: category labels come from text
		/// (cut to 50 characters) and values from y. The left margin is sized to fit the widest
		/// value.
		/// </summary>
		protected void CreateBarChart(string stSettingsFileName, string stDataFileName)
		{

			string st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stSettingsFileName);
			XmlWriter writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("settings");

				writer.WriteElementString("type", "column");
				writer.WriteElementString("font", FontName);
				writer.WriteElementString("text_size", FontSize.ToString());
				writer.WriteElementString("decimals_separator", m_chDecimalSeparator.ToString());
				writer.WriteElementString("thousands_separator", m_chThousandSeparator.ToString());
				writer.WriteElementString("depth", "5");
				writer.WriteElementString("angle", "30");
				writer.WriteElementString("colors", BarColors);
				writer.WriteElementString("js_enabled", "false");
				writer.WriteElementString("redraw", "true");

				writer.WriteStartElement("column");
				writer.WriteElementString("width", "65");
				writer.WriteElementString("hover_brightness", "20");
				writer.WriteStartElement("balloon_text");
				writer.WriteCData("{description}<br>" + m_SeriesList[0].name + ": {value}");
				writer.WriteEndElement();
				writer.WriteEndElement();

				// Builds a sample string of zeros as long as the longest y value, with a comma
				// whenever the builder's length, commas included, is a nonzero multiple of 3. For
				// example, a maximum length of 5 gives "000,00". The sample is then measured for
				// the axis margin.
				int maxLength = 0;
				foreach (Point p in m_SeriesList[0].Points)
				{
					if (p.y.ToString().Length > maxLength)
						maxLength = p.y.ToString().Length;
				}

				StringBuilder widestValue = new StringBuilder();
				for (int i = 0; i < maxLength; i++)
				{
					if (widestValue.Length % 3 == 0 && widestValue.Length != 0)
						widestValue.Append(',');

					widestValue.Append('0');
				}

				// The measured width plus 43 pixels, plus 10 more on a wide non-dashboard page. A
				// sample 40 pixels wide gives 83, or 93 when wide.
				int widthLeft = GetTextSize(widestValue.ToString()) + 43 + ((m_WideTrendChart && !m_Dashboard) ? 10 : 0);

				writer.WriteStartElement("plot_area");
				writer.WriteStartElement("margins");
				writer.WriteElementString("left", widthLeft.ToString());
				writer.WriteElementString("top", "20");
				writer.WriteElementString("right", (20 + ((m_WideTrendChart && !m_Dashboard)? 10 : 0)).ToString());
				writer.WriteElementString("bottom", "30");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("values");
				if (m_Dashboard)
				{
					writer.WriteStartElement("category");
					writer.WriteElementString("frequency", "2");
					writer.WriteEndElement();
				}

				writer.WriteStartElement("value");
				writer.WriteElementString("min", "0");
				writer.WriteElementString("integers_only", "true");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("balloon");
				writer.WriteElementString("enabled", "true");
				writer.WriteElementString("max_width", "400");
				writer.WriteElementString("color", BarBalloonColor);
				writer.WriteElementString("alpha", "100");
				writer.WriteEndElement();

				writer.WriteStartElement("legend");
				writer.WriteElementString("enabled", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("labels");
				writer.WriteStartElement("label");
				// Positions the rotated Y-axis title 10 pixels from the left, or 20 on a wide
				// non-dashboard page, matching the extra left margin.
				writer.WriteElementString("x", (10 + ((m_WideTrendChart && !m_Dashboard) ? 10 : 0)).ToString());
				writer.WriteElementString("y", "!30");
				writer.WriteElementString("align", "center");
				writer.WriteElementString("rotate", "true");
				writer.WriteElementString("text", m_YAxisName);
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}

			st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stDataFileName);
			writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("chart");

				// The series and graph sections are linked by xid: the nth category and the nth
				// value both carry xid n.
				int id = 0;
				writer.WriteStartElement("series");
				foreach (Point p in m_SeriesList[0].Points)
				{
					writer.WriteStartElement("value");

					writer.WriteAttributeString("xid", id.ToString());
					writer.WriteString(GetTruncatedLongString(p.text, 50));
					writer.WriteEndElement();

					id++;
				}
				writer.WriteEndElement();

				id = 0;
				writer.WriteStartElement("graphs");
				writer.WriteStartElement("graph");
				writer.WriteAttributeString("gid", "1");
				foreach (Point p in m_SeriesList[0].Points)
				{
					writer.WriteStartElement("value");

					writer.WriteAttributeString("xid", id.ToString());
					writer.WriteAttributeString("description", p.text);
					writer.WriteString(p.y.ToString());
					writer.WriteEndElement();

					id++;
				}
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}
		}
		
		/// <summary>
		/// Writes a horizontal bar chart from the first series. Labels come from text and bar
		/// lengths from x, and the margins are measured from the labels and the widest value.
		/// </summary>
		protected void CreateHorizBarChart(string stSettingsFileName, string stDataFileName)
		{
			
			string st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stSettingsFileName);
			XmlWriter writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("settings");

				writer.WriteElementString("type", "bar");
				writer.WriteElementString("font", FontName);
				writer.WriteElementString("text_size", FontSize.ToString());
				writer.WriteElementString("decimals_separator", m_chDecimalSeparator.ToString());
				writer.WriteElementString("thousands_separator", m_chThousandSeparator.ToString());
				writer.WriteElementString("depth", "5");
				writer.WriteElementString("angle", "30");
				writer.WriteElementString("colors", BarColors);
				writer.WriteElementString("js_enabled", "false");
				writer.WriteElementString("redraw", "true");

				writer.WriteStartElement("column");
				// A lone bar gets a narrower column width of 45 instead of 65.
				writer.WriteElementString("width", (m_SeriesList[0].Points.Count > 1 ? "65" : "45"));
				writer.WriteElementString("hover_brightness", "20");
				writer.WriteStartElement("balloon_text");
				writer.WriteCData("{description}<br>" + m_SeriesList[0].name + ": {value}");
				writer.WriteEndElement();
				writer.WriteEndElement();

				// Labels are cut to 50 characters here, the same as in the data file, so the
				// measured width matches the drawn labels.
				string[] vLabels = new string[m_SeriesList[0].Points.Count];
				int ix = 0;
				foreach (Point p in m_SeriesList[0].Points)
				{
					vLabels[ix] = GetTruncatedLongString(p.text, 50);
					ix++;
				}

				// Left margin is the widest label plus 30 pixels.
				int widthLeft = GetTextSize(vLabels) + 30;

				int maxLength = 0;
				foreach (Point p in m_SeriesList[0].Points)
				{
					if (p.x.ToString().Length > maxLength)
						maxLength = p.x.ToString().Length;
				}

				StringBuilder widestValue = new StringBuilder();
				for (ix = 0; ix < maxLength; ix++)
				{
					if (widestValue.Length % 3 == 0 && widestValue.Length != 0)
						widestValue.Append(',');

					widestValue.Append('0');
				}

				// Half the widest value sample plus 7, but never below 20. A 60-pixel sample gives
				// 37, and a 20-pixel sample gives 20.
				int widthRight = Math.Max(20, (GetTextSize(widestValue.ToString()) / 2) + 7);

				writer.WriteStartElement("plot_area");
				writer.WriteStartElement("margins");
				writer.WriteElementString("left", widthLeft.ToString());
				writer.WriteElementString("top", "20");
				writer.WriteElementString("right", widthRight.ToString());
				writer.WriteElementString("bottom", "45");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("values");
				writer.WriteStartElement("value");
				writer.WriteElementString("min", "0");
				writer.WriteElementString("integers_only", "true");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("balloon");
				writer.WriteElementString("enabled", "true");
				writer.WriteElementString("max_width", "400");
				writer.WriteElementString("color", BarBalloonColor);
				writer.WriteElementString("alpha", "100");
				writer.WriteEndElement();

				writer.WriteStartElement("legend");
				writer.WriteElementString("enabled", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("labels");
				writer.WriteStartElement("label");
				// Places the X-axis title at the left margin minus the right margin.
				writer.WriteElementString("x", (widthLeft - widthRight).ToString());
				writer.WriteElementString("y", "!20");
				writer.WriteElementString("align", "center");
				writer.WriteElementString("text", m_XAxisName);
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}

			st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stDataFileName);
			writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("chart");

				// Reverses every series in place, which changes m_SeriesList itself. The settings
				// file above does not depend on point order, and both sections below read the
				// reversed list, so xids still pair each label with its own value.
				foreach (Series s in m_SeriesList)
				{
					s.Points.Reverse();
				}

				int id = 0;
				writer.WriteStartElement("series");
				foreach (Point p in m_SeriesList[0].Points)
				{
					writer.WriteStartElement("value");

					writer.WriteAttributeString("xid", id.ToString());
					writer.WriteString(GetTruncatedLongString(p.text, 50));
					writer.WriteEndElement();

					id++;
				}
				writer.WriteEndElement();

				id = 0;
				writer.WriteStartElement("graphs");
				writer.WriteStartElement("graph");
				writer.WriteAttributeString("gid", "1");
				foreach (Point p in m_SeriesList[0].Points)
				{
					writer.WriteStartElement("value");

					writer.WriteAttributeString("xid", id.ToString());
					writer.WriteAttributeString("description", p.text);
					// The bar length comes from x, unlike the vertical bar chart, which uses y.
					writer.WriteString(p.x.ToString());
					writer.WriteEndElement();

					id++;
				}
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}
		}

		/// <summary>
		/// Writes a multi-graph line chart. The settings declare one graph per series with gids 0
		/// to n-1, and the data lists categories from the first series and the values of every
		/// series under matching gids.
		/// </summary>
		protected void CreateLineChart(string stSettingsFileName, string stDataFileName)
		{
			string st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stSettingsFileName);
			XmlWriter writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("settings");

				writer.WriteElementString("type", "column");
				writer.WriteElementString("font", FontName);
				writer.WriteElementString("text_size", FontSize.ToString());
				writer.WriteElementString("decimals_separator", m_chDecimalSeparator.ToString());
				writer.WriteElementString("thousands_separator", m_chThousandSeparator.ToString());
				writer.WriteElementString("colors", ChartColors);
				writer.WriteElementString("js_enabled", "false");
				writer.WriteElementString("redraw", "true");

				int maxLength = 0;
				foreach (Point p in m_SeriesList[0].Points)
				{
					if (p.y.ToString().Length > maxLength)
						maxLength = p.y.ToString().Length;
				}

				StringBuilder widestValue = new StringBuilder();
				for (int i = 0; i < maxLength; i++)
				{
					if (widestValue.Length % 3 == 0 && widestValue.Length != 0)
						widestValue.Append(',');

					widestValue.Append('0');
				}

				// Series names are cut to 40 characters, the same as the graph titles written
				// below, so the legend width measured here fits them.
				string[] legends = new string[m_SeriesList.Count];
				int count = 0;
				foreach (Series s in m_SeriesList)
				{
					legends[count] = GetTruncatedLongString(s.name, 40);
					count++;
				}

				// Right-hand space for the legend: the widest name plus 30 pixels.
				int widthRight = GetTextSize(legends) + 30;

				int widthLeft = GetTextSize(widestValue.ToString()) + 43 + ((m_WideTrendChart && !m_Dashboard) ? 10 : 0);

				writer.WriteStartElement("plot_area");
				writer.WriteElementString("border_color", "#dadada");
				writer.WriteElementString("border_alpha", "100");
				writer.WriteStartElement("margins");
				writer.WriteElementString("left", widthLeft.ToString());
				writer.WriteElementString("top", "20");
				// With a legend, the right margin is widthRight+40 (190 when widthRight is 150).
				// Without one it is 32, or 42 on a wide non-dashboard page.
				writer.WriteElementString("right", (m_ShowLegend ? (widthRight + 40) : ((m_WideTrendChart && !m_Dashboard) ? 10 : 0) + 32).ToString());
				writer.WriteElementString("bottom", "50");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("scroller");
				writer.WriteElementString("enabled", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("indicator");
				writer.WriteElementString("zoomable", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("grid");
				writer.WriteStartElement("x");
				// The approximate number of vertical grid lines: 5 or 6 on a wide page, otherwise
				// 3 with a legend or on the dashboard, and 4 elsewhere.
				if (m_WideTrendChart && !m_Dashboard)
				{
					writer.WriteElementString("approx_count", m_ShowLegend ? "5" : "6");
				}
				else
				{
					writer.WriteElementString("approx_count", m_ShowLegend ? "3" : m_Dashboard ? "3" : "4");
				}
				
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("values");
				writer.WriteStartElement("y_left");
				writer.WriteElementString("min", "0");
				writer.WriteElementString("integers_only", "true");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("balloon");
				writer.WriteElementString("on_off", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("legend");
				writer.WriteElementString("enabled", m_ShowLegend ? "true" : "false");
				if (m_ShowLegend)
				{
					// The legend is placed inside the right margin: its x uses "!" with
					// widthRight+15, and its width is widthRight+30, less than the widthRight+40
					// margin.
					writer.WriteElementString("x", "!" + (widthRight + 15).ToString());
					writer.WriteElementString("y", "20");
					writer.WriteElementString("width", (widthRight + 30).ToString());
					writer.WriteElementString("max_columns", "1");
					writer.WriteElementString("spacing", "7");
				}
				writer.WriteEndElement();

				writer.WriteStartElement("strings");
				writer.WriteElementString("no_data", WLEReporter.TranslateString("No graphs selected"));
				writer.WriteEndElement();

				writer.WriteStartElement("labels");
				writer.WriteStartElement("label");
				writer.WriteElementString("x", (10 + ((m_WideTrendChart && !m_Dashboard) ? 10 : 0)).ToString());
				writer.WriteElementString("y", "!30");
				writer.WriteElementString("align", "center");
				writer.WriteElementString("rotate", "true");
				writer.WriteElementString("text", m_YAxisName);
				writer.WriteEndElement();

				writer.WriteStartElement("label");
				// With a legend, the X-axis title x is the negative of widthRight+40-widthLeft;
				// for widthRight 150 and widthLeft 83 this is "-107". Without a legend it is
				// widthLeft-20.
				if (m_ShowLegend)
				{
					writer.WriteElementString("x", "-" + (widthRight + 40 - widthLeft).ToString());
				}
				else
				{
					writer.WriteElementString("x", (widthLeft - 20).ToString());
				}
				writer.WriteElementString("y", "!20");
				writer.WriteElementString("align", "center");
				writer.WriteElementString("text", m_XAxisName);
				writer.WriteEndElement();
				writer.WriteEndElement();

				// Graph gids start at 0 here and must match the gid counter used in the data file
				// below.
				int id = 0;
				writer.WriteStartElement("graphs");
				foreach (Series s in m_SeriesList)
				{
					writer.WriteStartElement("graph");
					writer.WriteAttributeString("gid", id.ToString());
					writer.WriteElementString("title", GetTruncatedLongString(s.name, 40));
					writer.WriteElementString("line_width", "2");
					writer.WriteEndElement();
					id++;
				}
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}

			st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stDataFileName);
			writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("chart");

				int id = 0;
				writer.WriteStartElement("series");
				foreach (Point p in m_SeriesList[0].Points)
				{
					writer.WriteStartElement("value");

					writer.WriteAttributeString("xid", id.ToString());
					// Points with text use it as the category. Otherwise x is turned into a date
					// in which 25569 maps to 1970-01-01: x = 25570.5 gives 1.5 days, or 129600
					// seconds, which is 1970-01-02 12:00, shown with m_DateFormat.
					if (!string.IsNullOrWhiteSpace(p.text))
					{
						writer.WriteString(p.text);
					}
					else
					{
						double doubleValue = (p.x - 25569) * 24 * 60 * 60;
						DateTime dateTime = new DateTime(1970, 1, 1).AddSeconds(doubleValue);
						writer.WriteString(dateTime.ToString(m_DateFormat));
					}
					writer.WriteEndElement();

					id++;
				}
				writer.WriteEndElement();

				id = 0;
				int count = 0;
				writer.WriteStartElement("graphs");
				foreach (Series s in m_SeriesList)
				{
					writer.WriteStartElement("graph");
					writer.WriteAttributeString("gid", count.ToString());

					id = 0;
					// Values are paired with categories only by position: the nth point of each
					// series gets xid n. Every series therefore needs its points in the same
					// category order as the first series.
					foreach (Point p in m_SeriesList[count].Points)
					{
						writer.WriteStartElement("value");

						writer.WriteAttributeString("xid", id.ToString());
						writer.WriteString(p.y.ToString());
						writer.WriteEndElement();

						id++;
					}

					writer.WriteEndElement();
					count++;
				}
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}
		}

		/// <summary>
		/// Writes map settings and area data from the first series. Each point with a nonzero x
		/// becomes one area, shaded by a compressed value and described by its raw count and its
		/// share of the total.
		/// </summary>
		protected void CreateMapChart(string stSettingsFileName, string stDataFileName)
		{
			string st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stSettingsFileName);
			XmlWriter writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("settings");
				writer.WriteElementString("decimals_separator", m_chDecimalSeparator.ToString());
				writer.WriteElementString("thousands_separator", m_chThousandSeparator.ToString());
				writer.WriteElementString("color_change_time_start", "0");
				// On the dashboard, dragging, zooming and click-to-zoom are all turned off.
				writer.WriteElementString("drag_map", m_Dashboard ? "false" : "true");
				writer.WriteElementString("js_enabled", "false");
				writer.WriteElementString("redraw", "true");

				writer.WriteStartElement("small_map");
				writer.WriteElementString("enabled", "false");
				writer.WriteEndElement();

				writer.WriteStartElement("zoom");
				writer.WriteElementString("enabled", m_Dashboard ? "false" : "true");
				writer.WriteElementString("mouse_wheel_enabled", "false");
				writer.WriteElementString("color", BarBalloonColor);
				writer.WriteElementString("outline_color", "#c2dbfa");
				writer.WriteElementString("zoom_on_click", m_Dashboard ? "false" : "true");
				writer.WriteElementString("arrows_enabled", "false");
				writer.WriteElementString("y", "15%");
				writer.WriteElementString("height", "70%");
				writer.WriteEndElement();

				writer.WriteStartElement("area");
				writer.WriteStartElement("balloon_text");
				// The area balloon shows the area title, the series name, and the description text
				// built below (count and percent).
				writer.WriteCData("{title}<br>" + m_SeriesList[0].name + ": {description}");
				writer.WriteEndElement();
				writer.WriteElementString("color_solid", "#0b4795");
				// Areas without data, unlisted areas and areas with no value all share the same
				// light grey.
				string clrLight = "#e7e7e7";
				writer.WriteElementString("color_light", clrLight);
				writer.WriteElementString("color_unlisted", clrLight);
				writer.WriteElementString("color_no_value", clrLight);
				writer.WriteElementString("color_hover", "#307fe4");
				writer.WriteEndElement();

				writer.WriteStartElement("balloon");
				writer.WriteElementString("max_width", "60%");
				writer.WriteElementString("color", BarBalloonColor);
				writer.WriteEndElement();

				writer.WriteStartElement("text_box");
				writer.WriteElementString("enabled", "false");
				writer.WriteEndElement();

				if (WLEReporter.IsTranslated())
				{
					writer.WriteStartElement("strings");
					writer.WriteElementString("loading_map", WLEReporter.TranslateString("Loading map"));
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}

			st = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + stDataFileName);
			writer = null;
			try
			{
				writer = XmlWriter.Create(st, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
				writer.WriteStartDocument();
				writer.WriteStartElement("map");
				// Uses the world map when the X-axis name is exactly "Country", and the USA map
				// for anything else.
				writer.WriteAttributeString("map_file", "maps/" + (m_XAxisName == "Country" ? "world.swf" : "usa.swf"));
				writer.WriteAttributeString("zoom_x", m_Dashboard ? "9%" : "17%");
				writer.WriteAttributeString("zoom_y", "0%");
				writer.WriteStartElement("areas");

				// The total of all y values, used for the percentage in each description.
				double sum = 0;
				foreach (Point p in m_SeriesList[0].Points)
				{
					sum += p.y;
				}

				foreach (Point p in m_SeriesList[0].Points)
				{
					// A point with x of 0 carries no area code and is skipped, though its y is
					// still counted in sum.
					if (p.x != 0)
					{
						StringBuilder sb = new StringBuilder();

						// x packs two character codes as high*256+low. "US" is 85*256+83 = 21843,
						// which decodes back to 'U' and 'S'.
						int areaCode = Convert.ToInt32(p.x);
						sb.Append(Convert.ToChar(areaCode / 256));
						sb.Append(Convert.ToChar(areaCode % 256));

						string id = sb.ToString();

						// An id of "UK" is written as "GB".
						if (id == "UK")
							sb = new StringBuilder("GB");

						writer.WriteStartElement("area");
						writer.WriteAttributeString("mc_name", sb.ToString());
						writer.WriteAttributeString("title", p.text);
						// The shading value is y raised to 0.7, so 1000 gives about 125.9 while
						// the description keeps the raw count. A y of 0 or less writes "0".
						writer.WriteAttributeString("value", p.y > 0 ? Math.Pow(p.y, 0.7).ToString(CultureInfo.InvariantCulture) : "0");
						writer.WriteStartElement("description");
						// Formats the count with invariant grouping and two-decimal percent. For y
						// = 12345 and sum = 50000 this gives "12,345 (24.69%)".
						string value = string.Format(CultureInfo.InvariantCulture, "{0} ({1:F2}%)", p.y.ToString("N0", CultureInfo.InvariantCulture), sum != 0 ? 100 * p.y / sum : 0);
						// Swaps separators through a placeholder character so the two replacements
						// cannot collide. With decimal ',' and thousands '.', "12,345 (24.69%)"
						// becomes "12.345 (24,69%)".
						value = value.Replace('.', (char)1).Replace(',', m_chThousandSeparator).Replace((char)1, m_chDecimalSeparator);
						writer.WriteCData(value);
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
				}

				// Kosovo and Saint Martin are always appended with value 0, whatever the data.
				// Their description is zero formatted with the current culture.
				writer.WriteStartElement("area");
				writer.WriteAttributeString("mc_name", "KV");
				writer.WriteAttributeString("title", "Kosovo");
				writer.WriteAttributeString("value", "0");
				writer.WriteStartElement("description");
				writer.WriteCData(string.Format("{0:F2}", 0d));
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteStartElement("area");
				writer.WriteAttributeString("mc_name", "MF");
				writer.WriteAttributeString("title", "Saint Martin");
				writer.WriteAttributeString("value", "0");
				writer.WriteStartElement("description");
				writer.WriteCData(string.Format("{0:F2}", 0d));
				writer.WriteEndElement();
				writer.WriteEndElement();

				// Draws area borders in white with no balloon.
				writer.WriteStartElement("area");
				writer.WriteAttributeString("mc_name", "borders");
				writer.WriteAttributeString("color", "#FFFFFF");
				writer.WriteAttributeString("balloon", "false");
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
			}
			catch { }
			finally
			{
				if (writer != null)
					writer.Close();
			}
		}
		
		/// <summary>
		/// Returns true when the file was missing, whether or not creating the empty file then
		/// succeeded, and false when it already existed. PostProcessChart treats true as a failed
		/// chart write.
		/// </summary>
		protected bool CreateEmptyFileIfDoesNotExist(string fileName)
		{
			if (!File.Exists(fileName))
			{
				try
				{
					using (File.Create(fileName))
					{
					}
				}
				catch
				{
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true only when both chart files existed after the Create…Chart call and the
		/// Flash markup and scripts were added. It returns false when no points were added or a
		/// file was missing. The map/chart switch is added before the empty check, so it appears
		/// even without data.
		/// </summary>
		protected bool PostProcessChart()
		{
			// Add map/chart links to the chart title
			if (m_State != null && m_State.MapSupported && m_State.ChartSupported && !m_Dashboard)
			{
				// The current view is plain text and the other is a link. The link posts back to
				// reportUpdatePanel with "ChartMap-" plus the id, ending in $1 to switch to the
				// map or $0 to switch to the chart. Backslashes are doubled for the JavaScript
				// string literal.
				controlsPlaceHolder.Controls.Add(new LiteralControl(" ("));
				if (m_ChartType == WLEReporter.ChartType.Map)
				{
					HyperLink hl = new HyperLink();
					controlsPlaceHolder.Controls.Add(new LiteralControl(WLEReporter.TranslateString("Map")));
					controlsPlaceHolder.Controls.Add(new LiteralControl("/"));
					hl.NavigateUrl = "#";
					hl.Text = WLEReporter.TranslateString("Chart");
					hl.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', 'ChartMap-" + Utils.StrToHTMLID(UID).Replace("\\", "\\\\") + "$0'); return false;");
					controlsPlaceHolder.Controls.Add(hl);
				}
				else
				{
					HyperLink hl = new HyperLink();
					hl.NavigateUrl = "#";
					hl.Text = WLEReporter.TranslateString("Map");
					hl.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', 'ChartMap-" + Utils.StrToHTMLID(UID).Replace("\\", "\\\\") + "$1'); return false;");
					controlsPlaceHolder.Controls.Add(hl);
					controlsPlaceHolder.Controls.Add(new LiteralControl("/"));
					controlsPlaceHolder.Controls.Add(new LiteralControl(WLEReporter.TranslateString("Chart")));
				}

				controlsPlaceHolder.Controls.Add(new LiteralControl(")"));
			}

			if (m_Empty)
				return false;

			// Two temp names from the session helper. The Create…Chart method writes both files
			// into the temp folder under these names.
			string settingsFN = WLESession.GetTempDataFileName("ChartData", "xml");
			string dataFN = WLESession.GetTempDataFileName("ChartData", "xml");

			string stFlashChartType = "";
			// Maps leave stFlashChartType empty and load ammap.swf instead of an amcharts file.
			bool bMap = m_ChartType == WLEReporter.ChartType.Map;

			// Any other chart type writes nothing, so both files are then created empty and the
			// method returns false.
			switch (m_ChartType)
			{
				case WLEReporter.ChartType.Line:
				case WLEReporter.ChartType.MultiLine:
					stFlashChartType = "line";
					CreateLineChart(settingsFN, dataFN);
					break;

				case WLEReporter.ChartType.Bar:
					stFlashChartType = "column";
					CreateBarChart(settingsFN, dataFN);
					break;

				case WLEReporter.ChartType.Pie:
					stFlashChartType = "pie";
					CreatePieChart(settingsFN, dataFN);
					break;

				case WLEReporter.ChartType.HorizBar:
					stFlashChartType = "column";
					CreateHorizBarChart(settingsFN, dataFN);
					break;

				case WLEReporter.ChartType.Map:
					CreateMapChart(settingsFN, dataFN);
					break;
			}

			// Both checks run, so each missing file is created even when the first one already
			// failed.
			bool bError = false;
			if (CreateEmptyFileIfDoesNotExist(Server.MapPath("~/" + WLESession.TempFilesDir + "/" + settingsFN)))
				bError = true;

			if (CreateEmptyFileIfDoesNotExist(Server.MapPath("~/" + WLESession.TempFilesDir + "/" + dataFN)))
				bError = true;


			if (!bError)
			{
				int chartWidth = m_Dashboard ? DashboardWidth : Width;
				int chartHeight = m_Dashboard ? DashboardHeight : Height;
				// The tick count is appended to file URLs as a query string, making each URL
				// differ between requests.
				string curTime = (DateTime.Now - DateTime.MinValue).Ticks.ToString();
				string swfFile = bMap ? "Files/ammap/flash/ammap.swf" : "Files/amcharts/flash/am" + stFlashChartType + ".swf";
				string flashVars = "path=" + (bMap ? "Files/ammap/flash/" : "Files/amcharts/flash/");

				// Small files are passed inline, larger ones by their URL
				string inlineSettings = null;
				try
				{
					string settingsPath = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + settingsFN);
					// A file is inlined only when it is under 6144 bytes and its URL-encoded text
					// is at most 8192 characters. Any read error falls back to passing the URL.
					if (new FileInfo(settingsPath).Length < 6144)
						inlineSettings = HttpUtility.UrlEncode(File.ReadAllText(settingsPath));

					if (inlineSettings != null && inlineSettings.Length > 8192)
						inlineSettings = null;
				}
				catch
				{
					inlineSettings = null;
				}

				// An empty encoded file also falls back to the URL form.
				if (string.IsNullOrEmpty(inlineSettings))
				{
					flashVars += "&settings_file=" + HttpUtility.UrlEncode(WLESession.TempFilesDir + "/" + settingsFN + "?" + curTime);
				}
				else
				{
					// The map player takes map_settings and map_data, while the chart players take
					// chart_settings and chart_data.
					flashVars += (bMap ? "&map_settings=" : "&chart_settings=") + inlineSettings;
				}

				string inlineData = null;
				try
				{
					string dataPath = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + dataFN);
					if (new FileInfo(dataPath).Length < 6144)
						inlineData = HttpUtility.UrlEncode(File.ReadAllText(dataPath));

					if (inlineData != null && inlineData.Length > 8192)
						inlineData = null;
				}
				catch
				{
					inlineData = null;
				}

				if (string.IsNullOrEmpty(inlineData))
				{
					flashVars += "&data_file=" + HttpUtility.UrlEncode(WLESession.TempFilesDir + "/" + dataFN + "?" + curTime);
				}
				else
				{
					flashVars += (bMap ? "&map_data=" : "&chart_data=") + inlineData;
				}

				if (WLEReporter.IsTranslated())
				{
					flashVars += "&loading_settings=" + HttpUtility.UrlEncode(WLEReporter.TranslateString("Loading settings"));
					flashVars += "&loading_data=" + HttpUtility.UrlEncode(WLEReporter.TranslateString("Loading data"));
				}

				// Padding is 15 on a dashboard map, 5 on other dashboard charts (which also grow
				// by 10 pixels each way), 25 on a page map, and none otherwise.
				int divPadding = 0;
				if (m_Dashboard)
				{
					if (bMap)
					{
						divPadding = 15;
					}
					else
					{
						divPadding = 5;
						chartWidth += 10;
						chartHeight += 10;
					}
				}
				else if (bMap)
				{
					divPadding = 25;
				}

				// Stays hidden until EmbedSWFCallback reveals every .NoFlashInstalled element. Its
				// link posts FlashCharts$0 to switch the session to static charts.
				string noFlashMessage = "<div class=\"ItemInformation NoFlashInstalled\" style=\"display:none\">You need to install or upgrade your Flash Player to view Flash charts.<br />Alternatively you can <a href=\"#\" onclick=\"__doPostBack('reportUpdatePanel', 'FlashCharts$0'); return false;\">switch to static charts for this browsing session</a>.</div>";
				string fallbackBegin = "<div class=\"NoFlashInstalled\" style=\"display:none\">";
				string fallbackEnd = "</div>";

				// Line, multi-line and bar charts are the types allowed to stretch in wide trend
				// mode.
				bool bJustTrendChart = m_ChartType == WLEReporter.ChartType.Line || m_ChartType == WLEReporter.ChartType.MultiLine || m_ChartType == WLEReporter.ChartType.Bar;

				if (!m_Dashboard)
				{
					StringBuilder script = new StringBuilder();
					// On failure, the callback removes the fixed width and padding, reveals the
					// fallback content and stores "0" in flashHiddenField; the resize handler
					// reads that flag and stops resizing. On success it stores "1".
					script.Append("function EmbedSWFCallback(e) { if (!e.success) { $(\".FlashTrendChart\").width(\"auto\").css(\"padding\",\"0\"); $(\".NoFlashInstalled\").show(); $(\"#flashHiddenField\").val(\"0\"); } else $(\"#flashHiddenField\").val(\"1\"); }");
					if (m_WideTrendChart)
					{
						// The wide chart is at least chartWidth+30 pixels, otherwise the window
						// width minus 360; a 1400-pixel window gives 1040.
						script.Append("function GetWideChartWidth() { return Math.max(" + (chartWidth + 30) + ", $(window).width() - 360); }");
						script.Append("function OnPageResize() { if ($(\"#flashHiddenField\").val()!=\"0\") $(\".FlashTrendChart\").width(GetWideChartWidth()); }");
						script.Append("window.onresize = OnPageResize; ");
					}

					// ScriptManager renders a given type and key only once per page, so with
					// several charts these shared functions and the swfobject include are emitted
					// a single time.
					ScriptManager.RegisterStartupScript(this, this.GetType(), "FlashChartCode", script.ToString(), true);
					ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "SWFObject", "Files/amcharts/flash/swfobject.js");

					// A wide trend chart gets the FlashTrendChart class and no fixed width,
					// because script sets its width. Other charts get FlashChart with a fixed
					// width. Height is always fixed.
					chartPlaceHolder.Controls.Add(new LiteralControl("<div class=\"" + (bJustTrendChart && m_WideTrendChart ? "FlashTrendChart" : "FlashChart") + "\" id=\"Chart" + m_ChartID + "_OutDiv\" style=\"height: " + chartHeight + "px;" + (bJustTrendChart && m_WideTrendChart ? "" : "width: " + chartWidth + "px;") + (divPadding != 0 ? "padding: " + divPadding + "px;" : "") + "\"><div id=\"Chart" + m_ChartID + "_FlDiv\">"));
					if (m_FallbackChartControl != null)
					{
						chartPlaceHolder.Controls.Add(new LiteralControl(fallbackBegin));
						chartPlaceHolder.Controls.Add(m_FallbackChartControl);
						chartPlaceHolder.Controls.Add(new LiteralControl(fallbackEnd));
					}
					else
					{
						chartPlaceHolder.Controls.Add(new LiteralControl(noFlashMessage));
					}

					// The fallback content sits inside the inner div that embedSWF replaces on
					// success, so it remains only when embedding fails.
					chartPlaceHolder.Controls.Add(new LiteralControl("</div></div>"));

					script = new StringBuilder();

					if (bJustTrendChart && m_WideTrendChart)
					{
						// Sizes the wide container before the embed call so the 100% Flash object
						// fills the computed width.
						script.Append("$(\"#Chart" + m_ChartID + "_OutDiv\").width(GetWideChartWidth());");
					}

					script.Append("var params = { bgcolor: \"#FFFFFF\", wmode: \"opaque\", quality: \"high\", allowScriptAccess: \"sameDomain\", FlashVars: \"" + flashVars + "\" };");
					// The object fills the outer div at 100% by 100%, requires player version
					// 8.0.0, and offers express install otherwise.
					script.Append("swfobject.embedSWF(\"" + swfFile + "\", \"Chart" + m_ChartID + "_FlDiv\", \"100%\", \"100%\", \"8.0.0\", \"Files/amcharts/flash/expressInstall.swf\", null, params, null, EmbedSWFCallback);");


					// A per-chart key, so each chart's embed script is registered even though the
					// shared functions above are registered once.
					ScriptManager.RegisterStartupScript(this, this.GetType(), "ShowFlashChart_" + m_ChartID, script.ToString(), true);
				}
				else
				{
					StringBuilder script = new StringBuilder();
					script.Append("function EmbedSWFCallback(e) { if (!e.success) {$(\".DashboardFlashChart, .DashboardFlashTrendChart, .DashboardFlashMap\").width(\"auto\").height(\"auto\").css(\"padding\",\"0\"); $(\".NoFlashInstalled\").show(); $(\"#flashHiddenField\").val(\"0\"); } else $(\"#flashHiddenField\").val(\"1\"); }");
					// A dashboard item is clamped between 200 and 386 (maps) or 422 (charts)
					// pixels. In a 1000-pixel window a chart gets min(422, 320) = 320, with a
					// height of 55% of that, 176. A map gets 310.
					script.Append("function GetDashboardItemWidth(bMap) { return Math.max(200, Math.min((bMap ? 386 : 422), $(window).width() / 2 - (bMap ? 190 : 180))); }");
					script.Append("function GetDashboardItemHeight(bMap) { return GetDashboardItemWidth(bMap) * 55 / 100; }");
					if (m_WideTrendChart)
					{
						// The wide dashboard trend item uses the larger of the normal item width
						// and half the window minus 230.
						script.Append("function GetDashboardTrendItemWidth() { return Math.max(GetDashboardItemWidth(false), $(window).width() / 2 - 230); }");
					}
					// Resizes every dashboard item by class on window resize, unless
					// flashHiddenField shows that Flash failed.
					script.Append("function OnDashboardResize() { if ($(\"#flashHiddenField\").val()!=\"0\") {$(\".DashboardFlashChart\").width(GetDashboardItemWidth(false)).height(GetDashboardItemHeight(false));" + (m_WideTrendChart ? "$(\".DashboardFlashTrendChart\").width(GetDashboardTrendItemWidth()).height(GetDashboardItemHeight(false));" : "") + "$(\".DashboardFlashMap\").width(GetDashboardItemWidth(true)).height(GetDashboardItemHeight(true)); } }");
					script.Append("window.onresize = OnDashboardResize; ");

					ScriptManager.RegisterStartupScript(this, this.GetType(), "DashboardItemSize", script.ToString(), true);

					ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "SWFObject", "Files/amcharts/flash/swfobject.js");

					// Dashboard divs carry no inline size. Their class selects which width and
					// height functions the resize handler and the script below apply.
					chartPlaceHolder.Controls.Add(new LiteralControl("<div class=\"" + (bMap ? "DashboardFlashMap" : (bJustTrendChart && m_WideTrendChart ? "DashboardFlashTrendChart" : "DashboardFlashChart")) + "\" id=\"Chart" + m_ChartID + "_OutDiv\" style=\"" + (divPadding != 0 ? "padding: " + divPadding + "px;" : "") + "\"><div id=\"Chart" + m_ChartID + "_FlDiv\">"));
					if (m_FallbackChartControl != null)
					{
						chartPlaceHolder.Controls.Add(new LiteralControl(fallbackBegin));
						chartPlaceHolder.Controls.Add(m_FallbackChartControl);
						chartPlaceHolder.Controls.Add(new LiteralControl(fallbackEnd));
					}
					else
					{
						chartPlaceHolder.Controls.Add(new LiteralControl(noFlashMessage));
					}
					chartPlaceHolder.Controls.Add(new LiteralControl("</div></div>"));


					script = new StringBuilder();

					// Applies the initial size to this chart's div, using the same functions as
					// the resize handler.
					if (bMap)
					{
						script.Append("$(\"#Chart" + m_ChartID + "_OutDiv\").width(GetDashboardItemWidth(true)).height(GetDashboardItemHeight(true));");
					}
					else if (bJustTrendChart && m_WideTrendChart)
					{
						script.Append("$(\"#Chart" + m_ChartID + "_OutDiv\").width(GetDashboardTrendItemWidth()).height(GetDashboardItemHeight(false));");
					}
					else
					{
						script.Append("$(\"#Chart" + m_ChartID + "_OutDiv\").width(GetDashboardItemWidth(false)).height(GetDashboardItemHeight(false));");
					}

					script.Append("var params = { bgcolor: \"#FFFFFF\", wmode: \"opaque\", quality: \"high\", allowScriptAccess: \"sameDomain\", FlashVars: \"" + flashVars + "\" };");
					script.Append("swfobject.embedSWF(\"" + swfFile + "\", \"Chart" + m_ChartID + "_FlDiv\", \"100%\", \"100%\", \"8.0.0\", \"Files/amcharts/flash/expressInstall.swf\", null, params, null, EmbedSWFCallback);");
					ScriptManager.RegisterStartupScript(this, this.GetType(), "ShowFlashChart_" + m_ChartID, script.ToString(), true);
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Produces the chart and shows infoPanel only when PostProcessChart returns false;
		/// Dashboard hides the title.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			if (PostProcessChart())
			{
				infoPanel.Visible = false;
			}
			else
			{
				infoPanel.Visible = true;

				// Without points the message says there is no data. Otherwise a chart file could
				// not be produced.
				if (m_Empty)
				{
					infoLabel.Text = Server.HtmlEncode(WLEReporter.TranslateString("No data available for the selected date range."));
				}
				else
				{
					infoLabel.Text = Server.HtmlEncode(WLEReporter.TranslateString("Cannot create chart."));
				}
			}

			if (m_Dashboard)
			{
				titlePanel.Visible = false;
			}

			// Adds a spacer paragraph below the chart on normal pages, and on the dashboard only
			// when there is no data.
			if (!m_Dashboard || m_Empty)
				this.Controls.Add(new LiteralControl("<p><br /></p>"));
		}

	}
}
