/*
 * Static helpers shared across the application. They cover path and URL string handling, number
 * parsing that falls back to 0, reversible escaping of arbitrary text into letter-and-digit HTML
 * IDs, and launching files or URLs through the shell. The rest covers Windows version and
 * data-folder lookup, ASP.NET postback and browser detection on the current request, and reading
 * key=value lines from INI-style text. Apart from the request-based helpers, which need
 * HttpContext.Current, the methods hold no state.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Security.Principal;

using System.Security.AccessControl;
using System.IO;

namespace Jaltavan.WebLogExpert
{
    static class Utils
    {
        /// <summary>
        /// Returns everything up to and including the last '\' or '/', e.g. "C:\logs\a.log" gives
        /// "C:\logs\"; returns "" when there is no separator.
        /// </summary>
        public static string ExtractFilePath(string st)
        {
            for (int i = st.Length - 1; i >= 0; i--)
            {
                if (st[i] == '\\' || st[i] == '/')
                    return st.Substring(0, i + 1);
            }

            return "";
        }
        /// <summary>
        /// Returns the text after the last separator, e.g. "a/b.txt" gives "b.txt"; the whole
        /// string comes back when there is none.
        /// </summary>
        public static string ExtractFileName(string st)
        {
            for (int i = st.Length - 1; i >= 0; i--)
            {
                if (st[i] == '\\' || st[i] == '/')
                {
                    st = st.Substring(i + 1);
                    break;
                }
            }

            return st;
        }
        /// <summary>
        /// Drops any query or fragment first, so "/img/x.PNG?v=1" gives "PNG"; case is kept, and ""
        /// is returned when no dot remains.
        /// </summary>
        public static string ExtractURLFileExt(string st)
        {
            int i = st.IndexOfAny(new char[] { '?', '#' });

            if (i >= 0)
                st = st.Substring(0, i);

            i = st.LastIndexOf('.');

            if (i >= 0)
                st = st.Substring(i + 1);
            else
                st = "";


            return st;
        }

        /// <summary>
        /// Any parse failure, including null, bad format or overflow, yields 0, so a real 0 cannot
        /// be told apart from an error.
        /// </summary>
        public static int StrToInt(string st)
        {
            try
            {
                return Int32.Parse(st);
            }
            catch
            {
                return 0;
            }
        }

        public static long StrToLong(string st)
        {
            try
            {
                return Int64.Parse(st);
            }
            catch
            {
                return 0;
            }
        }


        /// <summary>
        /// An empty string stays empty rather than becoming a lone backslash.
        /// </summary>
        public static string IncludeTrailingBackslash(string st)
        {
            int len = st.Length;
            if (len > 0 && st[len - 1] != '\\')
                st = st + '\\';

            return st;
        }

        public static string ExcludeTrailingBackslash(string st)
        {
            int len = st.Length;
            if (len > 0 && st[len - 1] == '\\')
                st = st.Substring(0, len - 1);

            return st;
        }

        public static string IncludeTrailingSlash(string st)
        {
            int len = st.Length;
            if (len > 0 && st[len - 1] != '/')
                st = st + '/';

            return st;
        }

        public static string ExcludeTrailingSlash(string st)
        {
            int len = st.Length;
            if (len > 0 && st[len - 1] == '/')
                st = st.Substring(0, len - 1);

            return st;
        }


        public static string Trim(string st)
        {
            if (String.IsNullOrEmpty(st))
                return "";

            return st.Trim();
        }

        /// <summary>
        /// Letters and digits pass through; every other char becomes "_" plus two hex digits, or
        /// "_u" plus four above 255, e.g. "a b" gives "a_20b". The underscore itself becomes "_5F",
        /// which keeps the encoding reversible.
        /// </summary>
        public static string StrToHTMLID(string st)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(st.Length * 2);
            for (int i = 0; i < st.Length; i++)
            {
                char c = st[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    sb.Append(c);
                }
                else
                {
                    string s = String.Format(c < 256 ? "_{0:X2}" : "_u{0:X4}", Convert.ToInt32(c));
                    sb.Append(s);
                }
            }
            return sb.ToString();
        }


        /// <summary>
        /// Only one alternative matches each time, so concatenating both groups yields the hex
        /// digits, e.g. "_20" becomes a space.
        /// </summary>
        public static string HTMLIDToStr(string st)
        {
            return System.Text.RegularExpressions.Regex.Replace(st, "_u([0-9A-F]{4})|_([0-9A-F]{2})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value + m.Groups[2].Value, 16)).ToString());
        }

        /// <summary>
        /// Uses the shell "Open" verb so files and URLs go to their associated program; any start
        /// failure returns false.
        /// </summary>
        public static bool OpenDocument(string fileName)
        {
            Process p = new Process();

            try
            {
                p.StartInfo.FileName = fileName;
                p.StartInfo.Verb = "Open";
                p.Start();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static bool OpenURL(string url)
        {
            url = url.TrimStart();
            if (!url.ToLowerInvariant().StartsWith("http://") && !url.ToLowerInvariant().StartsWith("https://"))
                url = "http://" + url;

            return OpenDocument(url);
        }

        /// <summary>
        /// Major version 6 or higher is taken as Vista or later.
        /// </summary>
        public static bool IsVistaOrLater()
        {
            return System.Environment.OSVersion.Version.Major >= 6;
        }

        public static Control GetPostBackControl(Page page)
        {
            Control control = null;


            // To get the ID of the control that caused the postback,
            // check the control that is returned by Request.Params.Get("__EVENTTARGET").
            //  For this, you must set the AutoPostBack property of the control to true.
            // If the event target is a Button control, this technique does not apply
            //  because the Button control manages its own postback.

            string ctrlname = page.Request.Params.Get("__EVENTTARGET");
            if (ctrlname != null && ctrlname != String.Empty)
            {
                control = page.FindControl(ctrlname);
            }
            // if __EVENTTARGET is null, the control is a button type and we need to iterate over the form collection to find it
            else
            {
                // With no event target, the first form key that resolves to a Button is taken;
                // null is returned when none does.
                foreach (string ctl in page.Request.Form)
                {
                    Control c = page.FindControl(ctl);
                    if (c is Button)
                    {
                        control = c;
                        break;
                    }
                }
            }

            return control;
        }

        public static bool IsWinVistaOrLater()
        {
            return System.Environment.OSVersion.Version.Major >= 6;
        }

        /// <summary>
        /// Builds a data folder path ending in '\'. Below Windows version 6, it reads the "Path"
        /// value under HKLM\Software\appName and falls back to the executing assembly's folder.
        /// Otherwise it uses CommonApplicationData\appName. In both cases dirName is appended when
        /// it is not blank, e.g. "...\appName\Logs\".
        /// </summary>
        public static string GetAppDataRelativePath(string appName, string dirName)
        {
            if (!IsWinVistaOrLater())
            {
                RegistryKey myRegKey = Registry.LocalMachine.OpenSubKey("Software\\" + appName);
                string path = String.Empty;
                if (myRegKey != null)
                {
                    path = (String)myRegKey.GetValue("Path");
                }
                if (String.IsNullOrWhiteSpace(path))
                {
                    path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                if (!String.IsNullOrWhiteSpace(dirName))
                {
                    return Utils.IncludeTrailingBackslash(path) + dirName + "\\";
                }
                else
                {
                    return Utils.IncludeTrailingBackslash(path);

                }
            }

            String dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            if (!String.IsNullOrWhiteSpace(dirName))
            {
                return Utils.IncludeTrailingBackslash(dir) + appName + "\\" + dirName + "\\";
            }
            else
            {
                return Utils.IncludeTrailingBackslash(dir) + appName + "\\";
            }
        }

        /// <summary>
        /// Relies on ASP.NET's browser capabilities reporting exactly "Opera".
        /// </summary>
        public static bool IsOpera()
        {
            System.Web.HttpBrowserCapabilities browser = HttpContext.Current.Request.Browser;
            return browser.Browser == "Opera";
        }

        /// <summary>
        /// A null user agent counts as not mobile; otherwise the check is a case-insensitive
        /// substring match against known phone and tablet markers.
        /// </summary>
        public static bool IsMobileBrowser()
        {
            if (HttpContext.Current.Request.UserAgent == null)
                return false;

            string st = HttpContext.Current.Request.UserAgent.ToLower();

            return st.Contains("(ipad") ||
                   st.Contains("(iphone") ||
                   st.Contains("(ipod") ||
                   st.Contains("android") ||
                   st.Contains("blackberry") ||
                   st.Contains("windows phone") ||
                   st.Contains("windows ce") ||
                   st.Contains("webos");
        }

        /// <summary>
        /// The added newlines let the first and last lines match like the others, and the first
        /// occurrence wins. For "a=1\nb=22", name "b": "\nb=" is found at 4, p moves past it to 7,
        /// the next newline is at 9, and "22" is parsed; a missing key gives 0.
        /// </summary>
        public static long GetIntValueFromIniConfig(string st, string name)
        {
            st = "\n" + st + "\n";
            int p = st.IndexOf("\n" + name + "=");
            if (p != -1)
            {
                p += name.Length + 2;
                int i = st.IndexOf('\n', p);
                if (i != -1)
                    return StrToLong(st.Substring(p, i - p));
                else
                    return 0;
            }
            else
                return 0;
        }
        
        /// <summary>
        /// Same lookup as the integer version, returning the raw text after '=' up to the newline,
        /// or "" when the key is absent.
        /// </summary>
        public static string GetStringValueFromIniConfig(string st, string name)
        {
            st = "\n" + st + "\n";
            int p = st.IndexOf("\n" + name + "=");
            if (p != -1)
            {
                p += name.Length + 2;
                int i = st.IndexOf('\n', p);
                if (i != -1)
                    return st.Substring(p, i - p);
                else
                    return "";
            }
            else
                return "";

        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and line breaks are
        /// not doubled again.
        /// </summary>
        public static string JavaScriptEncode(string st)
        {
            return st.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
