/*
 * Signs in as two users and checks that the profile list shows exactly each user's profiles,
 * sorted by name, along with the user label and page title.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WLEWebApp.Tests
{
    [Collection("Site")]
    public class ProfileListTests
    {
        private readonly SiteFixture m_Site;

        public ProfileListTests(SiteFixture site)
        {
            m_Site = site;
        }

        /// <summary>
        /// Pairs each name cell with the report link next to it, giving "name=id" strings in page
        /// order, so the assertions also check the sort.
        /// </summary>
        private static string[] Profiles(string html)
        {
            return Regex.Matches(html, "<td>([^<]+)</td><td>\\s*<a id=\"[^\"]*ReportLink[^\"]*\" href=\"ReportWebForm.aspx\\?id=([^\"]+)\"")
                        .Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value).ToArray();
        }

        [Fact]
        public void ProfileListShowsTheUsersProfilesSortedByName()
        {
            Browser browser = new Browser(m_Site);
            browser.SignIn("bob", "bob123");
            string html = browser.Get("");
            Assert.Equal(new[] { "Company Blog=blog", "Example Shop=shop", "Intranet Portal=intranet" }, Profiles(html));
            Assert.Equal("User: bob", Browser.Text(html, "ctl00_userNameLabel"));
            Assert.Equal("Profiles - WebLog Expert", Regex.Match(html, "<title>\\s*(.*?)\\s*</title>", RegexOptions.Singleline).Groups[1].Value);

            browser = new Browser(m_Site);
            browser.SignIn("alice", "alice123");
            Assert.Equal(new[] { "Example Shop=shop", "Intranet Portal=intranet" }, Profiles(browser.Get("")));
        }
    }
}
