/*
 * Serves a PDF or CSV export of a report. It restores the report state posted with the form, fills
 * in filters and chart mode, has the engine write the export to a temp file, and streams that file
 * back as an attachment. Profile and format come from the query string built by the filter bar's
 * export script. Any failure shows a translated message on the page instead of a file.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Jaltavan.WebLogExpert;
using System.IO;
using System.Web.Security;

namespace Jaltavan.WLEWebApp
{
//-----------------------------------------------------------------------------
public class ReportExport : System.Web.UI.Page
{
    protected HtmlForm reportExportForm;
    protected Panel fullErrorPanel;
    protected Label fullErrorLabel;

//-----------------------------------------------------------------------------
    protected void Page_Load(object sender, EventArgs e)
    {
        string profileID = Request.QueryString["id"];
        string reportType = Request.QueryString["type"];
        // Any other value, including a missing one, stops here, so only pdf or csv ever reaches
        // the file name and content type.
        if (reportType != "pdf" && reportType != "csv")
        {
            fullErrorLabel.Text = Server.HtmlEncode("Incorrect export type");
            return;
        }

        WLEReportException.ErrorCode eError;
        string stFileName = ExportReport(profileID, reportType, out eError);
        // An empty result means ExportReport failed, and eError holds the reason.
        if (!String.IsNullOrEmpty(stFileName))
        {
            try
            {
                Response.Clear();
                Response.ContentType = reportType == "pdf" ? "application/pdf" : "text/csv";
                Response.AppendHeader("Content-Disposition", "attachment; filename=Report." + reportType);
                Response.AppendHeader("Content-Length", new FileInfo(stFileName).Length.ToString());
                Response.TransmitFile(stFileName);
                Response.Flush();
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch
            {
                // Any failure while sending, such as a missing file when its length is read, is
                // shown as a generic internal error.
                ShowError(WLEReportException.ErrorCode.AnotherError);
            }
        }
        else
            ShowError(eError);
    }
//-----------------------------------------------------------------------------
    protected void ShowError(WLEReportException.ErrorCode errorCode)
    {
        // Maps an engine error code to a translated message, with the English text as fallback for
        // each name. Missing-profile and access errors share one message, and any code without its
        // own case, AnotherError included, gets the internal-error text. The text is HTML-encoded
        // before it goes into the label.
        string stError = "";
        switch (errorCode)
        {
            case WLEReportException.ErrorCode.DBLocked:
                stError = WLEReporter.TranslateName("errDBLocked", "Cannot export the report as the report database is being updated. Please export the report later.");
                break;
            case WLEReportException.ErrorCode.DBCorrupted:
                stError = WLEReporter.TranslateName("errDBCorrupted", "Cannot export the report: profile database is corrupted.");
                break;
            case WLEReportException.ErrorCode.OutOfMemory:
                stError = WLEReporter.TranslateName("errOutOfMemory", "Too much memory is required to export the report. Please select a smaller date range.");
                break;
            case WLEReportException.ErrorCode.FileNotFound:
            case WLEReportException.ErrorCode.AccessViolation:
                stError = WLEReporter.TranslateName("errProfileNotFound", "Cannot export the report: no information available for this profile or you do not have rights to access it.");
                break;
            case WLEReportException.ErrorCode.Timeout:
                stError = WLEReporter.TranslateName("errTimeout", "Operation timed out. You can try to select a smaller date range, remove filters (if used) or export the report at a later time.");
                break;
            default:
                stError = WLEReporter.TranslateName("errInternal", "Cannot export the report: internal error.");
                break;
        }
        fullErrorLabel.Text = Server.HtmlEncode(stError);
    }
//-----------------------------------------------------------------------------
    private string ExportReport(string profileID, string exportType, out WLEReportException.ErrorCode errorCode)
    {
        errorCode = WLEReportException.ErrorCode.OK;
        
        WLEReporter reporter = null;
        string stPrintFileName = "";

        try
        {
            // Missing or unreadable posted state ends the export with AnotherError before the
            // engine is touched.
            ReportState rsState = ReportState.CreateFromString(Request.Form["__ExportState"]);
            if (rsState == null)
            {
                errorCode = WLEReportException.ErrorCode.AnotherError;
                return null;
            }
            // Read from the filter bar's posted hidden field by its full client name. If that
            // field is not found, the value is empty and the session copy for this profile is
            // used.
            rsState.Filters = Request.Form["ctl00$mainContentPlaceHolder$reportFilterControl$FilterControl_IniValueField"];
            if (String.IsNullOrEmpty(rsState.Filters))
                rsState.Filters = WLESession.GetFilters(profileID);
            // The chart mode is stored inside the filter settings text and is copied to the "*"
            // item, which GetItem creates when absent.
            rsState.GetItem("*").ActivityChartMode = Utils.GetStringValueFromIniConfig(rsState.Filters, "ChartMode");

            // The database must be open before ExportReport; the finally block closes and disposes
            // the reporter whether or not the export succeeded.
            reporter = new WLEReporter("", profileID, HttpContext.Current.User.Identity.Name,
                                       WLEReporter.GetAuthenticationMode(HttpContext.Current.User));
            reporter.OpenDatabase();
        
            // Writes into the TempFiles folder under a unique name from GetTempDataFileName;
            // ClearTempFiles later removes it by age.
            stPrintFileName = Server.MapPath("~/" + WLESession.TempFilesDir + "/" + WLESession.GetTempDataFileName("Report", exportType));
            reporter.ExportReport(stPrintFileName, rsState.SelectedUID, rsState.SelectedTrackedItem,
                                                   rsState.StartDate, rsState.EndDate, 
                                                   rsState.ToReporterStateString());
        }
        catch (WLEReportException ex)
        {
            // Only engine exceptions become an error code; any other exception leaves this method
            // after the finally block.
            errorCode = ex.Code;
        }
        finally
        {
            if (reporter != null)
            {
                reporter.CloseDatabase();
                reporter.Dispose();
                reporter = null;
            }
        }
        // After any engine error, null is returned even if a file name had already been built.
        if (errorCode != WLEReportException.ErrorCode.OK)
            return null;
        return stPrintFileName;
    }
}
}
