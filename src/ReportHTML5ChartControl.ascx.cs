/*
 * Builds an amCharts or amMap configuration as JSON from chart data held by the control, then
 * writes it into the page as a placeholder div and a startup script that draws the chart. Callers
 * first call InitChart, then AddSeries before each run of AddPoint calls, and must do all of this
 * before Page_Load runs. Page_Load calls PostProcessChart, which picks a builder by chart type,
 * sizes the div for either the full report layout or the dashboard layout, and registers the
 * library script includes. The series list, the current series and the empty flag are the state
 * shared by the adders and the builders. If no point was ever added, no chart is drawn and a
 * translated no-data message is shown.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Jaltavan.WebLogExpert;
using System.Linq;
using Newtonsoft.Json;

namespace Jaltavan.WLEWebApp
{
    /// <summary>
    /// User control for one chart; each instance needs its own chart ID, because the div id, the
    /// JavaScript variable and the script key are all built from it.
    /// </summary>
    public class ReportHTML5ChartControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Pixel size of the chart div in the full report layout; the two Dashboard constants below
        /// replace it when the dashboard flag is set.
        /// </summary>
        protected const int Width = 630;
        protected const int Height = 315;
        protected const int DashboardWidth = 400;
        protected const int DashboardHeight = 200;
        /// <summary>
        /// Also used as the fill and roll-over colour of the map zoom buttons and as the map
        /// balloon text colour.
        /// </summary>
        protected const string BarBalloonColor = "#0e58b8";
        protected const string FontName = "Arial";
        protected const int FontSize = 11;

        /// <summary>
        /// Colour palette for the pie slices and line graphs; the library assigns the colours to
        /// slices or graphs in order.
        /// </summary>
        protected readonly string[] ChartColors = { "#418cf0", "#fcb441", "#e0400a", "#056492", "#bfbfbf", "#1a3b69",
            "#ffe382", "#129cdd", "#ca6b4b", "#005cdb", "#f3d288", "#506381", "#f1b9a8", "#e0830a", "#7893be" };
        /// <summary>
        /// Fill colours for the vertical and horizontal bar charts.
        /// </summary>
        protected readonly string[] BarColors = { "#307fe4", "#307fe4" };

        protected class Series
        {
            public string name;
            public int color;
            public List<Point> Points = new List<Point>();
        }

        /// <summary>
        /// How a point's fields are read depends on the chart type: line charts use x as a date
        /// number and y as the value; horizontal bars use x as the value; maps pack an area code
        /// into x and use y as the value.
        /// </summary>
        protected class Point
        {
            public double x;
            public double y;
            public string text;
            public int color;
        }

        protected Panel titlePanel;
        protected Label titleLabel;
        protected PlaceHolder controlsPlaceHolder;
        protected PlaceHolder chartPlaceHolder;
        protected Panel infoPanel;
        protected Label infoLabel;

        /// <summary>
        /// Selects the builder that PostProcessChart calls; Line and MultiLine share a single
        /// builder.
        /// </summary>
        protected WLEReporter.ChartType m_ChartType = WLEReporter.ChartType.Line;

        /// <summary>
        /// Cleared only by AddPoint, so a chart whose series all have no points still counts as
        /// empty and is never drawn.
        /// </summary>
        protected bool m_Empty = true;

        protected string m_Title;
        protected string m_XAxisName = "";
        protected string m_YAxisName = "";
        /// <summary>
        /// Used in the div id, in the JavaScript variable name and in the startup script key, so
        /// two charts on one page must not share an ID.
        /// </summary>
        int m_ChartID;
        protected string m_UID;
        protected bool m_Dashboard;
        protected bool m_WideTrendChart;
        protected string m_DateFormat = "";
        /// <summary>
        /// Both separators default to the invariant format and may be replaced by InitChart from
        /// the translation; only one character of each is kept.
        /// </summary>
        protected char m_chDecimalSeparator = '.';
        protected char m_chThousandSeparator = ',';

        protected ReportStateItem m_State;
        protected WLEReporter.ChartTruncateType m_TruncateType;
        protected WLEReporter.ChartAxisType m_XAxisType;
        protected bool m_ShowLegend;
        protected bool m_VertXLabels;
        protected bool m_b3D;
        protected List<Series> m_SeriesList = new List<Series>();
        /// <summary>
        /// Series that AddPoint appends to; it stays null until the first AddSeries call.
        /// </summary>
        protected Series m_CurrentSeries;

        public string Title
        {
            get { return m_Title; }

            set
            {
                // The label gets the HTML-encoded text, while the getter returns the raw value.
                titleLabel.Text = Server.HtmlEncode(value);
                m_Title = value;
            }
        }

        public string UID
        {
            get { return m_UID; }
            set { m_UID = value; }
        }

        public bool Dashboard
        {
            get { return m_Dashboard; }
            set { m_Dashboard = value; }
        }

        public bool WideTrendChart
        {
            get { return m_WideTrendChart; }
            set { m_WideTrendChart = value; }

        }

        public ReportStateItem State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        /// <summary>
        /// Shortens st in place to about maxLength characters, including a three-dot marker, by
        /// cutting either the start or the end of the string. Strings that already fit are left
        /// unchanged.
        /// </summary>
        protected void TruncateLongString(ref string st, int maxLength)
        {
            if (st.Length <= maxLength)
            {
                return;
            }

            bool bChop;
            switch (m_TruncateType)
            {
                case WLEReporter.ChartTruncateType.Left:
                    bChop = true;
                break;

                case WLEReporter.ChartTruncateType.Right:
                    bChop = false;
                break;

                default:
                    bChop = st.Substring(0, 1) == "/" || st.Substring(0, 7) == "http://";
                break;
            }

            if (bChop)
            {
                int position = 0;
                // Scans forward from the first index that would still leave room for the marker,
                // looking for the nearest word or path boundary. For example,
                // "/images/gallery/photo.jpg" (25 chars) with maxLength 20 starts at index 8,
                // finds the '/' at 15 and becomes ".../photo.jpg".
                for (int i = Math.Max(0, st.Length - maxLength + 3); i < st.Length; i++)
                {
                    if (st[i] == ' ' || st[i] == '/' || st[i] == '\\')
                    {
                        // A space is dropped and the text starts after it; a slash or backslash is
                        // kept, so the result begins with the separator.
                        if (st[i] == ' ')
                        {
                            position = i + 1;
                            break;
                        }

                        position = i;
                        break;
                    }
                }

                // The scan always starts at index 4 or later, so a position of 0 means that no
                // boundary was found.
                if (position > 0)
                {
                    st = st.Substring(position);
                }
                else
                {
                    // With no boundary, the last maxLength - 3 characters are kept, so the result
                    // plus the marker is exactly maxLength long.
                    st = st.Substring(Math.Max(0, st.Length - maxLength + 3));
                }
                st = "..." + st;
            }
            else
            {
                // Keeps the head: a 10-character string with maxLength 8 keeps its first 5
                // characters plus "...".
                st = st.Substring(0, maxLength - 3) + "...";
            }
        }

        /// <summary>
        /// Copying form of TruncateLongString, used by the chart builders for labels, categories
        /// and series titles.
        /// </summary>
        protected string GetTruncatedLongString(string st, int maxLength)
        {
            TruncateLongString(ref st, maxLength);
            return st;
        }

        /// <summary>
        /// Stores the chart settings that the builders read later; it must run before
        /// PostProcessChart. The date format is used only when the line chart builds a category
        /// from a point's x value.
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

            // The separators are replaced only when a translation is active and provides a
            // non-empty string, and only the first character of that string is used.
            if (WLEReporter.IsTranslated())
            {
                String st;

                st = WLEReporter.TranslateName("DecimalSeparator", "");
                if (!String.IsNullOrEmpty(st))
                {
                    m_chDecimalSeparator = st[0];
                }

                st = WLEReporter.TranslateName("ThousandSeparator", "");
                if (!String.IsNullOrEmpty(st))
                {
                    m_chThousandSeparator = st[0];
                }
            }
        }

        /// <summary>
        /// Starts a new series and makes it the target of later AddPoint calls. The bar, pie and
        /// map builders read only the first series added.
        /// </summary>
        public void AddSeries(string name, int color)
        {
            m_CurrentSeries = new Series();
            m_CurrentSeries.name = name;
            m_CurrentSeries.color = color;

            m_SeriesList.Add(m_CurrentSeries);
        }

        /// <summary>
        /// Adds a point to the series most recently started. A call made before any AddSeries is
        /// ignored and leaves the chart empty.
        /// </summary>
        public void AddPoint(double x, double y, string text, int color)
        {
            if (m_CurrentSeries == null)
            {
                return;
            }

            Point point = new Point();
            point.x = x;
            point.y = y;
            point.text = text;
            point.color = color;

            m_CurrentSeries.Points.Add(point);

            // Marks that the chart has data, which allows PostProcessChart to build and draw it.
            m_Empty = false;
        }

        /// <summary>
        /// Returns the width in pixels of the widest string, measured with GDI+ in the given font,
        /// where the font size is given in pixels. A null font name or a zero size falls back to
        /// the chart defaults, and an empty array gives 0.
        /// </summary>
        protected int GetTextSize(string[] text, string fontName = null, int fontSize = 0)
        {
            if (fontName == null)
            {
                fontName = FontName;
            }

            if (fontSize == 0)
            {
                fontSize = FontSize;
            }

            int textSize = 0;
            System.Drawing.Font font = null;
            System.Drawing.Graphics g = null;
            System.Drawing.Bitmap bm = null;

            try
            {
                // The 1x1 bitmap only supplies a Graphics object to measure text on; nothing is
                // drawn.
                bm = new System.Drawing.Bitmap(1, 1);
                g = System.Drawing.Graphics.FromImage(bm);
                font = new System.Drawing.Font(fontName, fontSize, System.Drawing.GraphicsUnit.Pixel);

                foreach (string st in text)
                {
                    // Each width is cut down to whole pixels before the comparison.
                    int length = (int)g.MeasureString(st, font).Width;
                    if (length > textSize)
                    {
                        textSize = length;
                    }
                }
            }
            finally
            {
                bm.Dispose();
                font.Dispose();
                g.Dispose();
            }

            return textSize;
        }

        protected int GetTextSize(string text, string fontName = null, int fontSize = 0)
        {
            return GetTextSize(new string[] { text }, fontName, fontSize);
        }

        /// <summary>
        /// Pie chart from the first series only: one slice per point, sized by y and labelled with
        /// the point text cut to 35 characters. The balloon shows the full HTML-encoded text, the
        /// encoded series name, the value and the percentage. The percentage has no decimals
        /// because percentPrecision is 0.
        /// </summary>
        protected string CreatePieChart()
        {
            var chart = new
            {
                type = "pie",
                NOT3D = true,
                fontFamily = FontName,
                fontSize = FontSize,
                decimalSeparator = m_chDecimalSeparator,
                thousandsSeparator = m_chThousandSeparator,
                titleField = "title",
                valueField = "value",
                descriptionField = "description",
                marginLeft = 10,
                marginTop = 15,
                startAngle = 270,
                depth3D = 0,
                colors = ChartColors,
                marginBottom = 10,
                marginRight = 10,
                borderAlpha = 0,
                percentPrecision = 0,
                labelText = "[[title]]",
                outlineAlpha = 0.8,
                labelRadius = 0,
                pullOutRadius = 0,

                // Balloon
                balloonText = "[[description]]\n" + HttpUtility.HtmlEncode(m_SeriesList[0].name) + ": [[value]] ([[percents]]%)",
                balloon = new
                {
                    cornerRadius = 0,
                    adjustBorderColor = false,
                    borderAlpha = 0,
                    fillColor = "#FFFFFF",
                    fillAlpha = 1,
                    fontSize = 12,
                    horizontalPadding = 8,
                    verticalPadding = 0,
                    maxWidth = DashboardWidth,
                    shadowAlpha = 0,
                    borderThickness = 1
                },

                dataProvider = m_SeriesList[0].Points.Select(p => new
                {
                    title = GetTruncatedLongString(p.text, 35),
                    description = HttpUtility.HtmlEncode(p.text),
                    value = p.y
                })
            };

            // Newtonsoft serialises the anonymous object's property names as written, so the field
            // names must match the option names the chart library expects.
            return JsonConvert.SerializeObject(chart);
        }

        /// <summary>
        /// Vertical column chart from the first series: each point becomes a category labelled with
        /// its text cut to 50 characters, with y as the column height. gridCount is set to the
        /// number of points and autoGridCount is off, so the library does not thin out the category
        /// labels. The balloon shows the full HTML-encoded text.
        /// </summary>
        protected string CreateBarChart()
        {
            var chart = new
            {
                type = "serial",
                NOT3D = true,
                fontFamily = FontName,
                fontSize = FontSize,
                decimalSeparator = m_chDecimalSeparator,
                thousandsSeparator = m_chThousandSeparator,
                categoryField = "category",
                marginLeft = 5,
                marginTop = 30,
                columnWidth = 0.65,
                colors = BarColors,

                // Balloon
                balloon = new
                {
                    cornerRadius = 0,
                    adjustBorderColor = false,
                    borderAlpha = 0,
                    fillColor = "#FFFFFF",
                    fillAlpha = 1,
                    fontSize = 12,
                    horizontalPadding = 8,
                    verticalPadding = 0,
                    maxWidth = DashboardWidth,
                    shadowAlpha = 0,
                    borderThickness = 1
                },

                // Category axis
                categoryAxis = new
                {
                    tickLength = -3,
                    gridPosition = "start",
                    autoGridCount = false,
                    gridCount = m_SeriesList[0].Points.Count
                },

                // Value axis
                valueAxes = new[]
                {
                    new
                    {
                        // A negative tick length draws the ticks on the inner side of the axis;
                        // integersOnly keeps the value labels to whole numbers.
                        tickLength = -3,
                        title = m_YAxisName,
                        titleBold = false,
                        titleFontSize = FontSize,
                        integersOnly = true,
                        offset = 0
                    }
                },

                // Graphs
                graphs = new[]
                {
                    new
                    {
                        // descriptionField links each column to the encoded full text that the
                        // balloon's [[description]] placeholder shows.
                        type = "column",
                        valueField = "value",
                        descriptionField = "description",
                        fillAlphas = 1,
                        balloonText = "[[description]]\n" + HttpUtility.HtmlEncode(m_SeriesList[0].name) + ": [[value]]",
                        balloonColor = BarBalloonColor
                    }
                },
                
                dataProvider = m_SeriesList[0].Points.Select(p => new
                {
                    category = GetTruncatedLongString(p.text, 50),
                    description = HttpUtility.HtmlEncode(p.text),
                    value = p.y
                })
            };

            return JsonConvert.SerializeObject(chart);
        }

        /// <summary>
        /// Rotated column chart from the first series: the bars grow along x rather than y, and the
        /// value axis takes the X axis name. A single bar is drawn narrower (0.45 instead of 0.65
        /// of the category width).
        /// </summary>
        protected string CreateHorizBarChart()
        {
            var chart = new
            {
                type = "serial",
                NOT3D = true,
                fontFamily = FontName,
                fontSize = FontSize,
                decimalSeparator = m_chDecimalSeparator,
                thousandsSeparator = m_chThousandSeparator,
                categoryField = "category",
                rotate = true,
                marginLeft = 5,
                marginTop = 30,
                columnWidth = m_SeriesList[0].Points.Count > 1 ? 0.65 : 0.45,
                colors = BarColors,

                // Balloon
                balloon = new
                {
                    cornerRadius = 0,
                    adjustBorderColor = false,
                    borderAlpha = 0,
                    fillColor = "#FFFFFF",
                    fillAlpha = 1,
                    fontSize = 12,
                    horizontalPadding = 8,
                    verticalPadding = 0,
                    maxWidth = DashboardWidth,
                    shadowAlpha = 0,
                    borderThickness = 1
                },

                // Category axis
                categoryAxis = new
                {
                    tickLength = -3,
                    gridPosition = "start"
                },

                // Value axis
                valueAxes = new[]
                {
                    new
                    {
                        // With rotate set, this value axis lies horizontally, which is why it is
                        // titled with the X axis name.
                        tickLength = -3,
                        title = m_XAxisName,
                        titleBold = false,
                        titleFontSize = FontSize,
                        integersOnly = true,
                        offset = 0
                    }
                },

                // Graphs
                graphs = new[]
                {
                    new
                    {
                        type = "column",
                        valueField = "value",
                        descriptionField = "description",
                        fillAlphas = 1,
                        balloonText = "[[description]]\n" + HttpUtility.HtmlEncode(m_SeriesList[0].name) + ": [[value]]",
                        balloonColor = BarBalloonColor
                    }
                },

                dataProvider = m_SeriesList[0].Points.Select(p => new
                {
                    category = GetTruncatedLongString(p.text, 50),
                    description = HttpUtility.HtmlEncode(p.text),
                    value = p.x
                })
            };

            return JsonConvert.SerializeObject(chart);
        }

        /// <summary>
        /// Line chart with one graph per series. Row i of the data pairs point i of every series
        /// with the category of point i of the first series. Each series therefore needs at least
        /// as many points as the first one.
        /// </summary>
        protected string CreateLineChart()
        {
            var seriesList = new List<object>();

            for (int i = 0; i < m_SeriesList.Count; i++)
            {
                // The value field of graph i is the string "i", which matches the key under which
                // each data row stores that series' y value. Series titles shown in the legend are
                // cut to 40 characters.
                seriesList.Add(new {index = i, valueField = i.ToString(), title = GetTruncatedLongString(m_SeriesList[i].name, 40), lineThickness = 2, i = i});
            }

            var chartData = new List<Dictionary<string, object>>();
            // The first series sets the number of rows and their categories; points past that
            // count in other series are not shown.
            for (int i = 0; i < m_SeriesList[0].Points.Count; i++)
            {
                var dataPoint = new Dictionary<string, object>();

                // A non-blank point text is used as the category as it stands; otherwise the
                // category is formatted from x.
                if (!string.IsNullOrWhiteSpace(m_SeriesList[0].Points[i].text))
                {
                    dataPoint["c"] = m_SeriesList[0].Points[i].text;
                }
                else
                {
                    // x minus 25569 is added as whole and fractional days to the DateTime built
                    // here and then formatted with the date format. For example, x = 25570.5 lands
                    // one and a half days after that start, at noon.
                    dataPoint["c"] =
                        new DateTime(1970, 1, 1).AddSeconds((m_SeriesList[0].Points[i].x - 25569) * 24 * 60 * 60)
                            .ToString(m_DateFormat);
                }

                for (int j = 0; j < m_SeriesList.Count; j++)
                {
                    // The key "c" holds the category and the keys "0", "1", ... hold the y value
                    // of each series for this row.
                    dataPoint[j.ToString()] = m_SeriesList[j].Points[i].y;
                }

                chartData.Add(dataPoint);
            }

            // When the legend is off, legend is serialised as null. The category grid count is 5
            // or 6 on a wide non-dashboard chart (5 when a legend takes space); otherwise it is 3
            // with a legend or on the dashboard and 4 in all other cases.
            var chart = new
            {
                type = "serial",
                NOT3D = true,
                fontFamily = FontName,
                fontSize = FontSize,
                decimalSeparator = m_chDecimalSeparator,
                thousandsSeparator = m_chThousandSeparator,
                categoryField = "c",
                colors = ChartColors,
                marginLeft = 20,
                marginTop = 0,
                marginBottom = 0,
                marginRight = 30,

                // Legend
                legend = m_ShowLegend ? new
                {
                    enabled = true,
                    align = "right",
                    maxColumns = 0,
                    switchable = false,
                    horizontalGap = 0,
                    verticalGap = 0,
                    marginRight = 0,
                    marginLeft = 20
                } : null,

                // Category axis
                categoryAxis = new
                {
                    tickLength = -3,
                    equalSpacing = true,
                    title = m_XAxisName,
                    titleBold = false,
                    titleFontSize = FontSize,
                    autoGridCount = false,
                    gridCount = m_WideTrendChart && !m_Dashboard ? m_ShowLegend ? 5 : 6 : m_ShowLegend ? 3 : m_Dashboard ? 3 : 4
                },

                // Value axis
                valueAxes = new[]
                {
                    new
                    {
                        // Rotates the value-axis labels by 90 degrees; the axis title is the Y
                        // axis name.
                        tickLength = -3,
                        title = m_YAxisName,
                        labelRotation = 90,
                        titleBold = false,
                        titleFontSize = FontSize,
                        integersOnly = true,
                        offset = 0
                    }
                },

                // Balloon
                balloon = new
                {
                    cornerRadius = 0,
                    adjustBorderColor = false,
                    borderAlpha = 0,
                    fillColor = "#FFFFFF",
                    fillAlpha = 1,
                    fontSize = FontSize,
                    horizontalPadding = 6,
                    verticalPadding = 0,
                    maxWidth = DashboardWidth,
                    shadowAlpha = 0,
                    borderThickness = 0
                },

                // Chart cursor
                chartCursor = new
                {
                    enabled = true,
                    animationDuration = 0,
                    zoomable = false,
                    cursorColor = "#bbbb00"
                },

                // Graphs
                graphs = seriesList,

                dataProvider = chartData
            };

            // equalSpacing on the category axis spaces the rows evenly, whatever the gaps between
            // the dates they come from.
            return JsonConvert.SerializeObject(chart);
        }

        /// <summary>
        /// Choropleth map from the first series. Each point with a non-zero x becomes an area whose
        /// colour depends on a damped value and whose balloon shows the real count and its share of
        /// the total. The axis name "Country" selects the world map; any other name selects the US
        /// map.
        /// </summary>
        protected string CreateMapChart()
        {
            var mapData = new List<object>();

            // The total covers every point, including those skipped below for x = 0, so the
            // percentages are relative to all the data.
            double total = 0;
            foreach (Point p in m_SeriesList[0].Points)
            {
                total += p.y;
            }

            foreach (Point p in m_SeriesList[0].Points)
            {
                // Points with x = 0 have no area code and are left out of the map.
                if (p.x != 0)
                {
                    string str = String.Empty;
                    // x packs two characters as high byte * 256 + low byte. For example, 21843 =
                    // 85 * 256 + 83 gives "US".
                    int areaCode = Convert.ToInt32(p.x);
                    str += Convert.ToChar(areaCode / 256);
                    str += Convert.ToChar(areaCode % 256);
                    // The code "UK" is written as "GB" before it is used as the map area id.
                    if (str == "UK")
                        str = "GB";
                    // Produces text such as "1,234,567 (61.73%)" in the invariant format. A zero
                    // total gives 0% instead of dividing by zero.
                    string sval = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1:F2}%)", p.y.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), total != 0 ? 100 * p.y / total : 0);
                    // Swaps the separators through a placeholder character, so that the thousands
                    // separator written over ',' is not then changed by the decimal step. With ','
                    // as decimal and '.' as thousands, the text above becomes "1.234.567
                    // (61,73%)".
                    sval = sval.Replace('.', '\x01').Replace(',', m_chThousandSeparator).Replace('\x01', m_chDecimalSeparator);

                    // US area ids get the "US-" prefix to match the US map. The colour value is y
                    // raised to the power 0.7 (1000 gives about 126, 10 about 5), which compresses
                    // large counts so that small areas still get colour. Non-positive values map
                    // to 0.
                    mapData.Add(new
                    {
                        id = (m_XAxisName == "Country" ? string.Empty : "US-") + str,
                        value = p.y > 0 ? Math.Pow(p.y, 0.7) : 0,
                        description = HttpUtility.HtmlEncode(p.text) + "<br />" + HttpUtility.HtmlEncode(m_SeriesList[0].name) + ": " + sval
                    });
                }
            }

            // On the dashboard the map is static: dragging, the zoom buttons and double-click zoom
            // are off, and area outlines are twice as thick. colorSteps gives a near-continuous
            // colour scale.
            var chart = new
            {
                type = "map",
                NOT3D = true,
                pathToImages = "Files/ammap/html5/",
                fontFamily = FontName,
                fontSize = FontSize,
                decimalSeparator = m_chDecimalSeparator,
                thousandsSeparator = m_chThousandSeparator,
                zoomOnDoubleClick = !m_Dashboard,
                colorSteps = 1000,
                marginLeft = 0,
                autoOpenPopupInfo = false,
                dragMap = !m_Dashboard,

                // Zoom control
                zoomControl = new
                {
                    zoomControlEnabled = !m_Dashboard,
                    panControlEnabled = false,
                    buttonFillColor = BarBalloonColor,
                    top = "15%",
                    left = 16,
                    buttonCornerRadius = 0,
                    buttonRollOverColor = BarBalloonColor,
                    buttonFillAlpha = 0.5,
                    buttonSize = 16
                },

                // Balloon
                balloon = new
                {
                    cornerRadius = 0,
                    adjustBorderColor = true,
                    borderAlpha = 0,
                    fillColor = "#FFFFFF",
                    fillAlpha = 1,
                    color = BarBalloonColor,
                    fontSize = 12,
                    horizontalPadding = 8,
                    verticalPadding = 0,
                    maxWidth = DashboardWidth,
                    shadowAlpha = 0,
                    borderThickness = 1
                },

                // Map areas
                areasSettings = new
                {
                    unlistedAreasColor = "#e7e7e7",
                    color = "#e7e7e7",
                    colorSolid = "#0b4795",
                    rollOverColor = "#307fe4",
                    outlineThickness = m_Dashboard ? 3.0 : 1.5,
                    outlineAlpha = 1,
                    unlistedAreasOutlineThickness = m_Dashboard ? 3.0 : 1.5,
                    unlistedAreasOutlineAlpha = 1,
                    outlineColor = "#ffffff",
                    selectable = false,
                    autoZoom = true
                },

                dataProvider = new
                {
                    map = m_XAxisName == "Country" ? "worldLow" : "usaHigh",
                    getAreasFromMap = true,
                    areas = mapData
                }
            };

            // Areas not listed in the data use the same grey as listed ones with no colour, and
            // getAreasFromMap draws every area in the chosen map.
            return JsonConvert.SerializeObject(chart);
        }

        /// <summary>
        /// Returns true when the file did not exist, even if creating it then failed, since any
        /// exception is swallowed. Returns false when the file already exists. The created file is
        /// closed at once and left empty.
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
        /// Writes the chart into the page and returns false when there is no data to draw. The
        /// Map/Chart switch links are added first, so they appear even for an empty chart.
        /// </summary>
        protected bool PostProcessChart()
        {
            // The switch is offered only on full report pages, and only when the report state says
            // both maps and charts are supported.
            if (State != null && State.MapSupported && State.ChartSupported && !m_Dashboard)
            {
                controlsPlaceHolder.Controls.Add(new LiteralControl(" ("));

                // The current view is plain text and the other view is a link. The link posts back
                // to the update panel with "ChartMap-<id>$1" to switch to the map or "$0" to
                // switch to the chart.
                if (m_ChartType == WLEReporter.ChartType.Map)
                {
                    HyperLink hlkChart = new HyperLink();
                    controlsPlaceHolder.Controls.Add(new LiteralControl(WLEReporter.TranslateString("Map")));
                    controlsPlaceHolder.Controls.Add(new LiteralControl("/"));
                    hlkChart.NavigateUrl = "#";
                    hlkChart.Text = WLEReporter.TranslateString("Chart");
                    // Backslashes in the HTML id are doubled because the id is placed inside a
                    // single-quoted JavaScript string.
                    hlkChart.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', 'ChartMap-" + Utils.StrToHTMLID(UID).Replace("\\", "\\\\") + "$0'); return false;");
                    controlsPlaceHolder.Controls.Add(hlkChart);
                }
                else
                {
                    HyperLink hlkMap = new HyperLink();
                    hlkMap.NavigateUrl = "#";
                    hlkMap.Text = WLEReporter.TranslateString("Map");
                    hlkMap.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', 'ChartMap-" + Utils.StrToHTMLID(UID).Replace("\\", "\\\\") + "$1'); return false;");
                    controlsPlaceHolder.Controls.Add(hlkMap);
                    controlsPlaceHolder.Controls.Add(new LiteralControl("/"));
                    controlsPlaceHolder.Controls.Add(new LiteralControl(WLEReporter.TranslateString("Chart")));
                }

                controlsPlaceHolder.Controls.Add(new LiteralControl(")"));
            }

            // Only m_Empty makes this return false; every later path returns true.
            if (m_Empty)
            {
                return false;
            }

            bool isMap = m_ChartType == WLEReporter.ChartType.Map;

            string strChartData = null;

            // A chart type with no case here leaves the data null, and the script still calls
            // makeChart with it.
            switch (m_ChartType)
            {
                case WLEReporter.ChartType.Line:
                case WLEReporter.ChartType.MultiLine:
                    strChartData = CreateLineChart();
                    break;

                case WLEReporter.ChartType.Bar:
                    strChartData = CreateBarChart();
                    break;

                case WLEReporter.ChartType.Pie:
                    strChartData = CreatePieChart();
                    break;

                case WLEReporter.ChartType.HorizBar:
                    strChartData = CreateHorizBarChart();
                    break;

                case WLEReporter.ChartType.Map:
                    strChartData = CreateMapChart();
                    break;
            }

            if (strChartData != null)
            {
                // Escapes "</" so that text inside the JSON cannot end the surrounding script
                // block early.
                strChartData = strChartData.Replace("</", "<\\/");
            }

            // Start sizes: 630x315 on full pages and 400x200 on the dashboard. A dashboard chart
            // other than a map grows to 410x210 with 5px padding, a dashboard map gets 15px
            // padding, and a full-page map gets 25px.
            int width = m_Dashboard ? DashboardWidth : Width;
            int height = m_Dashboard ? DashboardHeight : Height;
            int padding = 0;

            if (m_Dashboard)
            {
                if (isMap)
                {
                    padding = 15;
                }
                else
                {
                    padding = 5;
                    width += 10;
                    height += 10;
                }
            }
            else if (isMap)
            {
                padding = 25;
            }

            // Line, multi-line and vertical bar charts count as trend charts, which can be
            // stretched to the window width when the wide flag is set.
            bool isTrend = m_ChartType == WLEReporter.ChartType.Line || m_ChartType == WLEReporter.ChartType.MultiLine || m_ChartType == WLEReporter.ChartType.Bar;

            if (!m_Dashboard)
            {
                StringBuilder scriptText = new StringBuilder();
                if (m_WideTrendChart)
                {
                    // Wide trend charts are the window width minus 360 pixels, but never narrower
                    // than the normal width plus 30 (660 pixels).
                    scriptText.Append("function GetWideChartWidth() { return Math.max(" + (width + 30).ToString() + ", $(window).width() - 360); }");
                    scriptText.Append("function OnPageResize() { $(\".HTML5TrendChart\").width(GetWideChartWidth()); }");
                    scriptText.Append("window.onresize = OnPageResize; ");
                    // ScriptManager registers a given type and key once per page, so several
                    // charts share one copy of the resize functions.
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "HTML5ChartResize", scriptText.ToString(), true);
                }

                // A wide trend chart gets no fixed width in its style, because the script sets and
                // updates its width.
                chartPlaceHolder.Controls.Add(new LiteralControl("<div class=\"" + (isTrend && m_WideTrendChart ? "HTML5TrendChart" : "HTML5Chart") + "\" id=\"Chart" + m_ChartID.ToString() + "_Div\"" + " style=\"height: " + height.ToString() + "px;" + (isTrend && m_WideTrendChart ? "" : "width: " + width.ToString() + "px;") + (padding != 0 ? "padding: " + padding.ToString() + "px;" : "") + "\"" + "></div>"));
                scriptText = new StringBuilder();
                if (isTrend && m_WideTrendChart)
                {
                    scriptText.Append("$(\"#Chart" + m_ChartID.ToString() + "_Div\").width(GetWideChartWidth());");
                }
                // The chart is created after the div is sized, so the library draws into the final
                // width.
                scriptText.Append("var chart" + m_ChartID.ToString() + " = AmCharts.makeChart(\"Chart" + m_ChartID.ToString() + "_Div\"," + strChartData + ");");
                ScriptManager.RegisterStartupScript(this, this.GetType(), "ShowHTML5Chart_" + m_ChartID.ToString(), scriptText.ToString(), true);
            }
            else
            {
                StringBuilder scriptText = new StringBuilder();
                // Dashboard items are half the window width minus 180 (190 for maps), clamped to
                // 200..422 (200..386 for maps), with height at 55% of the width. For example, a
                // 1200px window gives a 420x231 chart and a 386x212 map.
                scriptText.Append("function GetDashboardItemWidth(bMap) { return Math.max(200, Math.min((bMap ? 386 : 422), $(window).width() / 2 - (bMap ? 190 : 180))); }");
                scriptText.Append("function GetDashboardItemHeight(bMap) { return GetDashboardItemWidth(bMap) * 55 / 100; }");
                if (m_WideTrendChart)
                {
                    scriptText.Append("function GetDashboardTrendItemWidth() { return Math.max(GetDashboardItemWidth(false), $(window).width() / 2 - 230); }");
                }
                // The resize handler updates every dashboard item by CSS class, so one handler
                // covers all charts on the page. It is registered once under a shared key.
                scriptText.Append("function OnDashboardResize() {$(\".DashboardHTML5Chart\").width(GetDashboardItemWidth(false)).height(GetDashboardItemHeight(false));" + (m_WideTrendChart ? "$(\".DashboardHTML5TrendChart\").width(GetDashboardTrendItemWidth()).height(GetDashboardItemHeight(false));" : "") + "$(\".DashboardHTML5Map\").width(GetDashboardItemWidth(true)).height(GetDashboardItemHeight(true)); }");
                scriptText.Append("window.onresize = OnDashboardResize; ");
                ScriptManager.RegisterStartupScript(this, this.GetType(), "DashboardHTML5ItemResize", scriptText.ToString(), true);
                // The dashboard div has no fixed size in its style; its class selects which resize
                // rule applies, and the script below sets its first size.
                chartPlaceHolder.Controls.Add(new LiteralControl("<div class=\"" + (isMap ? "DashboardHTML5Map" : (isTrend && m_WideTrendChart ? "DashboardHTML5TrendChart" : "DashboardHTML5Chart")) + "\" id=\"Chart" + m_ChartID.ToString() + "_Div\"" + " style=\"" + (padding != 0 ? "padding: " + padding.ToString() + "px;" : "") + "\"" + "></div>"));
                scriptText = new StringBuilder();
                if (isMap)
                {
                    scriptText.Append("$(\"#Chart" + m_ChartID.ToString() + "_Div\").width(GetDashboardItemWidth(true)).height(GetDashboardItemHeight(true));");
                }
                else if (isTrend && m_WideTrendChart)
                {
                    scriptText.Append("$(\"#Chart" + m_ChartID.ToString() + "_Div\").width(GetDashboardTrendItemWidth()).height(GetDashboardItemHeight(false));");
                }
                else
                {
                    scriptText.Append("$(\"#Chart" + m_ChartID.ToString() + "_Div\").width(GetDashboardItemWidth(false)).height(GetDashboardItemHeight(false));");
                }
                scriptText.Append("var chart" + m_ChartID.ToString() + " = AmCharts.makeChart(\"Chart" + m_ChartID.ToString() + "_Div\"," + strChartData + ");");
                ScriptManager.RegisterStartupScript(this, this.GetType(), "ShowHTML5Chart_" + m_ChartID.ToString(), scriptText.ToString(), true);
            }

            // The core library is always included. Maps add the map extension and both map files,
            // because either map may be chosen; other charts add the serial and pie modules.
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "amcharts", "Files/amcharts/html5/amcharts.js?4");
            if (isMap)
            {
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "ammap_amcharts_extension", "Files/ammap/html5/ammap_amcharts_extension.js?4");
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "ammap_maps_worldLow", "Files/ammap/html5/maps/js/worldLow.js?4");
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "ammap_maps_usaHigh", "Files/ammap/html5/maps/js/usaHigh.js?4");
            }
            else
            {
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "amcharts_serial", "Files/amcharts/html5/serial.js?4");
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "amcharts_pie", "Files/amcharts/html5/pie.js?4");
            }

            return true;
        }

        /// <summary>
        /// PostProcessChart must run here, after the caller has filled in the data, because it adds
        /// the chart markup and scripts for this request.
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

                // Shows the translated no-data message, HTML-encoded, in place of the chart.
                if (m_Empty)
                {
                    infoLabel.Text = Server.HtmlEncode(WLEReporter.TranslateString("No data available for the selected date range."));
                }
                else
                {
                    infoLabel.Text = Server.HtmlEncode(WLEReporter.TranslateString("Cannot create chart."));
                }
            }

            // Dashboard items hide their own title panel.
            if (m_Dashboard)
            {
                titlePanel.Visible = false;
            }

            // A spacer paragraph follows every full-page chart and every empty chart; only
            // dashboard charts with data have none.
            if (!m_Dashboard || m_Empty)
            {
                Controls.Add(new LiteralControl("<p><br /></p>"));
            }
        }
    }
}
