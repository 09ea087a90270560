/*
 * Binds the site to the native report engine. The constructor opens an engine session handle that
 * the instance methods pass on every call, and Dispose releases it. OpenDatabase must run before
 * StartDate, EndDate and RangeType hold anything but defaults. Every engine call returns an int
 * that WLEReportException.Check turns into an exception, and text answers arrive as native
 * pointers read through TakeString. The answers are then parsed, either as tab-separated lines
 * (tables, profiles) or as \x1e/\x1f records (report commands). Static members reach the engine
 * without a session, for users, profiles, date format and translation.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Jaltavan.WebLogExpert
{
//-----------------------------------------------------------------------------
// The site's binding to the report engine, WLEReport.dll: one instance is one engine session on a profile
public class WLEReporter : IDisposable
{
    /// <summary>
    /// These enums reach the engine as their ordinal ints, as in (int)mode, so reordering members
    /// changes the numbers the engine receives.
    /// </summary>
    public enum ServerAuthenticationMode { Form, Windows }
    public enum TableType { Regular }
    /// <summary>
    /// RangeType is cast back from the engine's int in OpenDatabase, so the order must match the
    /// engine's numbering.
    /// </summary>
    public enum DateRangeType { All, LastDay, Last7Days, LastWeek, Last30Days, LastMonth }
    public enum ReportStyle { Classic, Wide }
    public enum ChartMode { Flash, HTML5 }
    public enum ChartType { Line, MultiLine, Bar, Pie, HorizBar, Map }
    public enum ChartAxisType { Usual, Auto, Date, Week, Month, Year }
    public enum ChartTruncateType { Default, Left, Right }
    /// <summary>
    /// CreateReport maps each command by its name through Enum.Parse. The names must therefore
    /// spell the engine's command text exactly, and an unknown name throws ArgumentException.
    /// </summary>
    public enum ReportCommand
    {
        UID, SectionTitle, ChartMode, ReportStyle, DashboardMode, RawDataAvailable,
        TableBegin, TableTitle, TableColumnCount, TableWidths, TableSortingInfo, TablePagingInfo, TableInlineChartInfo,
        TableTitleRow, TableRow1, TableRow2, TableSummaryRow, TableSolidRow, TableEnd,
        ChartBegin, ChartTitle, ChartType, ChartInfo, Chart3D, ChartXAxisName, ChartYAxisName, ChartXAxisType,
        ChartShowLegend, ChartVertXLabels, ChartTruncateType, ChartDateFormat, ChartDecimalSep, ChartThousandSep,
        ChartSeriesBegin, ChartSeriesName, ChartSeriesColor,
        ChartPointBegin, ChartPointX, ChartPointY, ChartPointText, ChartPointColor, ChartPointEnd, ChartEnd
    }

    public class ProfileInfo
    {
        public string ID;
        public string DisplayName;
    }

    /// <summary>
    /// Filled by GetTableList from one tab-separated line, whose first three fields are, in order,
    /// category, section and UID.
    /// </summary>
    public class TableInfo
    {
        public string category;
        public string section;
        public string UID;
    }

    public class ReportCommandInfo
    {
        public ReportCommand command;
        public string value;
    }

    /// <summary>
    /// Set through OpenSession's out parameter and null after Dispose.
    /// </summary>
    private SafeWLEReportHandle m_Session;
    /// <summary>
    /// These dates stay at DateTime.MinValue, and m_RangeType at All, until OpenDatabase reads the
    /// engine's range.
    /// </summary>
    private DateTime m_StartDate;
    private DateTime m_EndDate;
    private DateRangeType m_RangeType;

//-----------------------------------------------------------------------------
    public WLEReporter(string sessionID, string profileID, string userName, ServerAuthenticationMode mode)
    {
        // A nonzero code throws here, so the constructor returns only when the engine accepted the
        // session.
        WLEReportException.Check(WLEReportDllMethods.OpenSession(sessionID, profileID, userName, (int)mode, out m_Session));
    }
//-----------------------------------------------------------------------------
    public void Dispose()
    {
        // A second Dispose finds null and does nothing.
        if (m_Session != null)
            m_Session.Dispose();
        m_Session = null;
    }
//-----------------------------------------------------------------------------
    public DateTime StartDate { get { return m_StartDate; } }
//-----------------------------------------------------------------------------
    public DateTime EndDate { get { return m_EndDate; } }
//-----------------------------------------------------------------------------
    public DateRangeType RangeType { get { return m_RangeType; } }
//-----------------------------------------------------------------------------
    public void OpenDatabase()
    {
        WLEReportException.Check(WLEReportDllMethods.OpenDatabase(m_Session));
        double start, end;
        int rangeType;
        // Must follow OpenDatabase, because the range comes from the opened database.
        WLEReportException.Check(WLEReportDllMethods.GetDateRange(m_Session, out start, out end, out rangeType));
        // The engine passes dates as OLE Automation doubles: the whole part counts days and the
        // fraction is the time of day, so a fraction of .5 is noon.
        m_StartDate = DateTime.FromOADate(start);
        m_EndDate = DateTime.FromOADate(end);
        // The cast is unchecked, so an engine number outside the enum is kept as an undefined
        // value rather than rejected.
        m_RangeType = (DateRangeType)rangeType;
    }
//-----------------------------------------------------------------------------
    public void CloseDatabase()
    {
        // The engine's return code is not checked, so closing never throws through Check. A
        // disposed or already closed handle skips the call.
        if (m_Session != null && !m_Session.IsClosed)
            WLEReportDllMethods.CloseDatabase(m_Session);
    }
//-----------------------------------------------------------------------------
    public void GetTableList(List<TableInfo> list, TableType type)
    {
        IntPtr result;
        WLEReportException.Check(WLEReportDllMethods.GetTableList(m_Session, (int)type, out result));
        // Lines with fewer than three tab fields are dropped, and fields after the third are
        // ignored.
        foreach (string[] fields in SplitLines(WLEReportDllMethods.TakeString(result), 3))
            list.Add(new TableInfo() { category = fields[0], section = fields[1], UID = fields[2] });
    }
//-----------------------------------------------------------------------------
    public string GetAvailableFilters()
    {
        IntPtr result;
        WLEReportException.Check(WLEReportDllMethods.GetAvailableFilters(m_Session, 0, out result));
        return WLEReportDllMethods.TakeString(result);
    }
//-----------------------------------------------------------------------------
    // The engine answers with records "<command>\x1f<value>" separated by \x1e
    public void CreateReport(List<ReportCommandInfo> list, string UID, string trackedItem, DateTime startDate, DateTime endDate, string state)
    {
        IntPtr result;
        // A null file name makes this a report returned as text, whereas ExportReport passes a
        // file. Both convert the dates back to OLE Automation doubles.
        WLEReportException.Check(WLEReportDllMethods.CreateReport(m_Session, null, UID, trackedItem,
                                                                   startDate.ToOADate(), endDate.ToOADate(), state, out result));
        // RemoveEmptyEntries drops the empty piece after a trailing \x1e, so it adds no command.
        foreach (string record in WLEReportDllMethods.TakeString(result).Split(new char[] { '\x1e' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The split happens at the first \x1f only, so a value may contain further \x1f
            // characters. For example, "TableTitle\x1fHits" gives command TableTitle and value
            // "Hits". A record without \x1f makes i equal -1, and Substring then throws
            // ArgumentOutOfRangeException.
            int i = record.IndexOf('\x1f');
            list.Add(new ReportCommandInfo() { command = (ReportCommand)Enum.Parse(typeof(ReportCommand), record.Substring(0, i)),
                                               value = record.Substring(i + 1) });
        }
    }
//-----------------------------------------------------------------------------
    public void ExportReport(string fileName, string UID, string trackedItem, DateTime startDate, DateTime endDate, string state)
    {
        IntPtr result;
        WLEReportException.Check(WLEReportDllMethods.ExportReport(m_Session, fileName, UID, trackedItem,
                                                                   startDate.ToOADate(), endDate.ToOADate(), state, out result));
        // The returned text is read and discarded; only the return code and the written file
        // matter.
        WLEReportDllMethods.TakeString(result);
    }
//-----------------------------------------------------------------------------
    private static List<string[]> SplitLines(string text, int fieldCount)
    {
        List<string[]> lines = new List<string[]>();
        foreach (string line in text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] fields = line.Split('\t');
            if (fields.Length >= fieldCount)
                lines.Add(fields);
        }
        return lines;
    }
//-----------------------------------------------------------------------------
    private static string CallText(WLEReportDllMethods.TextProc proc, string arg1, string arg2, int arg3)
    {
        IntPtr result;
        WLEReportException.Check(proc(arg1, arg2, arg3, out result));
        return WLEReportDllMethods.TakeString(result);
    }
//-----------------------------------------------------------------------------
    public static ServerAuthenticationMode GetAuthenticationMode(IPrincipal user)
    {
        // A null user, or an identity of any type other than WindowsIdentity (such as a forms
        // identity), gives Form.
        return user != null && user.Identity is WindowsIdentity ? ServerAuthenticationMode.Windows : ServerAuthenticationMode.Form;
    }
//-----------------------------------------------------------------------------
    public static bool ValidateUser(string userName, string password, ServerAuthenticationMode mode)
    {
        int valid;
        WLEReportException.Check(WLEReportDllMethods.ValidateUser(userName, password, (int)mode, 1, out valid));
        // The engine answers through an int flag: any nonzero value means valid.
        return valid != 0;
    }
//-----------------------------------------------------------------------------
    public static bool UserExists(string userName, ServerAuthenticationMode mode, bool refresh)
    {
        int exists;
        // The bool is sent as 1 or 0, and any nonzero answer means the user exists.
        WLEReportException.Check(WLEReportDllMethods.UserExists(userName, null, (int)mode, refresh ? 1 : 0, out exists));
        return exists != 0;
    }
//-----------------------------------------------------------------------------
    public static void GetProfileList(List<ProfileInfo> list, string userName, ServerAuthenticationMode mode)
    {
        // Each profile line carries the ID and display name in its first two tab fields.
        foreach (string[] fields in SplitLines(CallText(WLEReportDllMethods.GetProfileList, userName, null, (int)mode), 2))
            list.Add(new ProfileInfo() { ID = fields[0], DisplayName = fields[1] });
    }
//-----------------------------------------------------------------------------
    public static string GetProfileDisplayName(string profileID)
    {
        return CallText(WLEReportDllMethods.GetProfileDisplayName, profileID, null, 0);
    }
//-----------------------------------------------------------------------------
    public static void GetDateFormat(out string dateFormat, out int firstDayOfWeek)
    {
        // The first line is the format; the second, if present, holds the first day of the week,
        // and 0 is used when it is missing.
        string[] lines = CallText(WLEReportDllMethods.GetDateFormat, null, null, 0).Split('\n');
        dateFormat = lines[0];
        firstDayOfWeek = lines.Length > 1 ? Utils.StrToInt(lines[1]) : 0;
    }
//-----------------------------------------------------------------------------
    public static void CancelReports(string sessionID)
    {
        // The answer text is ignored; only a failing code surfaces, as an exception.
        CallText(WLEReportDllMethods.CancelReports, sessionID, null, 0);
    }
//-----------------------------------------------------------------------------
    public static string TranslateString(string st)
    {
        return CallText(WLEReportDllMethods.TranslateString, st, null, 0);
    }
//-----------------------------------------------------------------------------
    public static string TranslateName(string name, string defaultValue)
    {
        return CallText(WLEReportDllMethods.TranslateName, name, defaultValue, 0);
    }
//-----------------------------------------------------------------------------
    // A string of a named section of the language file; an empty string where it has none and emptyIfMissing is set
    public static string TranslateStringRaw(string section, string name, bool emptyIfMissing)
    {
        // The bool is sent to the engine as 1 or 0.
        return CallText(WLEReportDllMethods.TranslateStringRaw, section, name, emptyIfMissing ? 1 : 0);
    }
//-----------------------------------------------------------------------------
    public static bool IsTranslated()
    {
        int translated;
        WLEReportException.Check(WLEReportDllMethods.IsTranslated(out translated));
        return translated != 0;
    }
//-----------------------------------------------------------------------------
    public static void UpdateTranslation()
    {
        int dummy;
        // The out value is not used; only the return code is checked.
        WLEReportException.Check(WLEReportDllMethods.UpdateTranslation(out dummy));
    }
}
}
