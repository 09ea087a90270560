/*
 * Turns the report engine's integer return codes into exceptions. Check returns quietly on zero
 * (OK) and otherwise throws with the matching ErrorCode, or with AnotherError for a number the
 * enum does not define.
 */
using System;

namespace Jaltavan.WebLogExpert
{
//-----------------------------------------------------------------------------
public class WLEReportException : Exception
{
    public enum ErrorCode { OK, DBLocked, DBCorrupted, OutOfMemory, FileNotFound, AccessViolation, Timeout, AnotherError }

    private ErrorCode m_Code;

//-----------------------------------------------------------------------------
    public WLEReportException(ErrorCode code)
        : base("WLEReport error: " + code.ToString())
    {
        m_Code = code;
    }
//-----------------------------------------------------------------------------
    public ErrorCode Code { get { return m_Code; } }
//-----------------------------------------------------------------------------
    // Throws the exception for an engine return code
    public static void Check(int code)
    {
        // The int is cast only when the enum defines it. For example, 2 becomes DBCorrupted, while
        // 42 or -1 become AnotherError.
        if (code != (int)ErrorCode.OK)
            throw new WLEReportException(Enum.IsDefined(typeof(ErrorCode), code) ? (ErrorCode)code : ErrorCode.AnotherError);
    }
}
}
