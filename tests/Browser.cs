/*
 * Acts as a user's browser against the test site. One HttpClient shares a CookieContainer, so
 * sign-in cookies carry across requests. Send records the last URL, HTML and the page's hidden and
 * text inputs in Fields. PostRequest copies Fields, overlays the caller's values and posts to the
 * form's action, so a page must be loaded before any post. AsyncPostBack parses an ASP.NET AJAX
 * delta into Panels and DataItems and merges the panels' inputs into Fields, so later postbacks
 * carry the updated state.
 */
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
        public HttpClient Client { get; }
        private readonly string m_BaseUrl;

        public CookieContainer Cookies { get; } = new CookieContainer();
        public string Url { get; private set; }
        public string Html { get; private set; }
        /// <summary>
        /// Holds the last response of Get, PostBack, PostForm or AsyncPostBack.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }
        // The form's fields as the browser would post them, kept up to date by pages and partial updates
        public Dictionary<string, string> Fields { get; private set; } = new Dictionary<string, string>();
        // The panels of the last partial update: client ID -> content
        public Dictionary<string, string> Panels { get; } = new Dictionary<string, string>();
        /// <summary>
        /// The data items of the last partial update, keyed by the ID the delta names.
        /// </summary>
        public Dictionary<string, string> DataItems { get; } = new Dictionary<string, string>();

        public Browser(SiteFixture site)
        {
            m_BaseUrl = site.BaseUrl;
            // The handler stores cookies that responses set and sends them on later requests.
            Client = new HttpClient(new HttpClientHandler() { CookieContainer = Cookies });
        }

        public string Get(string path)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, m_BaseUrl + path));
        }

        public byte[] GetBytes(string path)
        {
            // This does not touch Url, Html or Fields, so the next postback still comes from the
            // current page.
            return Client.GetByteArrayAsync(m_BaseUrl + path).Result;
        }

        // Posts the current page's form back: its fields, then the given fields
        public string PostBack(Dictionary<string, string> fields, string path = null)
        {
            return Send(PostRequest(fields, path));
        }

        // Posts the page's form to another page, as the export buttons do; the response's body
        public byte[] PostForm(string path)
        {
            // Updates Response, and updates Html only for a text/html answer. Url and Fields stay
            // as they were, so later postbacks still go from the page that posted.
            Response = Client.SendAsync(PostRequest(new Dictionary<string, string>(), path)).Result;
            byte[] body = Response.Content.ReadAsByteArrayAsync().Result;
            if (Response.Content.Headers.ContentType.MediaType == "text/html")
                Html = System.Text.Encoding.UTF8.GetString(body);
            return body;
        }

        public string PostBack(string target, string argument)
        {
            return PostBack(new Dictionary<string, string>() { ["__EVENTTARGET"] = target, ["__EVENTARGUMENT"] = argument });
        }

        // A partial update as ASP.NET AJAX sends it for an event of target inside the update panel panelUniqueID
        public string AsyncPostBack(string scriptManagerUniqueID, string panelUniqueID, string target, string argument)
        {
            // The script manager's "panel|target" value names the panel and control of the update.
            // Together with __ASYNCPOST and the X-MicrosoftAjax header, it makes the server answer
            // with a delta instead of a full page.
            HttpRequestMessage request = PostRequest(new Dictionary<string, string>()
            {
                ["__EVENTTARGET"] = target,
                ["__EVENTARGUMENT"] = argument,
                [scriptManagerUniqueID] = panelUniqueID + "|" + target,
                ["__ASYNCPOST"] = "true"
            }, null);
            request.Headers.Add("X-MicrosoftAjax", "Delta=true");
            Response = Client.SendAsync(request).Result;
            string delta = Response.Content.ReadAsStringAsync().Result;
            // Cleared so that both dictionaries describe only this update.
            Panels.Clear();
            DataItems.Clear();
            int pos = 0;
            // Each delta record has the form "length|type|id|content|". For
            // "5|updatePanel|p1|hello|", Split with a count of 4 gives "5", "updatePanel", "p1"
            // and the rest. pos advances 1+11+2+3 = 17 to the content, reads 5 characters, then
            // skips the closing bar. Because content is cut by length, it may itself contain bars.
            while (pos < delta.Length)
            {
                string[] head = delta.Substring(pos).Split('|', 4);
                // A body that does not start with a number, such as a full page, throws with the
                // request's URL.
                if (!int.TryParse(head[0], out int length))
                    throw new System.FormatException("not a partial update: " + Response.RequestMessage.RequestUri);
                pos += head[0].Length + head[1].Length + head[2].Length + 3;
                string content = delta.Substring(pos, length);
                pos += length + 1;
                if (head[1] == "updatePanel")
                {
                    Panels[head[2]] = content;
                    // Inputs inside the panel overwrite fields of the same name; fields outside
                    // the panel keep their values.
                    foreach (KeyValuePair<string, string> field in InputFields(content))
                        Fields[field.Key] = field.Value;
                }
                else if (head[1] == "hiddenField")
                    Fields[head[2]] = content;
                else if (head[1] == "dataItem")
                    DataItems[head[2]] = content;
            }
            return delta;
        }

        private HttpRequestMessage PostRequest(Dictionary<string, string> fields, string path)
        {
            // Copied so that the overrides do not change Fields itself.
            Dictionary<string, string> form = new Dictionary<string, string>(Fields);
            foreach (KeyValuePair<string, string> field in fields)
                form[field.Key] = field.Value;
            // The action is HTML-decoded (&amp; becomes &) and resolved against the current Url. A
            // page without a form gives an empty action, which resolves to the current Url.
            string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form[^>]* action=\"([^\"]*)\"").Groups[1].Value);
            // A given path replaces the form's action, as PostForm uses it for the export pages.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path != null ? m_BaseUrl + path : new System.Uri(new System.Uri(Url), action).ToString());
            request.Content = new FormUrlEncodedContent(form);
            return request;
        }

        // Signs in as admin and opens a section of a profile's report by its position in the contents tree
        public static Browser OpenSection(SiteFixture site, string profile, string position)
        {
            Browser browser = new Browser(site);
            browser.SignIn("admin", "admin123");
            browser.Get("ReportWebForm.aspx?id=" + profile);
            // The contents tree's postback argument is "sel|" followed by the node position.
            browser.PostBack("ctl00$mainContentPlaceHolder$contentsTreeView", "sel|" + position);
            return browser;
        }

        public string SignIn(string user, string password)
        {
            // Loads the login page first, so that Fields holds its hidden fields for the post.
            Get("login.aspx");
            return PostBack(new Dictionary<string, string>()
            {
                ["ctl00$mainContentPlaceHolder$userNameEdit"] = user,
                ["ctl00$mainContentPlaceHolder$passwordEdit"] = password,
                ["ctl00$mainContentPlaceHolder$LoginButton"] = "Login"
            });
        }

        // The hidden and text inputs of html
        public static Dictionary<string, string> InputFields(string html)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<input ([^>]*)>"))
            {
                // Inputs without a name, or of types other than hidden and text, are skipped. A
                // missing value attribute gives an empty string. Attributes are matched only in
                // double quotes.
                string name = Regex.Match(m.Groups[1].Value, "name=\"([^\"]*)\"").Groups[1].Value;
                if (name != "" && Regex.IsMatch(m.Groups[1].Value, "type=\"(hidden|text)\""))
                    fields[name] = WebUtility.HtmlDecode(Regex.Match(m.Groups[1].Value, "value=\"([^\"]*)\"").Groups[1].Value);
            }
            return fields;
        }

        // The total hits in the summary row of a report table
        public static int TotalHits(string html)
        {
            // With no summary row the match is empty and int.Parse throws FormatException.
            return int.Parse(Regex.Match(html, "TableSummaryRow\">\\s*<td[^>]*>Total</td><td[^>]*>(\\d+)</td>").Groups[1].Value);
        }

        public static string Text(string html, string id)
        {
            // The lazy match stops at the first "</", so the result is the text before the
            // element's first closing tag. It is null when the id is absent.
            Match m = Regex.Match(html, "id=\"" + Regex.Escape(id) + "\"[^>]*>(.*?)</", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
        }

        private string Send(HttpRequestMessage request)
        {
            Response = Client.SendAsync(request).Result;
            Url = Response.RequestMessage.RequestUri.ToString();
            Html = Response.Content.ReadAsStringAsync().Result;
            // Fields is replaced wholesale by the new page's inputs.
            Fields = InputFields(Html);
            return Html;
        }
    }
}
