/*
 * Checks signing in through the login form and the query string, refusing bad credentials, signing
 * out, and forced sign-out when a user disappears from the users file. Success is judged by the
 * profile list page and the .WLEAUTH cookie, which AuthCookie returns as null when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace WLEWebApp.Tests
{
    [Collection("Site")]
    public class SignInTests
    {
        private readonly SiteFixture m_Site;

        public SignInTests(SiteFixture site)
        {
            m_Site = site;
        }

        private Cookie AuthCookie(Browser browser)
        {
            return browser.Cookies.GetCookies(new Uri(m_Site.BaseUrl)).FirstOrDefault(c => c.Name == ".WLEAUTH");
        }

        [Fact]
        public void SignInShowsProfileListWithSessionOrPersistentCookie()
        {
            Browser browser = new Browser(m_Site);
            string html = browser.SignIn("alice", "alice123");
            Assert.Contains(">Profiles</span>", html);
            Assert.Contains("Example Shop", html);
            // Without the remember box the cookie has no expiry, which the cookie class reports as
            // DateTime.MinValue, making it a session cookie.
            Assert.Equal(DateTime.MinValue, AuthCookie(browser).Expires);

            browser = new Browser(m_Site);
            browser.Get("login.aspx");
            browser.PostBack(new Dictionary<string, string>()
            {
                ["ctl00$mainContentPlaceHolder$userNameEdit"] = "alice",
                ["ctl00$mainContentPlaceHolder$passwordEdit"] = "alice123",
                ["ctl00$mainContentPlaceHolder$rememberCheck"] = "on",
                ["ctl00$mainContentPlaceHolder$LoginButton"] = "Login"
            });
            // With remember checked, the cookie lasts more than 29 days.
            Assert.True(AuthCookie(browser).Expires > DateTime.Now.AddDays(29));
        }

        [Fact]
        public void SignInRefusesMissingOrWrongCredentials()
        {
            Browser browser = new Browser(m_Site);
            Assert.Equal("Enter user name and password", Browser.Text(browser.SignIn("alice", ""), "ctl00_mainContentPlaceHolder_messageLabel"));
            // A user name of only a space counts as missing, just like an empty password.
            Assert.Equal("Enter user name and password", Browser.Text(browser.SignIn(" ", "alice123"), "ctl00_mainContentPlaceHolder_messageLabel"));
            Assert.Equal("Invalid user name or password", Browser.Text(browser.SignIn("alice", "bob123"), "ctl00_mainContentPlaceHolder_messageLabel"));
            Assert.Equal("Invalid user name or password", Browser.Text(browser.SignIn("nobody", "alice123"), "ctl00_mainContentPlaceHolder_messageLabel"));
            // None of the failed attempts may leave an auth cookie.
            Assert.Null(AuthCookie(browser));
        }

        [Fact]
        public void SignInByPostingPasswordToQueryStringUser()
        {
            Browser browser = new Browser(m_Site);
            // A GET with the password in the query string only pre-fills the user name; the
            // password must come in a POST body.
            string html = browser.Get("login.aspx?username=bob&password=bob123&stayloggedin=1");
            Assert.Contains("value=\"bob\" name=\"ctl00$mainContentPlaceHolder$userNameEdit\"", html);
            Assert.Null(AuthCookie(browser));

            html = browser.Client.PostAsync(m_Site.BaseUrl + "login.aspx?username=bob&stayloggedin=1",
                new FormUrlEncodedContent(new Dictionary<string, string>() { ["password"] = "bob123" })).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal("User: bob", Browser.Text(html, "ctl00_userNameLabel"));
            // stayloggedin=1 makes the cookie persistent.
            Assert.True(AuthCookie(browser).Expires > DateTime.Now);
        }

        [Fact]
        public void SignOutLeadsToLoginAndLocksProfileList()
        {
            Browser browser = new Browser(m_Site);
            browser.SignIn("bob", "bob123");
            // Sign-out is a postback of the logout link button, which redirects to the login page.
            browser.PostBack(new Dictionary<string, string>() { ["__EVENTTARGET"] = "ctl00$logoutLinkButton", ["__EVENTARGUMENT"] = "" });
            Assert.EndsWith("/login.aspx", new Uri(browser.Url).AbsolutePath);
            browser.Get("");
            // After sign-out, the profile list itself redirects to login.
            Assert.EndsWith("/login.aspx", new Uri(browser.Url).AbsolutePath);
            Assert.DoesNotContain("Company Blog", browser.Html);
        }

        [Fact]
        public void UserRemovedFromEngineIsSignedOutOnNextRequest()
        {
            string users = m_Site.ReadData("users.txt");
            // A temporary user is appended to the users file and signs in. Restoring the file
            // removes that user, and the next request redirects to login and drops the cookie.
            m_Site.WriteData("users.txt", users + "carol\tcarol123\n");
            Browser browser = new Browser(m_Site);
            browser.SignIn("carol", "carol123");
            Assert.Contains("Intranet Portal", browser.Get("ProfileListWebForm.aspx"));

            m_Site.WriteData("users.txt", users);
            browser.Get("ProfileListWebForm.aspx");
            Assert.EndsWith("/login.aspx", new Uri(browser.Url).AbsolutePath);
            Assert.Null(AuthCookie(browser));
        }
    }
}
