/*
 * Drives the report page's filter bar, chart modes and export through a shared site fixture. Each
 * total the server shows is checked against a count taken straight from the shop's tab-separated
 * hit log. A test writes INI-style text into the hidden filter field and posts it back with
 * SetFilters, then Hits counts the same lines with a matching predicate. As the paired predicates
 * show, a filter reads criterion id, 1 to match or 0 to negate, and a value, and MatchAll picks
 * AND or OR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace WLEWebApp.Tests
{
    /// <summary>
    /// The xUnit "Site" collection gives these classes one shared SiteFixture and keeps them from
    /// running in parallel, which matters because several of them rewrite the fixture's data files.
    /// </summary>
    [Collection("Site")]
    public class FilterExportTests
    {
        private const string Tree = "ctl00$mainContentPlaceHolder$contentsTreeView";
        private const string FilterField = "ctl00$mainContentPlaceHolder$reportFilterControl$FilterControl_IniValueField";
        private readonly SiteFixture m_Site;

        public FilterExportTests(SiteFixture site)
        {
            m_Site = site;
        }

        private static string SetFilters(Browser browser, string filters)
        {
            browser.Fields[FilterField] = filters;
            return browser.PostBack("reportUpdatePanel", "FiltersUpdated");
        }

        // The shop's hits of the last week of its sample data that pass a test
        private int Hits(Func<string[], bool> passes)
        {
            // Field 0 is the timestamp, 2 the country and 3 the page. The ordinal compare works
            // because ISO timestamps sort as text, and one on the start day is longer than the
            // bare date, so it sorts after it.
            return File.ReadAllLines(Path.Combine(m_Site.DataDir, "profiles", "shop", "hits.log")).Select(line => line.Split('\t'))
                       .Count(f => string.CompareOrdinal(f[0], "2026-10-22") >= 0 && passes(f));
        }

        [Fact]
        public void FiltersMatchNegateAndCombine()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "1_0");
            Assert.Equal(Hits(f => f[2] == "US"), Browser.TotalHits(SetFilters(browser, "ChartMode=daily\nMatchAll=1\nFilter1=3;1;US")));
            Assert.Equal(Hits(f => f[2] != "US"), Browser.TotalHits(SetFilters(browser, "ChartMode=daily\nMatchAll=1\nFilter1=3;0;US")));
            // Criterion 1 is the page; its trailing * acts like StartsWith, and MatchAll=1
            // requires both filters to hold.
            Assert.Equal(Hits(f => f[2] == "US" && f[3].StartsWith("/download/")),
                         Browser.TotalHits(SetFilters(browser, "ChartMode=daily\nMatchAll=1\nFilter1=3;1;US\nFilter2=1;1;/download/*")));
            // MatchAll=0 lets either filter pass, like the || predicate.
            Assert.Equal(Hits(f => f[2] == "US" || f[3].StartsWith("/download/")),
                         Browser.TotalHits(SetFilters(browser, "ChartMode=daily\nMatchAll=0\nFilter1=3;1;US\nFilter2=1;1;/download/*")));
        }

        [Fact]
        public void FiltersStayWithTheirProfileForTheSession()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "1_0");
            SetFilters(browser, "ChartMode=daily\nMatchAll=1\nFilter1=3;1;US");
            browser.Get("ReportWebForm.aspx?id=blog");
            Assert.DoesNotContain("Filter1=", browser.Fields[FilterField]);
            // Returning to the shop restores its filter text, and reselecting the node still gives
            // the filtered total, so filters are kept per profile for the session.
            browser.Get("ReportWebForm.aspx?id=shop");
            Assert.Contains("Filter1=3;1;US", browser.Fields[FilterField]);
            Assert.Equal(Hits(f => f[2] == "US"), Browser.TotalHits(browser.PostBack(Tree, "sel|1_0")));
        }

        [Fact]
        public void FilterBarGetsCriteriaAndPopupMenuOffersSections()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "4_0");
            Assert.Contains("var FilterControl_filterCriteria = [{id:1,name:'Page'}", browser.Html);
            Assert.Contains("{id:3,name:'Country',values:[{value:'US',text:'United States'}", browser.Html);
            Assert.Contains("id=\"PopupItem_3_3BUS\"", browser.Html);
            browser.Get("ReportWebForm.aspx?id=shop");
            Assert.Contains("'600A495C_2D4FCF_2D4841_2DAB15_2DFC1A6FAFF6F8': {name: 'Hits'}", browser.Html);
            Assert.Contains("FilterControl_addFilter(parseInt(st.substr(0,i)), true, st.substr(i+1), false);", browser.Html);

            browser.Get("ReportWebForm.aspx?id=intranet");
            Assert.Contains("FilterControl_init(null, ", browser.Html);
        }

        [Fact]
        public void WeeklyChartModeGroupsActivityByWeek()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "1_0");
            browser.Fields["ctl00$mainContentPlaceHolder$startDateTextBox"] = "10/01/2026";
            string html = SetFilters(browser, "ChartMode=weekly\nMatchAll=1");
            // The lazy group stops at the first "});", capturing the chart configuration; each
            // dataProvider point carries the week label in c and its hit count in property 0.
            JsonElement chart = JsonDocument.Parse(Regex.Match(html, "AmCharts.makeChart\\(\"Chart1_Div\",(\\{.*?\\})\\);").Groups[1].Value).RootElement;
            string[] weeks = chart.GetProperty("dataProvider").EnumerateArray().Select(p => p.GetProperty("c").GetString() + "=" + p.GetProperty("0").GetDouble()).ToArray();
            // DayOfWeek counts from Sunday as 0, so subtracting it maps each day to the Sunday
            // that starts its week: a Wednesday (3) moves back 3 days. Keys are sorted and
            // labelled MM/dd/yyyy like the chart.
            string[] expected = File.ReadAllLines(Path.Combine(m_Site.DataDir, "profiles", "shop", "hits.log"))
                .Select(line => DateTime.ParseExact(line.Substring(0, 10), "yyyy-MM-dd", null))
                .GroupBy(day => day.AddDays(-(int)day.DayOfWeek)).OrderBy(g => g.Key)
                .Select(g => g.Key.ToString("MM/dd/yyyy") + "=" + g.Count()).ToArray();
            Assert.Equal(expected, weeks);
            Assert.Contains("Weekly Activity", html);
        }

        [Fact]
        public void ExportWritesCurrentSectionAsCsvOrPdf()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "2_0");
            SetFilters(browser, "ChartMode=daily\nMatchAll=1\nFilter1=3;1;US");
            int us = Hits(f => f[2] == "US");

            byte[] csv = browser.PostForm("ReportExport.aspx?id=shop&type=csv");
            Assert.Equal("attachment; filename=Report.csv", browser.Response.Content.Headers.ContentDisposition.ToString());
            string[] lines = Encoding.UTF8.GetString(csv).Split("\r\n");
            Assert.Equal(new[] { "Pages", "Top Pages", "Page,Hits,Visitors" }, lines.Take(3));
            // The Total row equals the US-only count, so the export applies the filters still held
            // in the posted form.
            Assert.Equal("Total," + us, lines.First(l => l.StartsWith("Total,")));

            byte[] pdf = browser.PostForm("ReportExport.aspx?id=shop&type=pdf");
            Assert.Equal("application/pdf", browser.Response.Content.Headers.ContentType.MediaType);
            string text = Encoding.ASCII.GetString(pdf);
            Assert.StartsWith("%PDF-1.4", text);
            // In PDF text the ' operator moves to the next line and shows the string, so the
            // padded total is drawn as its own line.
            Assert.Contains("(Total   " + us + ") '", text);
            Assert.EndsWith("%%EOF\n", text);
        }

        [Fact]
        public void ExportErrorsShowMessages()
        {
            Browser browser = Browser.OpenSection(m_Site, "shop", "2_0");
            browser.PostForm("ReportExport.aspx?id=shop&type=xls");
            Assert.Equal("Incorrect export type", Browser.Text(browser.Html, "fullErrorLabel"));
            browser.PostForm("ReportExport.aspx?id=nosuchprofile&type=csv");
            Assert.Equal("Cannot export the report: no information available for this profile or you do not have rights to access it.",
                         Browser.Text(browser.Html, "fullErrorLabel"));
        }
    }
}
