using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace WLEWebApp.Tests
{
    // A user's browser: keeps cookies, follows redirects, posts forms back with their hidden fields
    public class Browser
    {
        private readonly HttpClient m_Client;
        private readonly string m_BaseUrl;

        public CookieContainer Cookies { get; } = new CookieContainer();
        public string Url { get; private set; }
        public string Html { get; private set; }
        public HttpResponseMessage Response { get; private set; }

        public Browser(SiteFixture site)
        {
            m_BaseUrl = site.BaseUrl;
            m_Client = new HttpClient(new HttpClientHandler() { CookieContainer = Cookies });
        }

        public string Get(string path)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, m_BaseUrl + path));
        }

        // Posts the current page's form back: its hidden fields, then the given fields
        public string PostBack(Dictionary<string, string> fields, string path = null)
        {
            Dictionary<string, string> form = HiddenFields(Html);
            foreach (KeyValuePair<string, string> field in fields)
                form[field.Key] = field.Value;
            string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form[^>]* action=\"([^\"]*)\"").Groups[1].Value);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path != null ? m_BaseUrl + path : new System.Uri(new System.Uri(Url), action).ToString());
            request.Content = new FormUrlEncodedContent(form);
            return Send(request);
        }

        public string SignIn(string user, string password)
        {
            Get("login.aspx");
            return PostBack(new Dictionary<string, string>()
            {
                ["ctl00$mainContentPlaceHolder$userNameEdit"] = user,
                ["ctl00$mainContentPlaceHolder$passwordEdit"] = password,
                ["ctl00$mainContentPlaceHolder$LoginButton"] = "Login"
            });
        }

        public static Dictionary<string, string> HiddenFields(string html)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            return fields;
        }

        public static string Text(string html, string id)
        {
            Match m = Regex.Match(html, "id=\"" + Regex.Escape(id) + "\"[^>]*>(.*?)</", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
        }

        private string Send(HttpRequestMessage request)
        {
            Response = m_Client.SendAsync(request).Result;
            Url = Response.RequestMessage.RequestUri.ToString();
            Html = Response.Content.ReadAsStringAsync().Result;
            return Html;
        }
    }
}
