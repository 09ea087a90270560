/*
 * Keeps per-user web state in the ASP.NET session: a sorted profile list, the date format and
 * first weekday, a temp file counter, chart flags and recent filter strings per profile. Readers
 * take the session value when it exists and has the expected type, and otherwise fall back to a
 * default or to the engine. The profile list and the date settings are written back so later
 * requests skip the engine. GetTempDataFileName names files in the TempFiles folder and
 * ClearTempFiles removes them by age. GetFilters and SetFilters together keep a short
 * least-recently-used list keyed by profile ID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web;
using System.IO;
using System.Web.Security;
using Jaltavan.WebLogExpert;
using System.Web.Compilation;
using System.Security.Principal;

namespace Jaltavan.WLEWebApp
{
//-----------------------------------------------------------------------------
public class WLESession
{
    /// <summary>
    /// Serializable so the list can live in session state; CompareTo orders by display name only,
    /// which is what the Sort in GetProfileList relies on.
    /// </summary>
    [Serializable]
    public struct ProfileListItem : IComparable<ProfileListItem>
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public int CompareTo(ProfileListItem item)
        {
            return DisplayName.CompareTo(item.DisplayName);
        }
    }

    /// <summary>
    /// One filter string for one profile, held in the session list shared by GetFilters and
    /// SetFilters.
    /// </summary>
    private struct FilterStruct
    {
        public string profileID;
        public string filters;
        public FilterStruct(string profileID, string filters)
        {
            this.profileID = profileID;
            this.filters = filters;
        }
    }

//-----------------------------------------------------------------------------
    public static List<ProfileListItem> GetProfileList(bool refresh)
    {
        List<ProfileListItem> profiles = null;
        // The cached list is used unless refresh is set; an entry of another type counts as a miss
        // and is rebuilt.
        if (!refresh && HttpContext.Current.Session["ProfileList"] != null)
        {
            try { profiles = (List<ProfileListItem>)HttpContext.Current.Session["ProfileList"]; }
            catch { profiles = null; }
        }
        if (profiles != null)
            return profiles;

        List<WLEReporter.ProfileInfo> list = new List<WLEReporter.ProfileInfo>();
        // If the engine call fails, an empty list is returned without being cached, so the next
        // call asks the engine again.
        try
        {
            WLEReporter.GetProfileList(list, HttpContext.Current.User.Identity.Name, 
                                       WLEReporter.GetAuthenticationMode(HttpContext.Current.User));
        }
        catch { return new List<ProfileListItem>(); }
        profiles = new List<ProfileListItem>();
        foreach (WLEReporter.ProfileInfo pi in list)
            profiles.Add(new ProfileListItem() { ID = pi.ID, DisplayName = pi.DisplayName });
        // Sorting before caching means every later cached read is already in display-name order.
        profiles.Sort();

        HttpContext.Current.Session["ProfileList"] = profiles;
        return profiles;
    }
//-----------------------------------------------------------------------------
    protected static void GetFullDateFormat(out string dateFormat, out int firstDayOfWeek)
    {
        // Ends up true only when both session keys hold values of the right type; otherwise the
        // engine is asked and both keys are rewritten.
        bool useCachedValue = false;
        dateFormat = "";
        firstDayOfWeek = 0;
        if (HttpContext.Current.Session["DateFormat"] != null)
        {
            try
            {
                dateFormat = ((string)HttpContext.Current.Session["DateFormat"]);
                useCachedValue = true;
            }
            catch { }
        }
        if (HttpContext.Current.Session["FirstDayOfWeek"] != null)
        {
            try { firstDayOfWeek = ((int)HttpContext.Current.Session["FirstDayOfWeek"]); }
            catch { useCachedValue = false; }
        }
        else
            useCachedValue = false;

        // ensure the returned value is valid
        if (String.IsNullOrWhiteSpace(dateFormat))
            dateFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
        // Only 0 and 1 are accepted as first weekday; any other value becomes 0.
        if (firstDayOfWeek != 0 && firstDayOfWeek != 1)
            firstDayOfWeek = 0;

        if (!useCachedValue)
        {
            // An engine failure is ignored, and the checks below still replace an empty format
            // with the current culture's short date pattern.
            try { WLEReporter.GetDateFormat(out dateFormat, out firstDayOfWeek); }
            catch { }
            if (String.IsNullOrWhiteSpace(dateFormat))
                dateFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
            if (firstDayOfWeek != 0 && firstDayOfWeek != 1)
                firstDayOfWeek = 0;
            // the returned value is good, cache it
            HttpContext.Current.Session["DateFormat"] = dateFormat;
            // Both keys are written together, so the next call can take the cached path.
            HttpContext.Current.Session["FirstDayOfWeek"] = firstDayOfWeek;
        }
    }
//-----------------------------------------------------------------------------
    public static string GetDateFormat()
    {
        string dateFormat;
        int firstDayOfWeek;
        // GetDateFormat and GetFirstDayOfWeek both run the full lookup, so reading either one
        // fills the cache for both.
        GetFullDateFormat(out dateFormat, out firstDayOfWeek);
        return dateFormat;
    }
//-----------------------------------------------------------------------------
    public static int GetFirstDayOfWeek()
    {
        string dateFormat;
        int firstDayOfWeek;
        GetFullDateFormat(out dateFormat, out firstDayOfWeek);
        return firstDayOfWeek;
    }
//-----------------------------------------------------------------------------
    public static string TempFilesDir
    {
        // A folder relative to the application root; callers prefix "~/" and map it with
        // Server.MapPath.
        get { return "TempFiles"; }
    }
//-----------------------------------------------------------------------------
    public static void ClearTempFiles()
    {
        try
        {
            // Creates the folder when it is missing, so the file-existence probes in
            // GetTempDataFileName and later writes have a place to go.
            DirectoryInfo dirInfo = new DirectoryInfo(HttpContext.Current.Server.MapPath("~/" + TempFilesDir + "/"));
            if (!dirInfo.Exists)
                dirInfo.Create();

            FileInfo[] files = dirInfo.GetFiles();
            string ext;
            foreach (FileInfo fi in files)
            {
                ext = fi.Extension.ToLower();
                // Only png, xml, pdf and csv files are removed, and only once they are unmodified
                // for over 10 minutes or were created over 20 minutes ago.
                if (ext == ".png" || ext == ".xml" || ext == ".pdf" || ext == ".csv")
                    if ((DateTime.Now - fi.LastWriteTime) > new TimeSpan(0, 10, 0) ||
                        (DateTime.Now - fi.CreationTime) > new TimeSpan(0, 20, 0))
                    {
                        // A file that cannot be deleted, for example one still open, is skipped
                        // and the rest are still checked; the outer catch ignores folder errors.
                        try { fi.Delete(); }
                        catch { }
                    }
            }
        }
        catch { }
    }
//-----------------------------------------------------------------------------
    public static string GetTempDataFileName(string stPrefix, string stExt = "xml")
    {
        // Starts from the last number stored in this session, or 0 when there is none.
        int iLastTempFileID = 0;
        if (HttpContext.Current.Session["TempDataFileID"] != null)
        {
            try { iLastTempFileID = (int)(HttpContext.Current.Session["TempDataFileID"]); }
            catch { }
        }
        // Wraps the counter into 1..1000 before probing: a stored 42 gives 43, and a stored 1000
        // gives 1.
        iLastTempFileID = iLastTempFileID % 1000 + 1;
        StringBuilder builder = new StringBuilder();
        char c;
        string stSessionID = HttpContext.Current.Session.SessionID;
        // Keeps only ASCII letters and digits of the session ID, capped at 64, so the name carries
        // no path or special characters and differs between sessions.
        for (int i = 0; i < stSessionID.Length; i++)
        {
            c = stSessionID[i];
            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
            {
                builder.Append(c);
                if (builder.Length >= 64) // 64 is just to protect against too long file names from stSessionID
                    break;
            }
        }
        stPrefix = stPrefix + "_" + builder.ToString() + "_";

        string stTempDir = HttpContext.Current.Server.MapPath("~/" + TempFilesDir + "/");
        // Skips numbers whose file already exists, so the number can pass 1000. With prefix
        // Report, session ID abc and number 43 the result is Report_abc_000043.pdf.
        while (File.Exists(Path.Combine(stTempDir, stPrefix + String.Format("{0:D6}",iLastTempFileID) + "." + stExt)))
            iLastTempFileID++;

        // Stores the number actually used, so the next call starts just after it.
        HttpContext.Current.Session["TempDataFileID"] = iLastTempFileID;
        return stPrefix + String.Format("{0:D6}", iLastTempFileID) + "." + stExt;
    }
//-----------------------------------------------------------------------------
    public static void EnableFlashCharts(bool bEnabled, bool bFallback = false)
    {
        // Both flags are overwritten on each call, so leaving out bFallback turns fallback off.
        HttpContext.Current.Session["FlashCharts"] = bEnabled;
        HttpContext.Current.Session["FlashChartsFallback"] = bFallback;
    }
//-----------------------------------------------------------------------------
    public static bool AreFlashChartsEnabled()
    {
        // With no stored flag, charts count as enabled.
        bool bEnabled = true;
        if (HttpContext.Current.Session["FlashCharts"] != null)
        {
            try { bEnabled = (bool)(HttpContext.Current.Session["FlashCharts"]); }
            catch { }
        }
        return bEnabled;
    }
//-----------------------------------------------------------------------------
    public static bool IsFlashChartsFallbackEnabled()
    {
        // Also defaults to true when unset, unlike the false default of EnableFlashCharts'
        // parameter.
        bool bEnabled = true;
        if (HttpContext.Current.Session["FlashChartsFallback"] != null)
        {
            try { bEnabled = (bool)(HttpContext.Current.Session["FlashChartsFallback"]); }
            catch { }
        }
        return bEnabled;
    }
//-----------------------------------------------------------------------------
    public static string GetFilters(string profileID)
    {
        List<FilterStruct> filtersList = null;
        bool useCachedValue = false;
        if (HttpContext.Current.Session["FiltersList"] != null)
        {
            try
            {
                filtersList = (List<FilterStruct>)(HttpContext.Current.Session["FiltersList"]);
                useCachedValue = true;
            }
            catch { }
        }

        // With no list in session, no profile has filters and the empty string is returned.
        if (!useCachedValue)
            return string.Empty;

        for (int i = 0; i < filtersList.Count; i++)
            if (filtersList[i].profileID == profileID)
            {
                // Moves the match to the end of the list, marking it most recently used, so the
                // removal at index 0 in SetFilters drops the least recently used profile.
                FilterStruct fp = filtersList[i];
                filtersList.RemoveAt(i);
                filtersList.Add(fp);
                return fp.filters;
            }

        return string.Empty;
    }
//-----------------------------------------------------------------------------
    public static void SetFilters(string profileID, string filters)
    {
        List<FilterStruct> filtersList = null;
        bool useCachedValue = false;
        if (HttpContext.Current.Session["FiltersList"] != null)
        {
            try
            {
                filtersList = (List<FilterStruct>)(HttpContext.Current.Session["FiltersList"]);
                useCachedValue = true;
            }
            catch { }
        }
        if (!useCachedValue)
            filtersList = new List<FilterStruct>();

        // An older entry for the same profile is removed first, so each profile appears at most
        // once and its new value goes to the end.
        for (int i = 0; i < filtersList.Count; i++)
        if (filtersList[i].profileID == profileID)
        {
            filtersList.RemoveAt(i);
            break;
        }

        // The size check comes before the add, so the list holds at most 16 entries: with 16
        // present and a new profile, the oldest is dropped to 15 and the add makes 16.
        if (filtersList.Count > 15) // remove the oldest value
            filtersList.RemoveAt(0);

        filtersList.Add(new FilterStruct(profileID, filters));
        HttpContext.Current.Session["FiltersList"] = filtersList;
    }
}
}
