/*
 * Loads WLEReport.dll from the application's bin folder once, when the method table is first used.
 * Each named export is bound to a typed cdecl delegate held in a static read-only field. Engine
 * session handles close themselves through the bound CloseSession export when released. TakeString
 * turns an engine text buffer into a managed string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using Microsoft.Win32.SafeHandles;

namespace Jaltavan.WebLogExpert
{ 
//-----------------------------------------------------------------------------
class SafeWLEReportHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// The marshaller calls this private constructor when OpenSession fills its out parameter.
    /// </summary>
    private SafeWLEReportHandle()
        : base(true)
    {    
    }

    protected override bool ReleaseHandle()
    {
        // Release counts as successful only when the engine returns 0.
        return WLEReportDllMethods.CloseSession.Invoke(handle) == 0;
    }
}
//-----------------------------------------------------------------------------
// Exports of WLEReport.dll. Every function returns an engine error code (0 = OK); text results are
// UTF-8 buffers allocated by the engine and released with FreeBuffer.
static class WLEReportDllMethods
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int CloseSessionProc(IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FreeBufferProc(IntPtr buffer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int UserProc(string userName, string password, int mode, int refresh, out int result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int TextProc(string arg1, string arg2, int arg3, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int IntProc(out int result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OpenSessionProc(string sessionID, string profileID, string userName, int mode, out SafeWLEReportHandle session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SessionProc(SafeWLEReportHandle session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int DateRangeProc(SafeWLEReportHandle session, out double startDate, out double endDate, out int rangeType);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SessionTextProc(SafeWLEReportHandle session, int type, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ReportProc(SafeWLEReportHandle session, string fileName, string UID, string trackedItem,
                                   double startDate, double endDate, string state, out IntPtr result);

    /// <summary>
    /// Held in a static field so the module stays loaded for as long as the bound delegates may be
    /// called.
    /// </summary>
    private static SafeLibraryHandle m_Library;

    public static readonly CloseSessionProc CloseSession;
    public static readonly FreeBufferProc FreeBuffer;
    public static readonly UserProc ValidateUser;
    public static readonly UserProc UserExists;
    public static readonly TextProc GetProfileList;
    public static readonly TextProc GetProfileDisplayName;
    public static readonly TextProc GetDateFormat;
    public static readonly TextProc TranslateString;
    public static readonly TextProc TranslateName;
    public static readonly TextProc TranslateStringRaw;
    public static readonly TextProc CancelReports;
    public static readonly IntProc IsTranslated;
    public static readonly IntProc UpdateTranslation;
    public static readonly OpenSessionProc OpenSession;
    public static readonly SessionProc OpenDatabase;
    public static readonly SessionProc CloseDatabase;
    public static readonly DateRangeProc GetDateRange;
    public static readonly SessionTextProc GetTableList;
    public static readonly SessionTextProc GetAvailableFilters;
    public static readonly ReportProc CreateReport;
    public static readonly ReportProc ExportReport;

    /// <summary>
    /// A missing file or a missing export aborts this static constructor. After that the type
    /// cannot be used for the rest of the application domain, and every later access fails with a
    /// TypeInitializationException.
    /// </summary>
    static WLEReportDllMethods()
    {
        m_Library = SafeLibraryHandle.LoadLibrary(Path.Combine(HttpRuntime.BinDirectory, "WLEReport.dll"));
        // LoadLibrary reports failure with a null handle, which SafeHandleZeroOrMinusOneIsInvalid
        // treats as invalid.
        if (m_Library.IsInvalid)
            throw new DllNotFoundException("WLEReport.dll");

        CloseSession = Bind<CloseSessionProc>("CloseSession");
        FreeBuffer = Bind<FreeBufferProc>("FreeBuffer");
        ValidateUser = Bind<UserProc>("ValidateUser");
        UserExists = Bind<UserProc>("UserExists");
        GetProfileList = Bind<TextProc>("GetProfileList");
        GetProfileDisplayName = Bind<TextProc>("GetProfileDisplayName");
        GetDateFormat = Bind<TextProc>("GetDateFormat");
        TranslateString = Bind<TextProc>("TranslateString");
        TranslateName = Bind<TextProc>("TranslateName");
        TranslateStringRaw = Bind<TextProc>("TranslateStringRaw");
        CancelReports = Bind<TextProc>("CancelReports");
        IsTranslated = Bind<IntProc>("IsTranslated");
        UpdateTranslation = Bind<IntProc>("UpdateTranslation");
        OpenSession = Bind<OpenSessionProc>("OpenSession");
        OpenDatabase = Bind<SessionProc>("OpenDatabase");
        CloseDatabase = Bind<SessionProc>("CloseDatabase");
        GetDateRange = Bind<DateRangeProc>("GetDateRange");
        GetTableList = Bind<SessionTextProc>("GetTableList");
        GetAvailableFilters = Bind<SessionTextProc>("GetAvailableFilters");
        CreateReport = Bind<ReportProc>("CreateReport");
        ExportReport = Bind<ReportProc>("ExportReport");
    }

    /// <summary>
    /// Resolves one export by name and wraps it in a delegate of type T. T has to be one of the
    /// delegate types above, with a signature matching the export exactly.
    /// </summary>
    private static T Bind<T>(string name) where T : class
    {
        IntPtr proc = m_Library.GetProcAddress(name);
        if (proc == IntPtr.Zero)
            throw new EntryPointNotFoundException(name);
        return Marshal.GetDelegateForFunctionPointer(proc, typeof(T)) as T;
    }
//-----------------------------------------------------------------------------
    // Takes a text result of the engine, releasing its buffer
    public static string TakeString(IntPtr buffer)
    {
        // A null buffer means no text; it yields an empty string and FreeBuffer is not called.
        if (buffer == IntPtr.Zero)
            return "";
        int len = 0;
        // Counts bytes up to the terminating zero; for the bytes 'a', 'b', 0 the length is 2 and
        // the zero is not copied.
        while (Marshal.ReadByte(buffer, len) != 0)
            len++;
        byte[] bytes = new byte[len];
        Marshal.Copy(buffer, bytes, 0, len);
        // Freed only after the copy, since the memory belongs to the engine and must not be read
        // once released.
        FreeBuffer(buffer);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
}
