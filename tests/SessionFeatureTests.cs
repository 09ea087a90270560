/*
 * Covers state that spans requests in one session: cancelling a long-running report through the
 * web service, restoring section and date range from browser history data, and switching the site
 * to another language and date format. The settings test rewrites three data files and restores
 * all of them in a finally block, so the shared fixture keeps its original data.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WLEWebApp.Tests
{
    [Collection("Site")]
    public class SessionFeatureTests
    {
        private const string ScriptManager = "ctl00$mainContentPlaceHolder$reportScriptManager";
        private const string ReportPanel = "ctl00$mainContentPlaceHolder$reportUpdatePanel";
        private const string Tree = "ctl00$mainContentPlaceHolder$contentsTreeView";
        private readonly SiteFixture m_Site;

        public SessionFeatureTests(SiteFixture site)
        {
            m_Site = site;
        }

        [Fact]
        public void CancelledReportEndsWithError()
        {
            Browser browser = new Browser(m_Site);
            browser.SignIn("admin", "admin123");
            Stopwatch watch = Stopwatch.StartNew();
            // The report request runs on a worker task so the test can cancel it mid-run from the
            // same browser. After 2.5 s it must still be running, and the whole test must end
            // within 6 s, so cancelling has to stop the work early.
            Task<string> report = Task.Run(() => browser.Get("ReportWebForm.aspx?id=large"));
            Thread.Sleep(2500);
            Assert.False(report.IsCompleted);
            HttpResponseMessage cancel = browser.Client.PostAsync(m_Site.BaseUrl + "ReportWebService.asmx/CancelReports",
                new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            // A void web method answers with d set to null in its JSON wrapper.
            Assert.Equal("{\"d\":null}", cancel.Content.ReadAsStringAsync().Result);
            Assert.Equal("Cannot show the report: internal error.", Browser.Text(report.Result, "ctl00_mainContentPlaceHolder_reportErrorLabel"));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(6), "the report ran on: " + watch.Elapsed);
        }

        [Fact]
        public void HistoryNavigationRestoresSectionAndDateRange()
        {
            Browser browser = new Browser(m_Site);
            browser.SignIn("admin", "admin123");
            browser.Get("ReportWebForm.aspx?id=shop");
            // Selecting a tree node adds a history data item holding the section UID and the
            // URL-encoded dates, with %2f for each slash.
            browser.AsyncPostBack(ScriptManager, ScriptManager, Tree, "sel|1_1");
            Assert.Equal("uid=41B0E628-F09F-46BF-A164-3376BB092571&start=10%2f22%2f2026&end=10%2f28%2f2026",
                         browser.DataItems["ctl00_mainContentPlaceHolder_reportScriptManager"]);

            // Posting such a history string back to the script manager restores that section and
            // start date. The tree is told to select the node with false as its last argument, and
            // no new history item is added.
            string delta = browser.AsyncPostBack(ScriptManager, ScriptManager, ScriptManager, "uid=600A495C-4FCF-4841-AB15-FC1A6FAFF6F8&start=10%2f15%2f2026&end=10%2f28%2f2026");
            Assert.Contains("MyTreeView_SelectNodeByData(\"mainContentPlaceHolder_contentsTreeView\",\"600A495C-4FCF-4841-AB15-FC1A6FAFF6F8\", false);", delta);
            Assert.Contains("sectionTitleLabel\">Hits</span>", browser.Panels["reportUpdatePanel"]);
            Assert.Contains("value=\"10/15/2026\"", browser.Panels["ctl00_mainContentPlaceHolder_dateRangeUpdatePanel"]);
            Assert.DoesNotContain("ctl00_mainContentPlaceHolder_reportScriptManager", browser.DataItems.Keys);

            delta = browser.AsyncPostBack(ScriptManager, ScriptManager, ScriptManager, "uid=a%22b");
            // A quote in the UID arrives URL-encoded and is written into the script string escaped
            // with a backslash.
            Assert.Contains("MyTreeView_SelectNodeByData(\"mainContentPlaceHolder_contentsTreeView\",\"a\\\"b\", false);", delta);
        }

        [Fact]
        public void LanguageAndDateSettingsTranslateTheSite()
        {
            string settings = m_Site.ReadData("settings.ini");
            string language = m_Site.ReadData("lang/de.lng");
            string profiles = m_Site.ReadData("profiles.txt");
            // Switches to day-first dotted dates, a week starting on Monday, and the German
            // language file.
            m_Site.WriteData("settings.ini", "DateFormat=dd.MM.yyyy\nFirstDayOfWeek=1\nLanguage=de\n");
            // The added translation holds one backslash, which the page must emit doubled inside
            // the JavaScript string literal.
            m_Site.WriteData("lang/de.lng", language.Replace("[Strings]\n", "[Strings]\nExport as CSV=Als CSV\\TSV exportieren\n"));
            // the intranet's last hit is on a Sunday: its last week starts on the Monday before
            m_Site.WriteData("profiles.txt", profiles.Replace("Intranet Portal\t*\t5", "Intranet Portal\t*\t3"));
            try
            {
                Browser browser = new Browser(m_Site);
                string login = browser.Get("login.aspx");
                Assert.Equal("Benutzername:", Browser.Text(login, "ctl00_mainContentPlaceHolder_userNameLabel"));
                Assert.Contains(">Angemeldet bleiben</label>", login);
                Assert.Contains("Profile - WebLog Expert", browser.SignIn("alice", "alice123"));

                string report = browser.Get("ReportWebForm.aspx?id=shop");
                Assert.Equal("Übersicht", Browser.Text(report, "ctl00_mainContentPlaceHolder_sectionTitleLabel"));
                Assert.Equal("Von:", Browser.Text(report, "ctl00_mainContentPlaceHolder_dateRangeLabel1"));
                Assert.Equal("22.10.2026", browser.Fields["ctl00$mainContentPlaceHolder$startDateTextBox"]);
                Assert.Contains("monthNamesShort: ['Jan','Feb','Mär',", report);
                Assert.Contains("dayNamesMin: ['So','Mo','Di','Mi','Do','Fr','Sa'],", report);
                Assert.Contains("dateFormat: 'dd.mm.yy'", report);
                Assert.Contains("firstDay: 1,", report);
                Assert.Contains("'New Filter':'Neuer Filter'", report);
                Assert.Contains("'Export as CSV':'Als CSV\\\\TSV exportieren'", report);

                browser.Get("ReportWebForm.aspx?id=intranet");
                // With Monday as the first day, the intranet's last week runs from the Monday up
                // to the Sunday of its last hit.
                Assert.Equal("19.10.2026", browser.Fields["ctl00$mainContentPlaceHolder$startDateTextBox"]);
                Assert.Equal("25.10.2026", browser.Fields["ctl00$mainContentPlaceHolder$endDateTextBox"]);
            }
            finally
            {
                m_Site.WriteData("settings.ini", settings);
                m_Site.WriteData("lang/de.lng", language);
                m_Site.WriteData("profiles.txt", profiles);
            }
        }
    }
}
