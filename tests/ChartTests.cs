/*
 * Checks against the running test site that report charts carry the numbers the engine counts from
 * the sample logs. It covers HTML5 chart JSON, Flash chart data, shortened labels, and the static
 * PNG drawn once Flash charts are switched off. Expected values are counted straight from each
 * profile's hits.log. One test appends lines to the logs and restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace WLEWebApp.Tests
{
    /// <summary>
    /// The "Site" collection shares one SiteFixture, and xUnit runs tests of one collection one
    /// after another. That matters because the log files are rewritten during a test.
    /// </summary>
    [Collection("Site")]
    public class ChartTests
    {
        private readonly SiteFixture m_Site;

        public ChartTests(SiteFixture site)
        {
            m_Site = site;
        }

        // Hits per day of a profile's sample data, keyed by the day's date
        private Dictionary<DateTime, int> DailyHits(string profile)
        {
            // Each log line begins with a yyyy-MM-dd date, and lines are grouped on those ten
            // characters. For example, three lines of one day give that day a count of 3.
            return File.ReadAllLines(Path.Combine(m_Site.DataDir, "profiles", profile, "hits.log"))
                       .GroupBy(line => DateTime.ParseExact(line.Substring(0, 10), "yyyy-MM-dd", null))
                       .ToDictionary(g => g.Key, g => g.Count());
        }

        // The data of the page's first Flash chart, passed in its FlashVars or in the file that they name
        private static string FlashChartData(string html)
        {
            // The FlashVars are URL-decoded first. Data after chart_data or map_data is taken
            // inline; otherwise data_file names a path under src, with any query string cut off by
            // [^?&].
            string flashVars = WebUtility.UrlDecode(Regex.Match(html, "FlashVars: \"([^\"]*)\"").Groups[1].Value);
            Match inline = Regex.Match(flashVars, "&(?:chart|map)_data=(.*)", RegexOptions.Singleline);
            return inline.Success ? inline.Groups[1].Value : File.ReadAllText(Path.Combine(SiteFixture.Root, "src", Regex.Match(flashVars, "data_file=([^?&]*)").Groups[1].Value));
        }

        [Fact]
        public void HTML5ChartsCarryEngineValues()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "1_0");
            Dictionary<DateTime, int> hits = DailyHits("shop");
            // The lazy match takes the first Chart1_Div configuration up to the first "});".
            JsonElement chart = JsonDocument.Parse(Regex.Match(browser.Html, "AmCharts.makeChart\\(\"Chart1_Div\",(\\{.*?\\})\\);").Groups[1].Value).RootElement;
            // A valueField of "0" means each point keeps its value under key "0" and its date
            // under "c".
            Assert.Equal("0", chart.GetProperty("graphs")[0].GetProperty("valueField").GetString());
            JsonElement[] points = chart.GetProperty("dataProvider").EnumerateArray().ToArray();
            Assert.Equal(7, points.Length);
            foreach (JsonElement point in points)
                Assert.Equal(hits[DateTime.ParseExact(point.GetProperty("c").GetString(), "MM/dd/yyyy", null)], point.GetProperty("0").GetDouble());
            Assert.Contains("Files/amcharts/html5/serial.js", browser.Html);

            browser = Browser.OpenSection(m_Site, "shop", "4_0");
            JsonElement map = JsonDocument.Parse(Regex.Match(browser.Html, "AmCharts.makeChart\\(\"Chart1_Div\",(\\{.*?\\})\\);").Groups[1].Value).RootElement;
            Assert.Equal("worldLow", map.GetProperty("dataProvider").GetProperty("map").GetString());
            JsonElement us = map.GetProperty("dataProvider").GetProperty("areas").EnumerateArray().First(area => area.GetProperty("id").GetString() == "US");
            // The description must end in a count and a percentage with two decimals, such as
            // "(12.50%)".
            Assert.Matches("Hits: \\d+ \\(\\d+\\.\\d\\d%\\)$", us.GetProperty("description").GetString());
            Assert.DoesNotContain("Chart2_Div", browser.Html);
            // The regex captures the map control's ID up to "$", and "0" is appended to form the
            // argument. The resulting page must then show a pie whose first slice is United
            // States.
            string html = browser.PostBack("reportUpdatePanel", Regex.Match(browser.Html, "(ChartMap-[0-9A-F_]+\\$)0").Groups[1].Value + "0");
            JsonElement pie = JsonDocument.Parse(Regex.Match(html, "AmCharts.makeChart\\(\"Chart1_Div\",(\\{.*?\\})\\);").Groups[1].Value).RootElement;
            Assert.Equal("pie", pie.GetProperty("type").GetString());
            Assert.Equal("United States", pie.GetProperty("dataProvider")[0].GetProperty("title").GetString());
        }

        [Fact]
        public void FlashChartsWriteXmlAndShowStaticFallback()
        {
            Browser browser = Browser.OpenSection(m_Site, "blog", "1_0");
            Assert.Contains("swfobject.embedSWF(\"Files/amcharts/flash/amline.swf\", \"Chart1_FlDiv\"", browser.Html);
            string data = FlashChartData(browser.Html);
            Dictionary<DateTime, int> hits = DailyHits("blog");
            DateTime last = hits.Keys.Max();
            // The last day's count must appear as element text in the chart data.
            Assert.Contains(">" + hits[last] + "<", data);
            // The static image sits hidden in the NoFlashInstalled block as the fallback for
            // browsers without Flash.
            Assert.Matches("<div class=\"NoFlashInstalled\" style=\"display:none\">\\s*<img id=\"[^\"]*\" src=\"TempFiles/ChartPic_", browser.Html);

            // the map's values and percentages keep their decimal points on a server whose culture writes decimal commas
            Assert.Matches("<area mc_name=\"US\" title=\"United States\" value=\"\\d+\\.\\d+\"><description><!\\[CDATA\\[\\d+ \\(\\d+\\.\\d\\d%\\)\\]\\]>",
                           FlashChartData(Browser.OpenSection(m_Site, "blog", "4_0").Html));
        }

        [Fact]
        public void LongPagesAndReferrersAreShortenedToFit()
        {
            // Builds 40 identical lines for one day, each with a long page path and a long https
            // referrer, so that those entries rank in the reports.
            string Hits(string day) => string.Concat(Enumerable.Repeat(day + " 11:00:00\t198.51.100.7\tUS\t/support/knowledge-base/articles/configuring-the-log-analyzer-reports.html\t" +
                                                                       "https://www.example-partner-site.com/blog/2026/10/the-best-log-analysis-tools-compared.html\n", 40));
            // The original logs are kept and written back in finally, even when an assertion
            // fails.
            string shop = m_Site.ReadData("profiles/shop/hits.log"), blog = m_Site.ReadData("profiles/blog/hits.log");
            m_Site.WriteData("profiles/shop/hits.log", shop + Hits("2026-10-27"));
            m_Site.WriteData("profiles/blog/hits.log", blog + Hits("2026-10-18"));
            try
            {
                Browser browser = Browser.OpenSection(m_Site, "shop", "2_0");
                // The long page keeps only its tail after a leading "...".
                Assert.Contains("\"category\":\".../configuring-the-log-analyzer-reports.html\"", browser.Html);
                Assert.Contains(">.../configuring-the-log-analyzer-reports.html<", FlashChartData(Browser.OpenSection(m_Site, "blog", "2_0").Html));

                // a dashboard link keeps the https address's host
                browser.Get("ReportWebForm.aspx?id=shop");
                // The dashboard link keeps the scheme and host and replaces the middle of the
                // address with " ...".
                Assert.Contains(">https://www.example-partner-site.com/ ...st-log-analysis-tools-compared.html</a>", browser.Html);
            }
            finally
            {
                m_Site.WriteData("profiles/shop/hits.log", shop);
                m_Site.WriteData("profiles/blog/hits.log", blog);
            }
        }

        [Fact]
        public void StaticChartsAfterFlashIsSwitchedOffDrawEngineValues()
        {
            Browser browser = Browser.OpenSection(m_Site, "blog", "2_0");
            // The "FlashCharts$0" argument switches Flash off, so the page must draw a static
            // image instead of embedding Flash.
            string html = browser.PostBack("reportUpdatePanel", "FlashCharts$0");
            Assert.DoesNotContain("embedSWF", html);
            // These are the table's hit counts in row order, read from cells followed by an inline
            // bar cell.
            int[] hits = Regex.Matches(html, "<td class=\"TableCell\">(\\d+)</td><td class=\"TableChartBarCell\">").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            string src = Regex.Match(html, "<img id=\"[^\"]*\" src=\"(TempFiles/ChartPic_[^\"]*\\.png)\" width=\"900\" height=\"315\"").Groups[1].Value;
            PngImage png = new PngImage(browser.GetBytes(src));

            // the columns, left to right, at the foot of the plot area: their heights follow the top pages' hits
            int bottom = png.Height - 37, color = 0x418cf0;
            List<int> heights = new List<int>();
            for (int x = 1; x < png.Width; x++)
                if (png.Rgb(x, bottom) == color && png.Rgb(x - 1, bottom) != color)
                {
                    int y = bottom;
                    // Climbing two pixels inside the edge avoids its border. If the fill ends at
                    // bottom-120, the height is 120.
                    while (png.Rgb(x + 2, y - 1) == color)
                        y--;
                    heights.Add(bottom - y);
                }
            // The chart shows at most ten columns.
            Assert.Equal(Math.Min(10, hits.Length), heights.Count);
            for (int i = 0; i < heights.Count; i++)
                Assert.InRange(heights[i], heights[0] * hits[i] / hits[0] - 3, heights[0] * hits[i] / hits[0] + 3);
        }
    }
}
