using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Jaltavan.WebLogExpert
{ 
//-----------------------------------------------------------------------------
class SafeWLEReportHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private SafeWLEReportHandle()
        : base(true)
    {    
    }

    protected override bool ReleaseHandle()
    {
        return WLEReportDllMethods.CloseSession.Invoke(handle) == 0;
    }
}
}
