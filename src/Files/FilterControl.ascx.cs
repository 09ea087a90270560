/*
 * Builds and registers the client side of a report filter bar: a stylesheet link in the page
 * header, a script include, and a startup script that initialises the bar. The startup script
 * receives the filter criteria, the postback and export callbacks, the chart-mode flag and a
 * translation table. The host page sets the public properties before PreRender, because
 * RegisterScriptsAndCSS reads them there. Saved filters live in a hidden field, so they are posted
 * with every form submit.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp
{
//-----------------------------------------------------------------------------
public class FilterControl : UserControl
{
    /// <summary>
    /// Backs SavedFilters. Because it is a posted hidden field, ReportExport can read the filters
    /// from the form data by this field's full client name.
    /// </summary>
    protected HiddenField FilterControl_IniValueField;
    protected HtmlGenericControl mainDiv;

    private bool m_bDashboardPage;
    /// <summary>
    /// Written into the startup script as is, as the value of a script variable, so it must already
    /// be a valid script expression.
    /// </summary>
    private string m_stAvailableFilters = "";
    private bool m_bShowFilters = true;
    private bool m_bShowChartMode = true;

//-----------------------------------------------------------------------------
    public bool DashboardPage { get { return m_bDashboardPage; } set { m_bDashboardPage = value; } }
//-----------------------------------------------------------------------------
    public string AvailableFilters { get { return m_stAvailableFilters; } set { m_stAvailableFilters = value; } }
//-----------------------------------------------------------------------------
    public string SavedFilters { get { return FilterControl_IniValueField.Value; } set { FilterControl_IniValueField.Value = value; } }
//-----------------------------------------------------------------------------
    public bool ShowFilters { get { return m_bShowFilters; } set { m_bShowFilters = value; } }
//-----------------------------------------------------------------------------
    public bool ShowChartMode { get { return m_bShowChartMode; } set { m_bShowChartMode = value; } }
//-----------------------------------------------------------------------------
    protected void Page_Load(object sender, EventArgs e)
    {
    }
//-----------------------------------------------------------------------------
    private string GetTranslationStringEntry(string st)
    {
        // Makes one 'key':'value' pair: the English text as key and its translation as value, both
        // escaped for a single-quoted script string.
        return "'" + Utils.JavaScriptEncode(st) + "':'" + Utils.JavaScriptEncode(WLEReporter.TranslateString(st)) + "'";
    }
//-----------------------------------------------------------------------------
    private string GetTranslations()
    {
        // With no active translation the script gets the literal null instead of an object.
        if (!WLEReporter.IsTranslated())
            return "null";
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("{");
        string[] arrStrings = new string[] {
        "Filters:",
        "New Filter",
        "Create new filter",
        "Delete All",
        "Delete all filters",
        "Delete all filters?",
        "Yes",
        "No",
        "Match filters:",
        "all",
        "Match all filters (AND)",
        "any",
        "Match any filter (OR)",

        "Daily","Daily activity charts", "Weekly", "Weekly activity charts", "Monthly","Monthly activity charts",
        "Charts:", "Export:", "Export as PDF", "Export as CSV", "Add", "Apply", "Cancel", "Add filter:", 
        "Edit filter:", "Edit filter", "Delete filter", "matches", "doesn't match", "Please select filter criteria",
        "Please enter filter value", "Please choose filter value",
        "NOT", "or", "and"};
        // Pairs are joined by commas with none after the last, so three strings give
        // {'a':'A','b':'B','c':'C'}.
        for (int i = 0; i < arrStrings.Length; i++)
            builder.Append(GetTranslationStringEntry(arrStrings[i]) + (i == arrStrings.Length - 1 ? "" : ","));
        builder.Append("}");
        return builder.ToString();
    }
//-----------------------------------------------------------------------------
    private void RegisterScriptsAndCSS()
    {
        HtmlLink css = new HtmlLink();
        css.Href = "Files/FilterControl/FilterControl.css?3";
        css.Attributes.Add("type", "text/css");
        css.Attributes.Add("rel", "stylesheet");
        this.Page.Header.Controls.Add(css);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // exportCurrentPage points the page form at ReportExport.aspx in a new window, keeping the
        // current query string and adding type, then restores action and target so later postbacks
        // return here. With ?id=5 it posts to ReportExport.aspx?id=5&type=pdf; with no query
        // string it posts to ReportExport.aspx?type=pdf.
        sb.Append(@"function exportCurrentPage(reportType) {
                    var target = theForm.target;
                    var action = theForm.action;
                    theForm.target = '_blank';
                    theForm.action = 'ReportExport.aspx' + window.location.search + ((window.location.search && (window.location.search.length > 1)) ? '&' : '?') + 'type=' + reportType;
                    theForm.submit();
                    theForm.action = action;
                    theForm.target = target;
                }");
        // Filter and chart-mode changes trigger a postback aimed at reportUpdatePanel, while both
        // export entries stay on the client and open the export in a new window.
        string stCallbacks = "{ filterUpdated: function() { __doPostBack('reportUpdatePanel', 'FiltersUpdated'); }," +
                             "chartModeUpdated: function() { __doPostBack('reportUpdatePanel', 'ChartModeUpdated'); }," +
                             "pdfExport: function() { exportCurrentPage('pdf'); }," +
                             "csvExport: function() { exportCurrentPage('csv'); } }";
        string chartMode = ShowChartMode ? "true" : "false";
        // With filters hidden, init still runs with null criteria and false, so the chart-mode and
        // export callbacks are still handed over.
        if (ShowFilters)
        {
            sb.Append("var FilterControl_filterCriteria = " + AvailableFilters + ";");
            sb.Append("FilterControl_init(FilterControl_filterCriteria, " + stCallbacks + ", true, " + chartMode + ", " + GetTranslations() + ");");
        }
        else
        {
            sb.Append("FilterControl_init(null, " + stCallbacks + ", false, " + chartMode + ", " + GetTranslations() + ");");
        }
        // preload filter control images
        sb.Append("new Image().src = 'Files/jquery/images/ui-icons_888888_256x240.png';");
        sb.Append("new Image().src = 'Files/jquery/images/ui-icons_454545_256x240.png';");
        // A second registration with the same type and key is ignored, so several instances on one
        // page emit a single startup block.
        ScriptManager.RegisterStartupScript(this, this.GetType(), "FilterControlCode", sb.ToString(), true);
        ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "FilterControl", "Files/FilterControl/FilterControl.js?6");
    }
//-----------------------------------------------------------------------------
    protected void Page_PreRender(object sender, EventArgs e)
    {
        RegisterScriptsAndCSS();
        // Dashboard pages keep their own spacing; other pages get an 18px gap below the bar.
        if (!DashboardPage)
            mainDiv.Style.Add("margin-bottom", "18px");
    }
}
}
