/*
 * Exercises the report page end to end: opening a profile, choosing sections from the contents
 * tree, changing the date range, sorting, paging and resizing a table, drilling into item details,
 * and the error messages. Tests read tree positions and table panel names from the page's own
 * script rather than fixing them. They make full or partial postbacks, the latter returning
 * per-panel HTML in Panels and data items in DataItems. Expected totals are counted from the hit
 * log, and any data file a test rewrites is restored in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace WLEWebApp.Tests
{
    [Collection("Site")]
    public class ReportTests
    {
        private const string ScriptManager = "ctl00$mainContentPlaceHolder$reportScriptManager";
        private const string ReportPanel = "ctl00$mainContentPlaceHolder$reportUpdatePanel";
        private const string Tree = "ctl00$mainContentPlaceHolder$contentsTreeView";
        private const string HitsUID = "600A495C-4FCF-4841-AB15-FC1A6FAFF6F8";
        private const string VisitorsUID = "41B0E628-F09F-46BF-A164-3376BB092571";
        private const string PagesUID = "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E01";
        private const string VisitorsHtmlID = "41B0E628_2DF09F_2D46BF_2DA164_2D3376BB092571";

        private readonly SiteFixture m_Site;

        public ReportTests(SiteFixture site)
        {
            m_Site = site;
        }

        /// <summary>
        /// Test accounts use the user name followed by 123 as the password.
        /// </summary>
        private Browser OpenReport(string profile, string user = "admin")
        {
            Browser browser = new Browser(m_Site);
            browser.SignIn(user, user + "123");
            browser.Get("ReportWebForm.aspx?id=" + profile);
            return browser;
        }

        private static string SectionTitle(string html)
        {
            return Browser.Text(html, "ctl00_mainContentPlaceHolder_sectionTitleLabel");
        }

        private static string OpenSection(Browser browser, string uid)
        {
            // The page script maps each section UID to its tree position; [^']* lets a UID match a
            // key that starts with it, and the captured position, such as 1_0, becomes the tree's
            // sel| postback argument. With no match the argument is just sel|.
            string position = Regex.Match(browser.Html, "'" + uid + "[^']*':'([0-9_]+)'").Groups[1].Value;
            return browser.PostBack(Tree, "sel|" + position);
        }

        private static int[] HitsColumn(string html)
        {
            // Only numbers in a cell directly followed by a chart bar cell are taken, which
            // singles out each row's hits column.
            return Regex.Matches(html, "<td class=\"TableCell\">(\\d+)</td><td class=\"TableChartBarCell\">")
                        .Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        private static string TablePanel(string html, string htmlID)
        {
            // Captures a table update panel's full postback name, which the script lists after a
            // leading t.
            return Regex.Match(html, "'t(ctl00\\$[^']*\\$tableUpdatePanel-" + htmlID + ")'").Groups[1].Value;
        }

        private int HitsInRange(string profile, string from, string to, string field = "")
        {
            // Lines are compared as text: the bare from date sorts before any timestamp on that
            // day, and to + "~" sorts after every timestamp on the end day because ~ comes after
            // digits and spaces. An empty field matches any line with a tab.
            return File.ReadAllLines(Path.Combine(m_Site.DataDir, "profiles", profile, "hits.log"))
                       .Count(line => string.CompareOrdinal(line, from) >= 0 && string.CompareOrdinal(line, to + "~") <= 0 &&
                                      line.Contains("\t" + field));
        }

        [Fact]
        public void OpeningReportShowsDashboardOfProfilesDefaultRange()
        {
            Browser browser = OpenReport("shop");
            Assert.Matches("<title>\\s*Report for Example Shop - WebLog Expert", browser.Html);
            Assert.Equal("Dashboard", SectionTitle(browser.Html));
            Assert.Equal("10/22/2026", browser.Fields["ctl00$mainContentPlaceHolder$startDateTextBox"]);
            Assert.Equal("10/28/2026", browser.Fields["ctl00$mainContentPlaceHolder$endDateTextBox"]);
            Assert.Contains("<option selected=\"selected\" value=\"shop\">Example Shop</option>", browser.Html);
            Assert.Contains("minDate: new Date(2026,10-1,1)", browser.Html);
            // The shop dashboard shows five blocks, each with its own full report link.
            Assert.Equal(5, Regex.Matches(browser.Html, ">view full report</a>").Count);
        }

        [Fact]
        public void DashboardLinkOpensItsSection()
        {
            Browser browser = OpenReport("shop");
            // The HTML-escaped onclick of the link names the section UID the tree should select,
            // which must be the Hits section.
            string uid = Regex.Match(browser.Html, "MyTreeView_SelectNodeByData\\(&quot;mainContentPlaceHolder_contentsTreeView&quot;,&quot;([^&]*)&quot;, true\\); return false;\" href=\"#\">view full report").Groups[1].Value;
            Assert.Equal(HitsUID, uid);
            Assert.Equal("Hits", SectionTitle(OpenSection(browser, uid)));
            Assert.Equal(HitsInRange("shop", "2026-10-22", "2026-10-28"), Browser.TotalHits(browser.Html));
        }

        [Fact]
        public void TreeShowsSectionsAndJoinsThoseThatShareAName()
        {
            Browser browser = OpenReport("shop");
            string html = OpenSection(browser, VisitorsUID);
            Assert.Equal("Visitors", SectionTitle(html));
            Assert.Contains(">Top Visitors</span>", html);

            // A tree entry can join several UIDs with a semicolon, so sections sharing a name open
            // together, here both referrer tables under one title.
            html = OpenSection(browser, "9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E04;9E1B7C52-3D4A-4E0F-8C21-5A6B7C8D9E05");
            Assert.Equal("Referrers", SectionTitle(html));
            Assert.Contains(">Top Referring Sites</span>", html);
            Assert.Contains(">Top Search Phrases</span>", html);
            Assert.Contains("class=\"TableSolidRow\"", html);
        }

        [Fact]
        public void ChangingDateRangeRecomputesReport()
        {
            Browser browser = OpenReport("shop");
            OpenSection(browser, HitsUID);
            browser.Fields["ctl00$mainContentPlaceHolder$startDateTextBox"] = "10/10/2026";
            // The date change is posted as a partial update, and the recomputed total must match
            // the widened range.
            browser.AsyncPostBack(ScriptManager, ReportPanel, "reportUpdatePanel", "DateRange-startDateTextBox");
            Assert.Equal(HitsInRange("shop", "2026-10-10", "2026-10-28"), Browser.TotalHits(browser.Panels["reportUpdatePanel"]));
            Assert.Contains("value=\"10/10/2026\"", browser.Panels["ctl00_mainContentPlaceHolder_dateRangeUpdatePanel"]);
        }

        [Fact]
        public void SortingUpdatesOnlyThatTable()
        {
            Browser browser = OpenReport("shop");
            string html = OpenSection(browser, VisitorsUID);
            // Tables start sorted by hits, highest first.
            Assert.Equal(HitsColumn(html).OrderByDescending(h => h), HitsColumn(html));
            string panel = TablePanel(html, VisitorsHtmlID);
            // Sorting on column 2 refreshes only the table's own panel; the report panel must not
            // come back, and the first page of 10 is then ascending.
            browser.AsyncPostBack(ScriptManager, panel, "tableUpdatePanel-" + VisitorsHtmlID, "Sort-" + VisitorsHtmlID + "$2");
            Assert.DoesNotContain("reportUpdatePanel", browser.Panels.Keys);
            int[] hits = HitsColumn(browser.Panels["tableUpdatePanel-" + VisitorsHtmlID]);
            Assert.Equal(10, hits.Length);
            Assert.Equal(hits.OrderBy(h => h), hits);
        }

        [Fact]
        public void PageButtonsTurnPagesAndKeepTableOnScreen()
        {
            Browser browser = OpenReport("shop");
            string html = OpenSection(browser, VisitorsUID);
            Assert.Contains(" Page 1 of 4 ", html);
            browser.AsyncPostBack(ScriptManager, TablePanel(html, VisitorsHtmlID), "tableUpdatePanel-" + VisitorsHtmlID, "PageNav-Next-" + VisitorsHtmlID + "$240");
            Assert.Contains(" Page 2 of 4 ", browser.Panels["tableUpdatePanel-" + VisitorsHtmlID]);
            // The report panel's data item repeats the page argument with a Scroll- prefix, which
            // keeps the table on screen after the page turn.
            Assert.Equal("Scroll-PageNav-Next-" + VisitorsHtmlID + "$240", browser.DataItems["reportUpdatePanel"]);
        }

        [Fact]
        public void ItemsPerPageChangesTableOnly()
        {
            Browser browser = OpenReport("shop");
            string html = OpenSection(browser, VisitorsUID);
            browser.AsyncPostBack(ScriptManager, TablePanel(html, VisitorsHtmlID), "tableUpdatePanel-" + VisitorsHtmlID, "PageItemCount-" + VisitorsHtmlID + "$50$100");
            string table = browser.Panels["tableUpdatePanel-" + VisitorsHtmlID];
            // At 50 items per page all 33 rows fit on one page; at the default 10 the same rows
            // gave 4 pages, since 33 / 10 rounds up to 4.
            Assert.Equal(33, HitsColumn(table).Length);
            Assert.Contains(" Page 1 of 1 ", table);
            Assert.Contains("<option selected=\"selected\" value=\"50\">50</option>", table);
        }

        [Fact]
        public void DrillDownsShowItemReportsUntilTreeIsUsed()
        {
            Browser browser = OpenReport("shop");
            // Details arguments carry the item kind and an escaped item value, and the title shows
            // the value unescaped; choosing a tree node afterwards leaves the drill-down.
            Assert.Equal("Visitor: 198.51.100.186", SectionTitle(browser.PostBack("reportUpdatePanel", "Details-Visitor-198_2E51_2E100_2E186")));
            Assert.Contains(">Visitor Hits</span>", browser.Html);
            Assert.Equal("Tracked File: /download/setup.exe", SectionTitle(browser.PostBack("reportUpdatePanel", "Details-File-_2Fdownload_2Fsetup_2Eexe")));
            Assert.Equal(HitsInRange("shop", "2026-10-22", "2026-10-28", "/download/setup.exe\t"), Browser.TotalHits(browser.Html));
            Assert.Equal("Goal: /order/thank-you.html", SectionTitle(browser.PostBack("reportUpdatePanel", "Details-Goal-_2Forder_2Fthank_2Dyou_2Ehtml")));
            Assert.Equal("Country: US", SectionTitle(browser.PostBack("reportUpdatePanel", "Details-Item-9E1B7C52_2D3D4A_2D4E0F_2D8C21_2D5A6B7C8D9E06&US")));
            Assert.Equal("Hits", SectionTitle(OpenSection(browser, HitsUID)));

            string hits = m_Site.ReadData("profiles/intranet/hits.log");
            // Appends 30 hits to a page path with non-ASCII characters so the Pages section lists
            // it.
            m_Site.WriteData("profiles/intranet/hits.log", hits + string.Concat(Enumerable.Repeat("2026-10-25 20:00:00\t192.0.2.1\tDE\t/café-страница.html\t-\n", 30)));
            try
            {
                browser = OpenReport("intranet");
                // The argument appears HTML-escaped in the page, so it is decoded before posting
                // back.
                string details = Regex.Match(OpenSection(browser, PagesUID), "Details-Item-[^&]*&amp;_2Fcaf[^&]*").Value;
                Assert.Equal("Page: /café-страница.html", SectionTitle(browser.PostBack("reportUpdatePanel", WebUtility.HtmlDecode(details))));
            }
            finally
            {
                m_Site.WriteData("profiles/intranet/hits.log", hits);
            }
        }

        [Fact]
        public void ReportErrorsShowMessageInsteadOfReport()
        {
            const string notFound = "Cannot show the report: no information available for this profile or you do not have rights to access it.";
            // An unknown profile, an empty id and a profile the user may not see all give the same
            // message, so the three cases cannot be told apart.
            Assert.Equal(notFound, Browser.Text(OpenReport("nosuchprofile").Html, "ctl00_mainContentPlaceHolder_fullErrorLabel"));
            Assert.Equal(notFound, Browser.Text(OpenReport("").Html, "ctl00_mainContentPlaceHolder_fullErrorLabel"));
            Assert.Equal(notFound, Browser.Text(OpenReport("blog", "alice").Html, "ctl00_mainContentPlaceHolder_fullErrorLabel"));

            // A lock file in the profile folder switches the report to the database-updating
            // message.
            m_Site.WriteData("profiles/intranet/lock", "");
            try
            {
                Assert.Equal("Cannot show the report as the report database is being updated. Please view the report later.",
                             Browser.Text(OpenReport("intranet").Html, "ctl00_mainContentPlaceHolder_fullErrorLabel"));
            }
            finally
            {
                File.Delete(Path.Combine(m_Site.DataDir, "profiles/intranet/lock"));
            }

            string hits = m_Site.ReadData("profiles/intranet/hits.log");
            // A line that is not a hit makes the log count as corrupted.
            m_Site.WriteData("profiles/intranet/hits.log", hits + "not a hit\n");
            try
            {
                Assert.Equal("Cannot show the report: profile database is corrupted.",
                             Browser.Text(OpenReport("intranet").Html, "ctl00_mainContentPlaceHolder_fullErrorLabel"));
            }
            finally
            {
                m_Site.WriteData("profiles/intranet/hits.log", hits);
            }
        }
    }
}
