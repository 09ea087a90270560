/*
 * Renders a log-analysis report page for the profile named by the "id" query parameter. Page_Load
 * restores the selection and per-table state from view state, applies any postback command, opens
 * a WLEReporter and fills the profile list, date pickers, filters and contents tree. Tree clicks
 * and history navigation only record the chosen section UID and tracked item. Page_PreRender then
 * asks the reporter for that section's command list, which ShowReportFromCommandList walks with a
 * shared cursor, handing table and chart runs to the Process* parsers that build user controls.
 * The selection and the ReportState are saved back to compressed view state, a hidden export field
 * and browser history, and Page_Unload closes the reporter.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Jaltavan.WebLogExpert;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Jaltavan.WLEWebApp
{
    /// <summary>
    /// Code-behind for the report page. The handlers run in page order: Page_Load restores state
    /// and opens m_Reporter, contentsTreeView_SelectedNodeChanged and reportScriptManager_Navigate
    /// change m_SelectedUID and m_SelectedTrackedItem, Page_PreRender renders the chosen report and
    /// saves state, and Page_Unload releases the reporter. Any work that needs m_Reporter must run
    /// between Page_Load and Page_Unload, and only while it is non-null.
    /// </summary>
    public class ReportWebForm : System.Web.UI.Page
    {
        /// <summary>
        /// Fixed report UIDs that ProcessPostBackCommand selects for the "Details-File-",
        /// "Details-Goal-" and "Details-Visitor-" commands. The decoded part of the command becomes
        /// the tracked item, and these values are passed to the reporter unchanged.
        /// </summary>
        protected const String UIDTrackingProcessor = "388881C0-DDC1-4711-8B24-31896C3E03C2";
        protected const String UIDGoalProcessor = "B5BC5257-4128-453F-90DD-E9ABED8F14BA";
        protected const String UIDVisitorDetailsProcessor = "19A97460-108C-4E3B-B0D7-40DA08484285";

        /// <summary>
        /// Controls from the page markup. Web Forms links each one to the element with the same ID,
        /// so renaming a field or an element breaks that link.
        /// </summary>
        protected Label profileLabel;
        protected DropDownList profileDropDownList;
        protected ScriptManager reportScriptManager;
        protected HiddenField flashHiddenField;
        protected UpdateProgress backgroundReportUpdateProgress;
        protected Panel fullErrorPanel;
        protected Label fullErrorLabel;
        protected System.Web.UI.HtmlControls.HtmlTable fullReportTable;
        protected System.Web.UI.HtmlControls.HtmlGenericControl contentsDiv;
        protected UpdatePanel dateRangeUpdatePanel;
        protected Label dateRangeLabel1;
        protected TextBox startDateTextBox;
        protected Label dateRangeLabel2;
        protected TextBox endDateTextBox;
        protected TreeView contentsTreeView;
        protected UpdateProgress reportUpdateProgress;
        protected UpdatePanel reportUpdatePanel;
        protected PlaceHolder reportPlaceHolder;
        protected Label sectionTitleLabel;
        protected FilterControl reportFilterControl;
        protected Panel reportErrorPanel;
        protected PlaceHolder filterErrorPlaceHolder;
        protected Label reportErrorLabel;

        /// <summary>
        /// Open reporter for the current request. Page_Load creates it, and it stays null when no
        /// profile id is given, the profile name lookup fails or opening fails. Whoever sets it to
        /// null on an error path closes and disposes it first, and Page_Unload does the same at the
        /// end of the request.
        /// </summary>
        private WLEReporter m_Reporter;

        /// <summary>
        /// Profile id taken from the query string, with any trailing '#' characters removed.
        /// </summary>
        private String m_ProfileID = "";
        /// <summary>
        /// Section UID whose report is drawn in Page_PreRender. When it comes from a tree node it
        /// can hold several UIDs joined by ';', as built by LoadContentsTree.
        /// </summary>
        private String m_SelectedUID = "";
        /// <summary>
        /// Extra item passed to CreateReport for detail reports. It is empty for plain sections.
        /// </summary>
        private String m_SelectedTrackedItem = "";
        /// <summary>
        /// Per-table and per-chart state keyed by UID, plus the shared item "*". It is replaced
        /// from view state in Page_Load, changed by postback commands, sent to the reporter and
        /// rebuilt from the values the report sends back.
        /// </summary>
        private ReportState m_ReportState = new ReportState();

        protected DateTime? m_ProfileStartDate = null;
        protected DateTime? m_ProfileEndDate = null;
        /// <summary>
        /// DateTime.MinValue means no date has been chosen yet in this request.
        /// ProcessDateRangeControls then fills in the default range from the reporter's data range.
        /// </summary>
        protected DateTime m_StartDate = DateTime.MinValue;
        protected DateTime m_EndDate = DateTime.MinValue;

        /// <summary>
        /// Typed view of the master page. The cast throws if the page runs under a master page of
        /// any other type.
        /// </summary>
        new public MainWebForm Master
        {
            get { return (MainWebForm)base.Master; }
        }

        /// <summary>
        /// Reverse of SavePageStateToPersistenceMedium. It base64-decodes the "__VSTATE" form
        /// field, decompresses the bytes and re-encodes them, because LosFormatter.Deserialize
        /// expects a base64 string. The formatter must use the same MAC setting and the same
        /// "ReportWebForm" modifier as the save path, or deserialization fails. If the field is
        /// absent, Convert.FromBase64String throws on the null value.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            string viewState = Request.Form["__VSTATE"];
            byte[] bytes = Convert.FromBase64String(viewState);
            bytes = Compressor.Decompress(bytes);
            LosFormatter formatter = new LosFormatter(true, "ReportWebForm");
            return formatter.Deserialize(Convert.ToBase64String(bytes));
        }

        /// <summary>
        /// View state goes to a custom "__VSTATE" field in compressed form instead of the usual
        /// hidden field. LosFormatter gives base64 text, which is decoded to raw bytes, compressed
        /// and encoded again, so the load method has to undo exactly these steps in reverse order.
        /// </summary>
        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            LosFormatter formatter = new LosFormatter(true, "ReportWebForm");
            StringWriter writer = new StringWriter();
            formatter.Serialize(writer, viewState);
            String viewStateString = writer.ToString();
            byte[] bytes = Convert.FromBase64String(viewStateString);
            bytes = Compressor.Compress(bytes);

            // When a ScriptManager is present, the field must be registered through it so that
            // partial (UpdatePanel) postbacks also send the new value back. Plain ClientScript
            // registration only reaches full page renders.
            if (ScriptManager.GetCurrent(this) == null)
                ClientScript.RegisterHiddenField("__VSTATE", Convert.ToBase64String(bytes));
            else
                ScriptManager.RegisterHiddenField(this, "__VSTATE", Convert.ToBase64String(bytes));
        }

        /// <summary>
        /// Builds a jQuery contextMenu, opened by left click on any ".FilterImage" element, that
        /// can add a filter and jump to another report section. The callback takes the trigger
        /// element id after "PopupItem_", turns '_' into '%' and unescapes it. If that text has a
        /// ';' after position 0, the part before it is the filter number and the rest is the filter
        /// value. It then selects the tree node whose value is the clicked key, decoded the same
        /// way. Call it only after LoadContentsTree, because the menu entries come from
        /// contentsTreeView.
        /// </summary>
        protected void RegisterPopupMenu()
        {
            StringBuilder sb = new StringBuilder(@"$.contextMenu('destroy');
            $.contextMenu({
            selector: '.FilterImage',
            className: 'context-menu-with-title context-menu-with-filter-title',
            trigger: 'left', 
            zIndex: 100,
            callback: function(key, options) {
                var st = unescape(options.$trigger.attr('id').replace('PopupItem_','').replace(/_/g,'%'));
                var i = st.indexOf(';');
                if (i > 0)
                    FilterControl_addFilter(parseInt(st.substr(0,i)), true, st.substr(i+1), false);
                MyTreeView_SelectNodeByData('mainContentPlaceHolder_contentsTreeView', unescape(key.replace(/_/g,'%')), true);
            },
            items: {");
            // The two fixed UIDs always come first, labelled with the translated "Hits" and
            // "Visitors", followed by a separator. The category loop below leaves these two out so
            // they are not listed twice.
            sb.Append("'" + Utils.StrToHTMLID("600A495C-4FCF-4841-AB15-FC1A6FAFF6F8") + "': {name: '" + Utils.JavaScriptEncode(WLEReporter.TranslateString("Hits")) + "'},");
            sb.Append("'" + Utils.StrToHTMLID("41B0E628-F09F-46BF-A164-3376BB092571") + "': {name: '" + Utils.JavaScriptEncode(WLEReporter.TranslateString("Visitors")) + "'},");
            sb.Append("'separator1': '------',");

            // Category entries get the keys "Cat0", "Cat1" and so on, taken from the position of
            // each top-level node. This gives each category a unique menu key even though category
            // nodes carry no UID.
            int i = 0;
            foreach (TreeNode node in contentsTreeView.Nodes)
            {
                StringBuilder sbn = new StringBuilder();
                sbn.Append("'" + Utils.StrToHTMLID("Cat" + i.ToString()) + "': {name: '" + Utils.JavaScriptEncode(node.Text) + "'");
                i++;
                // A category is dropped only when it has children and all of them are the two
                // fixed UIDs. For example, a category holding just the Hits and Visitors nodes is
                // skipped. One holding Hits and a section X keeps a submenu with only X. A
                // category with no children at all stays as a plain entry.
                bool noItem = false;
                if (node.ChildNodes.Count > 0)
                {
                    noItem = true;
                    sbn.Append(", items: {");
                    foreach (TreeNode child in node.ChildNodes)
                    {
                        if (child.Value != "600A495C-4FCF-4841-AB15-FC1A6FAFF6F8" && child.Value != "41B0E628-F09F-46BF-A164-3376BB092571")
                        {
                            noItem = false;
                            sbn.Append("'" + Utils.StrToHTMLID(child.Value) + "': {name: '" + Utils.JavaScriptEncode(child.Text) + "'},");
                        }
                    }
                    sbn.Append("}");
                }
                sbn.Append("},");
                if (!noItem)
                    sb.Append(sbn);
            }

            sb.Append("}});");
            // Loads the submenu arrow images ahead of time so they appear without delay the first
            // time a submenu is hovered.
            sb.Append("new Image().src = 'Files/menu/images/MenuArr.png';");
            sb.Append("new Image().src = 'Files/menu/images/MenuArrSel.png';");

            // Registered on Page.ClientScript with the key "RegisterPopupMenu", so it is emitted
            // only once per request however often it is called. addScriptTags is true, so the menu
            // code must not contain its own script tags.
            Page.ClientScript.RegisterStartupScript(
                GetType(),
                "RegisterPopupMenu",
                sb.ToString(),
                true);

            // Puts the translated "Filter and Drill To:" text as a CSS :before title on the menus
            // that carry the filter-title class. Page.Header is only available when the page has a
            // server-side head element.
            Page.Header.Controls.Add(new LiteralControl("<style type=\"text/css\">.context-menu-with-filter-title:before { content: '" + Utils.JavaScriptEncode(WLEReporter.TranslateString("Filter and Drill To:")) + "'; }</style>"));
        }

        /// <summary>
        /// Turns the reporter's regular table list into a two-level tree, grouping categories and
        /// then sections by their display text. When sections share a name, their UIDs are joined
        /// in the node value. For example, (A, S1, U1), (A, S1, U2) and (A, S2, U3) produce one
        /// category "A" with children "S1" holding "U1;U2" and "S2" holding "U3". Nodes are added
        /// to whatever the tree already holds, which is why Page_Load calls this only for an empty
        /// tree or a first request.
        /// </summary>
        protected void LoadContentsTree()
        {
            // Without a profile there is no open reporter, so the method returns and the tree
            // stays as it is.
            if (String.IsNullOrWhiteSpace(m_ProfileID))
                return;

            try
            {
                List<WLEReporter.TableInfo> tableList = new List<WLEReporter.TableInfo>();
                m_Reporter.GetTableList(tableList, WLEReporter.TableType.Regular);
                foreach (WLEReporter.TableInfo info in tableList)
                {
                    TreeNode category = null;
                    foreach (TreeNode node in contentsTreeView.Nodes)
                    {
                        if (node.Text == info.category)
                        {
                            category = node;
                            break;
                        }
                    }
                    if (category == null)
                    {
                        category = new TreeNode(info.category);
                        contentsTreeView.Nodes.Add(category);
                    }
                    TreeNode section = null;
                    foreach (TreeNode node in category.ChildNodes)
                    {
                        if (node.Text == info.section)
                        {
                            section = node;
                            break;
                        }
                    }
                    if (section == null)
                    {
                        section = new TreeNode(info.section);
                        section.Value = info.UID;
                        category.ChildNodes.Add(section);
                        // Collapsed again each time a section is added, so every category starts
                        // closed. contentsTreeView_SelectedNodeChanged expands them later.
                        category.Expanded = false;
                    }
                    else
                        section.Value += ";" + info.UID;
                }
            }
            catch (WLEReportException)
            {
                // Clears the partly built tree before rethrowing. An empty tree makes Page_Load
                // rebuild it from scratch on the next request instead of keeping half a tree in
                // view state.
                contentsTreeView.Nodes.Clear();
                throw;
            }
        }

        /// <summary>
        /// Reads a single table from commandList, starting at iPos, which points at TableBegin, and
        /// stops at TableEnd. On return iPos is left on TableEnd, not after it, so the caller's
        /// for-loop increment moves past it. If no TableEnd exists, iPos ends at commandList.Count.
        /// Row and layout commands are used only while createTable is true. The UID command links
        /// the table to its ReportState item and asks the table itself whether its content should
        /// be built.
        /// </summary>
        protected ReportTableControl ProcessTable(List<WLEReporter.ReportCommandInfo> commandList, ref int iPos, String UID, bool bDashboard, WLEReporter.ReportStyle reportStyle)
        {
            ReportTableControl htmlTable = (ReportTableControl)LoadControl("ReportTableControl.ascx");
            bool exit = false;
            bool createTable = true;
            htmlTable.UID = UID;
            htmlTable.Dashboard = bDashboard;
            htmlTable.ReportStyle = reportStyle;

            while (!exit && iPos < commandList.Count)
            {
                WLEReporter.ReportCommandInfo info = commandList[iPos];
                switch (info.command)
                {
                    case WLEReporter.ReportCommand.TableTitle:
                        if (createTable)
                            htmlTable.Title = info.value;
                        break;

                    case WLEReporter.ReportCommand.TableColumnCount:
                        if (createTable)
                            htmlTable.ColumnCount = Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.TableWidths:
                        if (createTable)
                            htmlTable.SetColumnWidths(info.value);
                        break;

                    case WLEReporter.ReportCommand.UID:
                        htmlTable.UID = info.value;
                        // The state item is shared with ProcessPostBackCommand, which changes its
                        // paging and sorting. The writes below store the values the reporter
                        // actually used, so view state holds them for the next request.
                        htmlTable.State = m_ReportState.GetItem(htmlTable.UID);
                        // Layout commands that came before the UID command were already applied
                        // while createTable still had its starting value of true.
                        createTable = htmlTable.ShouldCreateTable();
                        break;

                    case WLEReporter.ReportCommand.TableSortingInfo:
                        // State is null until a UID command has been seen, so sorting info that
                        // comes before the UID is dropped.
                        if (htmlTable.State != null)
                        {
                            // SortableColumns is kept as a bit set. The "Sort-" postback accepts
                            // column n only when bit |n| is set.
                            htmlTable.State.SortableColumns = Utils.GetIntValueFromIniConfig(info.value, "SortableColumns");
                            htmlTable.State.SortColumn = (int)Utils.GetIntValueFromIniConfig(info.value, "SortColumn");
                        }
                        break;

                    case WLEReporter.ReportCommand.TablePagingInfo:
                        if (htmlTable.State != null)
                        {
                            htmlTable.State.PageCount = (int)Utils.GetIntValueFromIniConfig(info.value, "PageCount");
                            htmlTable.State.PageIndex = (int)Utils.GetIntValueFromIniConfig(info.value, "PageIndex");
                            htmlTable.State.ItemsPerPage = (int)Utils.GetIntValueFromIniConfig(info.value, "ItemsPerPage");
                            htmlTable.State.DefaultItemsPerPage = (int)Utils.GetIntValueFromIniConfig(info.value, "DefaultItemsPerPage");
                            htmlTable.State.ItemCount = (int)Utils.GetIntValueFromIniConfig(info.value, "ItemCount");
                        }
                        break;

                    case WLEReporter.ReportCommand.TableInlineChartInfo:
                        if (htmlTable.State != null)
                        {
                            htmlTable.InlineChartColumn = (int)Utils.GetIntValueFromIniConfig(info.value, "Column");
                            htmlTable.MaxInlineChartValue = Utils.GetIntValueFromIniConfig(info.value, "MaxChartValue");
                        }
                        break;

                    case WLEReporter.ReportCommand.TableSolidRow:
                    case WLEReporter.ReportCommand.TableTitleRow:
                    case WLEReporter.ReportCommand.TableSummaryRow:
                    case WLEReporter.ReportCommand.TableRow1:
                    case WLEReporter.ReportCommand.TableRow2:
                        if (createTable)
                            htmlTable.AddRow(info.value, info.command);
                        break;

                    // TableEnd ends the loop without advancing iPos, so the outer loop in
                    // ShowReportFromCommandList does not skip the command that follows the table.
                    case WLEReporter.ReportCommand.TableEnd:
                        if (createTable)
                            htmlTable.AddControlRow();
                        exit = true;
                        break;
                }
                if (!exit) iPos++;
            }

            return htmlTable;
        }

        /// <summary>
        /// Reads a single chart from ChartBegin to ChartEnd into a ReportChartControl and leaves
        /// iPos on ChartEnd. Chart settings are collected until the first ChartSeriesBegin, which
        /// calls InitChart once with the values seen so far. Settings that arrive later only change
        /// local variables and have no further effect. bMapFallback and dailyActivityChart come
        /// from the ChartInfo flags. With bFallback set, the result is used as the fallback control
        /// of a Flash chart.
        /// </summary>
        protected ReportChartControl ProcessChart(List<WLEReporter.ReportCommandInfo> commandList, ref int iPos, String UID, bool bDashboard, WLEReporter.ReportStyle reportStyle, bool bFallback, out bool bMapFallback, out bool dailyActivityChart)
        {
            bMapFallback = false;
            dailyActivityChart = false;
            // postEventSourceID is the Page constant for the "__EVENTTARGET" form field. When a
            // control whose id begins with "tableUpdatePanel" raised the postback, the chart is
            // not rebuilt. The cursor only skips to ChartEnd, and an empty control is returned, so
            // both out flags stay false.
            if (Request.Params[postEventSourceID] != null && Request.Params[postEventSourceID].StartsWith("tableUpdatePanel"))
            {
                while (iPos < commandList.Count)
                {
                    if (commandList[iPos].command == WLEReporter.ReportCommand.ChartEnd)
                        break;
                    iPos++;
                }
                return (ReportChartControl)LoadControl("ReportChartControl.ascx");
            }

            ReportChartControl chart = (ReportChartControl)LoadControl("ReportChartControl.ascx");
            chart.UID = UID;
            chart.Dashboard = bDashboard;
            chart.WideTrendChart = (reportStyle == WLEReporter.ReportStyle.Wide);
            chart.Fallback = bFallback;

            bool exit = false;
            bool created = false;
            // Defaults used when the command list leaves a setting out.
            WLEReporter.ChartType type = WLEReporter.ChartType.Line;
            WLEReporter.ChartTruncateType truncateType = WLEReporter.ChartTruncateType.Default;
            WLEReporter.ChartAxisType xAxisType = WLEReporter.ChartAxisType.Usual;
            bool legend = false;
            bool xLabelsVert = false;
            String dateFormat = "";
            String xAxisName = "";
            String yAxisName = "";
            bool init = false;
            String seriesName = "";
            int seriesColor = 0;
            String pointText = "";
            int pointColor = 0;
            double pointX = 0;
            double pointY = 0;
            while (!exit && iPos < commandList.Count)
            {
                WLEReporter.ReportCommandInfo info = commandList[iPos];
                switch (info.command)
                {
                    case WLEReporter.ReportCommand.ChartTitle:
                        chart.Title = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartType:
                        type = (WLEReporter.ChartType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.UID:
                        chart.UID = info.value;
                        break;

                    // Unlike the Flash and HTML5 parsers, this one reads ChartInfo without needing
                    // a state item. The caller relies on the MapFallback flag being reported here
                    // even when no UID command has come first.
                    case WLEReporter.ReportCommand.ChartInfo:
                        bMapFallback = Utils.GetIntValueFromIniConfig(info.value, "MapFallback") > 0;
                        dailyActivityChart = Utils.GetIntValueFromIniConfig(info.value, "SwitchableDailyActivity") > 0;
                        break;

                    case WLEReporter.ReportCommand.Chart3D:
                        Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartXAxisName:
                        xAxisName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartYAxisName:
                        yAxisName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartXAxisType:
                        xAxisType = (WLEReporter.ChartAxisType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartShowLegend:
                        legend = (Utils.StrToInt(info.value) == 1);
                        break;

                    case WLEReporter.ReportCommand.ChartVertXLabels:
                        xLabelsVert = (Utils.StrToInt(info.value) == 1);
                        break;

                    case WLEReporter.ReportCommand.ChartTruncateType:
                        truncateType = (WLEReporter.ChartTruncateType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartDateFormat:
                        dateFormat = info.value;
                        break;

                    // Separator commands are accepted and ignored, so they need no handling of
                    // their own.
                    case WLEReporter.ReportCommand.ChartDecimalSep:
                        break;

                    case WLEReporter.ReportCommand.ChartThousandSep:
                        break;

                    case WLEReporter.ReportCommand.ChartEnd:
                        exit = true;
                        break;

                    // Starts a new series. Its name and colour are reset, and init is cleared so
                    // that AddSeries waits for the first point. A series with no points is
                    // therefore never added.
                    case WLEReporter.ReportCommand.ChartSeriesBegin:
                        if (!created)
                        {
                            chart.InitChart(type, xAxisName, yAxisName, xAxisType, legend, xLabelsVert, truncateType, dateFormat);
                            created = true;
                        }
                        init = false;
                        seriesName = "";
                        seriesColor = 0;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesName:
                        seriesName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesColor:
                        seriesColor = Utils.StrToInt(info.value);
                        break;

                    // The first point of each series creates the series. ChartSeriesName and
                    // ChartSeriesColor must come before the first ChartPointBegin to take effect.
                    case WLEReporter.ReportCommand.ChartPointBegin:
                        if (!init)
                        {
                            chart.AddSeries(seriesName, seriesColor);
                            init = true;
                        }
                        // Point fields are reset at every point, so a point without X, Y, text or
                        // colour commands gets 0 or an empty string for them.
                        pointX = 0;
                        pointY = 0;
                        pointText = "";
                        pointColor = 0;
                        break;

                    // Double.Parse uses the current culture. Any value it cannot parse becomes 0,
                    // and the rest of the chart is still read.
                    case WLEReporter.ReportCommand.ChartPointX:
                        try
                        {
                            pointX = Double.Parse(info.value);
                        }
                        catch
                        {
                            pointX = 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.ChartPointY:
                        try
                        {
                            pointY = Double.Parse(info.value);
                        }
                        catch
                        {
                            pointY = 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.ChartPointText:
                        pointText = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartPointColor:
                        pointColor = Utils.StrToInt(info.value);
                        break;

                    // The point is added with whatever values were collected since the last
                    // ChartPointBegin.
                    case WLEReporter.ReportCommand.ChartPointEnd:
                        chart.AddPoint(pointX, pointY, pointText, pointColor);
                        break;
                }
                if (!exit) iPos++;
            }

            return chart;
        }

        /// <summary>
        /// Uses the same command grammar as ProcessChart, but builds a ReportFlashChartControl that
        /// is bound to its ReportState item through the UID command and numbered by chartID.
        /// fallbackChartControl, which may be null, is attached for clients that cannot show the
        /// Flash chart. It returns null, leaving iPos on the ChartInfo command, when the chart has
        /// a state item and ChartInfo sets MapFallback.
        /// </summary>
        protected ReportFlashChartControl ProcessFlashChart(List<WLEReporter.ReportCommandInfo> commandList, ref int iPos, String UID, int chartID, bool bDashboard, WLEReporter.ReportStyle reportStyle, Control fallbackChartControl, out bool dailyActivityChart)
        {
            dailyActivityChart = false;
            bool createPoints = true;
            // On table-only postbacks the chart is still created, with its state and series, but
            // ChartPointEnd adds no points.
            if (Request.Params[postEventSourceID] != null && Request.Params[postEventSourceID].StartsWith("tableUpdatePanel"))
                createPoints = false;

            ReportFlashChartControl chart = (ReportFlashChartControl)LoadControl("ReportFlashChartControl.ascx");
            chart.FallbackChartControl = fallbackChartControl;

            bool exit = false;
            bool created = false;
            chart.UID = UID;
            chart.Dashboard = bDashboard;
            chart.WideTrendChart = (reportStyle == WLEReporter.ReportStyle.Wide);
            WLEReporter.ChartType type = WLEReporter.ChartType.Line;
            WLEReporter.ChartTruncateType truncateType = WLEReporter.ChartTruncateType.Default;
            WLEReporter.ChartAxisType xAxisType = WLEReporter.ChartAxisType.Usual;
            bool legend = false;
            bool xLabelsVert = false;
            String dateFormat = "";
            String xAxisName = "";
            String yAxisName = "";
            bool init = false;
            String seriesName = "";
            int seriesColor = 0;
            String pointText = "";
            int pointColor = 0;
            double pointX = 0;
            double pointY = 0;
            while (!exit && iPos < commandList.Count)
            {
                WLEReporter.ReportCommandInfo info = commandList[iPos];
                switch (info.command)
                {
                    case WLEReporter.ReportCommand.ChartTitle:
                        chart.Title = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartType:
                        type = (WLEReporter.ChartType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.UID:
                        chart.UID = info.value;
                        // Links the chart to the shared state so that the "ChartMap-" postback and
                        // the map flags below refer to the same item.
                        chart.State = m_ReportState.GetItem(chart.UID);
                        break;

                    case WLEReporter.ReportCommand.ChartInfo:
                        // ChartInfo only counts after a UID command has supplied the state item.
                        // The map and chart flags are stored in that item, so they are written to
                        // view state in Page_PreRender.
                        if (chart.State != null)
                        {
                            if (Utils.GetIntValueFromIniConfig(info.value, "MapFallback") > 0)
                            {
                                return null;
                            }
                            chart.State.MapSupported = Utils.GetIntValueFromIniConfig(info.value, "MapSupported") > 0;
                            chart.State.ChartSupported = Utils.GetIntValueFromIniConfig(info.value, "ChartSupported") > 0;
                            chart.State.ShowMap = Utils.GetIntValueFromIniConfig(info.value, "ShowMap") > 0;
                            dailyActivityChart = Utils.GetIntValueFromIniConfig(info.value, "SwitchableDailyActivity") > 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.Chart3D:
                        Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartXAxisName:
                        xAxisName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartYAxisName:
                        yAxisName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartXAxisType:
                        xAxisType = (WLEReporter.ChartAxisType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartShowLegend:
                        legend = (Utils.StrToInt(info.value) == 1);
                        break;

                    case WLEReporter.ReportCommand.ChartVertXLabels:
                        xLabelsVert = (Utils.StrToInt(info.value) == 1);
                        break;

                    case WLEReporter.ReportCommand.ChartTruncateType:
                        truncateType = (WLEReporter.ChartTruncateType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartDateFormat:
                        dateFormat = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartDecimalSep:
                        break;

                    case WLEReporter.ReportCommand.ChartThousandSep:
                        break;

                    case WLEReporter.ReportCommand.ChartEnd:
                        exit = true;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesBegin:
                        if (!created)
                        {
                            // chartID is passed through unchanged. ShowReportFromCommandList makes
                            // it the 1-based position of this chart among all ChartBegin commands
                            // in the report.
                            chart.InitChart(chartID, type, xAxisName, yAxisName, xAxisType, legend, xLabelsVert, truncateType, dateFormat);
                            created = true;
                        }
                        init = false;
                        seriesName = "";
                        seriesColor = 0;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesName:
                        seriesName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesColor:
                        seriesColor = Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartPointBegin:
                        if (!init)
                        {
                            chart.AddSeries(seriesName, seriesColor);
                            init = true;
                        }
                        pointX = 0;
                        pointY = 0;
                        pointText = "";
                        pointColor = 0;
                        break;

                    case WLEReporter.ReportCommand.ChartPointX:
                        try
                        {
                            pointX = Double.Parse(info.value);
                        }
                        catch
                        {
                            pointX = 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.ChartPointY:
                        try
                        {
                            pointY = Double.Parse(info.value);
                        }
                        catch
                        {
                            pointY = 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.ChartPointText:
                        pointText = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartPointColor:
                        pointColor = Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartPointEnd:
                        if (createPoints)
                            chart.AddPoint(pointX, pointY, pointText, pointColor);
                        break;
                }
                if (!exit) iPos++;
            }

            return chart;
        }

        /// <summary>
        /// HTML5 version of ProcessFlashChart. The grammar, state binding, table-only postback rule
        /// and MapFallback return of null are the same, but no fallback control is attached.
        /// ShowReportFromCommandList uses it whenever Flash charts are off and the report's
        /// ChartMode is HTML5.
        /// </summary>
        protected ReportHTML5ChartControl ProcessHTML5Chart(List<WLEReporter.ReportCommandInfo> commandList, ref int iPos, String UID, int chartID, bool bDashboard, WLEReporter.ReportStyle reportStyle, out bool dailyActivityChart)
        {
            dailyActivityChart = false;
            bool createPoints = true;
            // On table-only postbacks the chart is still created, but no points are added.
            if (Request.Params[postEventSourceID] != null && Request.Params[postEventSourceID].StartsWith("tableUpdatePanel"))
                createPoints = false;

            ReportHTML5ChartControl chart = (ReportHTML5ChartControl)LoadControl("ReportHTML5ChartControl.ascx");

            bool exit = false;
            bool created = false;
            chart.UID = UID;
            chart.Dashboard = bDashboard;
            chart.WideTrendChart = (reportStyle == WLEReporter.ReportStyle.Wide);
            WLEReporter.ChartType type = WLEReporter.ChartType.Line;
            WLEReporter.ChartTruncateType truncateType = WLEReporter.ChartTruncateType.Default;
            WLEReporter.ChartAxisType xAxisType = WLEReporter.ChartAxisType.Usual;
            bool legend = false;
            bool xLabelsVert = false;
            String dateFormat = "";
            String xAxisName = "";
            String yAxisName = "";
            bool init = false;
            String seriesName = "";
            int seriesColor = 0;
            String pointText = "";
            int pointColor = 0;
            double pointX = 0;
            double pointY = 0;
            while (!exit && iPos < commandList.Count)
            {
                WLEReporter.ReportCommandInfo info = commandList[iPos];
                switch (info.command)
                {
                    case WLEReporter.ReportCommand.ChartTitle:
                        chart.Title = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartType:
                        type = (WLEReporter.ChartType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.UID:
                        chart.UID = info.value;
                        // From here on, ChartInfo flags are stored in this chart's state item.
                        chart.State = m_ReportState.GetItem(chart.UID);
                        break;

                    case WLEReporter.ReportCommand.ChartInfo:
                        if (chart.State != null)
                        {
                            if (Utils.GetIntValueFromIniConfig(info.value, "MapFallback") > 0)
                            {
                                // Returns null here, leaving iPos on ChartInfo, so the caller adds
                                // no control for this chart.
                                return null;
                            }
                            chart.State.MapSupported = Utils.GetIntValueFromIniConfig(info.value, "MapSupported") > 0;
                            chart.State.ChartSupported = Utils.GetIntValueFromIniConfig(info.value, "ChartSupported") > 0;
                            chart.State.ShowMap = Utils.GetIntValueFromIniConfig(info.value, "ShowMap") > 0;
                            dailyActivityChart = Utils.GetIntValueFromIniConfig(info.value, "SwitchableDailyActivity") > 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.Chart3D:
                        Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartXAxisName:
                        xAxisName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartYAxisName:
                        yAxisName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartXAxisType:
                        xAxisType = (WLEReporter.ChartAxisType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartShowLegend:
                        legend = (Utils.StrToInt(info.value) == 1);
                        break;

                    case WLEReporter.ReportCommand.ChartVertXLabels:
                        xLabelsVert = (Utils.StrToInt(info.value) == 1);
                        break;

                    case WLEReporter.ReportCommand.ChartTruncateType:
                        truncateType = (WLEReporter.ChartTruncateType)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartDateFormat:
                        dateFormat = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartDecimalSep:
                        break;

                    case WLEReporter.ReportCommand.ChartThousandSep:
                        break;

                    case WLEReporter.ReportCommand.ChartEnd:
                        exit = true;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesBegin:
                        if (!created)
                        {
                            chart.InitChart(chartID, type, xAxisName, yAxisName, xAxisType, legend, xLabelsVert, truncateType, dateFormat);
                            created = true;
                        }
                        init = false;
                        seriesName = "";
                        seriesColor = 0;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesName:
                        seriesName = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartSeriesColor:
                        seriesColor = Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartPointBegin:
                        if (!init)
                        {
                            chart.AddSeries(seriesName, seriesColor);
                            init = true;
                        }
                        pointX = 0;
                        pointY = 0;
                        pointText = "";
                        pointColor = 0;
                        break;

                    case WLEReporter.ReportCommand.ChartPointX:
                        try
                        {
                            pointX = Double.Parse(info.value);
                        }
                        catch
                        {
                            pointX = 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.ChartPointY:
                        try
                        {
                            pointY = Double.Parse(info.value);
                        }
                        catch
                        {
                            pointY = 0;
                        }
                        break;

                    case WLEReporter.ReportCommand.ChartPointText:
                        pointText = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartPointColor:
                        pointColor = Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.ChartPointEnd:
                        // Points are added only when createPoints is still true.
                        if (createPoints)
                            chart.AddPoint(pointX, pointY, pointText, pointColor);
                        break;
                }
                if (!exit) iPos++;
            }

            return chart;
        }

        /// <summary>
        /// Walks the whole report command list once and adds tables and charts to
        /// reportPlaceHolder, or to a dashboard control while dashboard mode is on. The loop index
        /// i is shared with the Process* parsers through ref, so each parser uses up its own block
        /// and leaves i on that block's last command. m_ReportState is cleared at the start and
        /// refilled by the parsers from the state values the report sends back.
        /// </summary>
        protected void ShowReportFromCommandList(List<WLEReporter.ReportCommandInfo> commandList)
        {
            WLESession.ClearTempFiles();

            // The session Flash setting is only a starting value. A ChartMode command narrows it
            // to true only when the report's mode is Flash.
            bool bCharts = WLESession.AreFlashChartsEnabled();
            WLEReporter.ChartMode chartMode = WLEReporter.ChartMode.HTML5;
            WLEReporter.ReportStyle reportStyle = WLEReporter.ReportStyle.Classic;
            bool bDashboardMode = false;
            bool bDashboardPossible = false;
            ReportDashboardControl dashboard = null;
            // Filters are hidden unless the report includes RawDataAvailable with the value "1".
            bool bRawData = false;

            reportPlaceHolder.Visible = true;
            reportErrorPanel.Visible = false;

            String UID = "";
            String sectionTitle = "";
            Control ctl;
            bool bMapFallback;

            int chartID = 1;

            m_ReportState.Clear();
            bool activityChartSwitchable = false;
            // The most recent Flash chart. A following map-fallback chart attaches its static
            // version to it. A table or non-Flash chart in between sets it back to null, so the
            // link only works for neighbouring charts.
            ReportFlashChartControl chart = null;

            for (int i = 0; i < commandList.Count; i++)
            {
                WLEReporter.ReportCommandInfo info = commandList[i];
                switch (info.command)
                {
                    case WLEReporter.ReportCommand.TableSortingInfo:
                    case WLEReporter.ReportCommand.TablePagingInfo:
                    case WLEReporter.ReportCommand.ChartInfo:
                    case WLEReporter.ReportCommand.TableInlineChartInfo:
                        // These state commands are only used inside the parsers. If one appears
                        // outside a table or chart block, it is skipped here.
                        continue;

                    case WLEReporter.ReportCommand.UID:
                        // The UID from the most recent UID command becomes the starting UID of the
                        // next table or chart. ShowReport adds one at the front so that it starts
                        // as the section UID.
                        UID = info.value;
                        break;

                    case WLEReporter.ReportCommand.ChartMode:
                        chartMode = (WLEReporter.ChartMode)Utils.StrToInt(info.value);
                        bCharts = bCharts && (chartMode == WLEReporter.ChartMode.Flash);
                        // Stores in the shared "*" item whether maps can be shown. They can when
                        // Flash charts stay on or when the mode is HTML5.
                        m_ReportState.GetItem("*").ShowMap = bCharts || chartMode == WLEReporter.ChartMode.HTML5;
                        break;

                    case WLEReporter.ReportCommand.ReportStyle:
                        reportStyle = (WLEReporter.ReportStyle)Utils.StrToInt(info.value);
                        break;

                    case WLEReporter.ReportCommand.DashboardMode:
                        // Leaving dashboard mode adds the dashboard built so far at the current
                        // position. Entering it starts a new one, so a report can contain several
                        // dashboards with plain content between them. A repeated "1" keeps adding
                        // to the same dashboard.
                        bDashboardMode = info.value == "1";

                        if (!bDashboardMode && dashboard != null)
                        {
                            reportPlaceHolder.Controls.Add(dashboard);
                            dashboard = null;
                        }

                        if (bDashboardMode && dashboard == null)
                        {
                            dashboard = (ReportDashboardControl)LoadControl("ReportDashboardControl.ascx");
                            bDashboardPossible = true;
                        }
                        break;

                    case WLEReporter.ReportCommand.RawDataAvailable:
                        bRawData = (info.value == "1");
                        break;

                    case WLEReporter.ReportCommand.SectionTitle:
                        sectionTitle = info.value;
                        // Long titles are cut to 140 characters and "..." is added. A
                        // 200-character title therefore shows as 143 characters. The title is
                        // HTML-encoded either way, while the full text is kept in sectionTitle for
                        // dashboard captions.
                        if (info.value.Length > 140)
                            sectionTitleLabel.Text = Server.HtmlEncode(info.value.Substring(0, 140) + "...");
                        else
                            sectionTitleLabel.Text = Server.HtmlEncode(info.value);
                        break;

                    case WLEReporter.ReportCommand.TableBegin:
                        ctl = ProcessTable(commandList, ref i, UID, bDashboardMode, reportStyle);
                        if (ctl != null)
                        {
                            if (bDashboardMode)
                                dashboard.AddControl(ctl, sectionTitle);
                            else
                                reportPlaceHolder.Controls.Add(ctl);
                        }
                        // A table breaks the link between a Flash chart and the chart after it.
                        chart = null;
                        break;

                    case WLEReporter.ReportCommand.ChartBegin:
                        if (bCharts)
                        {
                            // Flash path. When fallback is enabled, the chart is first parsed as a
                            // static chart to get a fallback control and the MapFallback flag. If
                            // the chart is not a map fallback, i is rewound to ChartBegin and the
                            // same commands are parsed again as a Flash chart that carries the
                            // static one. If it is a map fallback, nothing is added and the static
                            // chart becomes the fallback of the previous Flash chart.
                            bool fallback = false;
                            bool dailyActivityChart = false;

                            ReportChartControl defChart = null;
                            int chartBegin = i;
                            if (WLESession.IsFlashChartsFallbackEnabled())
                                defChart = ProcessChart(commandList, ref i, UID, bDashboardMode, reportStyle, true, out fallback, out dailyActivityChart);

                            if (!fallback)
                            {
                                i = chartBegin;
                                // If this returns null, i stays on the ChartInfo command. The rest
                                // of the chart's commands then pass through the outer switch,
                                // which handles none of them apart from UID.
                                ctl = chart = ProcessFlashChart(commandList, ref i, UID, chartID, bDashboardMode, reportStyle, defChart, out dailyActivityChart);
                            }
                            else
                            {
                                ctl = null;
                                if (chart != null)
                                    chart.FallbackChartControl = defChart;
                            }

                            if (dailyActivityChart)
                                activityChartSwitchable = true;
                        }
                        else
                        {
                            bool dailyActivityChart = false;

                            // The non-Flash path parses only once, as an HTML5 chart or as a
                            // static chart depending on the report's ChartMode.
                            if (chartMode == WLEReporter.ChartMode.HTML5)
                                ctl = ProcessHTML5Chart(commandList, ref i, UID, chartID, bDashboardMode, reportStyle, out dailyActivityChart);
                            else
                                ctl = ProcessChart(commandList, ref i, UID, bDashboardMode, reportStyle, false, out bMapFallback, out dailyActivityChart);

                            if (dailyActivityChart)
                                activityChartSwitchable = true;

                            chart = null;
                        }
                        if (ctl != null)
                        {
                            if (bDashboardMode)
                                dashboard.AddControl(ctl, sectionTitle);
                            else
                                reportPlaceHolder.Controls.Add(ctl);
                        }
                        // Incremented for every ChartBegin, including charts that add no control.
                        // With a table followed by two charts, the charts get IDs 1 and 2.
                        chartID++;
                        break;
                }
            }

            // A dashboard still open when the list ends is added last.
            if (dashboard != null)
                reportPlaceHolder.Controls.Add(dashboard);

            // Once any dashboard has appeared, the page title becomes "Dashboard" and the filter
            // control switches to its dashboard layout.
            if (bDashboardPossible)
            {
                sectionTitleLabel.Text = WLEReporter.TranslateString("Dashboard");
                reportFilterControl.DashboardPage = true;
            }
            
            // The chart-mode switch appears only when at least one chart reported
            // SwitchableDailyActivity.
            reportFilterControl.ShowChartMode = activityChartSwitchable;
            if (!bRawData)
                reportFilterControl.ShowFilters = false;
        }

        /// <summary>
        /// Turns a reporter error code into translated text. The English text is used as the
        /// default. AccessViolation and FileNotFound share one message, and codes not listed get
        /// the internal-error text. With reportPanelOnly the page frame stays in place and only the
        /// report area shows the error. Otherwise the whole report table is replaced by the
        /// full-page error panel.
        /// </summary>
        protected void ShowError(WLEReportException.ErrorCode ErrorCode, bool reportPanelOnly)
        {
            String text = "";
            switch (ErrorCode)
            {
                case WLEReportException.ErrorCode.DBLocked:
                    text = WLEReporter.TranslateName("errDBLocked", "Cannot show the report as the report database is being updated. Please view the report later.");
                    break;

                case WLEReportException.ErrorCode.DBCorrupted:
                    text = WLEReporter.TranslateName("errDBCorrupted", "Cannot show the report: profile database is corrupted.");
                    break;

                case WLEReportException.ErrorCode.OutOfMemory:
                    text = WLEReporter.TranslateName("errOutOfMemory", "Too much memory is required to show the report. Please select a smaller date range to view the report.");
                    break;

                case WLEReportException.ErrorCode.AccessViolation:
                case WLEReportException.ErrorCode.FileNotFound:
                    text = WLEReporter.TranslateName("errProfileNotFound", "Cannot show the report: no information available for this profile or you do not have rights to access it.");
                    break;

                case WLEReportException.ErrorCode.Timeout:
                    text = WLEReporter.TranslateName("errTimeout", "Operation timed out. You can try to select a smaller date range, remove filters (if used) or view the report at a later time.");
                    break;

                default:
                    text = WLEReporter.TranslateName("errInternal", "Cannot show the report: internal error.");
                    break;
            }

            if (reportPanelOnly)
            {
                reportPlaceHolder.Visible = false;
                reportErrorPanel.Visible = true;
                reportErrorLabel.Text = Server.HtmlEncode(text);
                // Adding the filter control to another placeholder moves it out of its previous
                // parent. This keeps the filters available under the error, so the user can change
                // them and try again.
                filterErrorPlaceHolder.Controls.Add(reportFilterControl);
            }
            else
            {
                fullReportTable.Visible = false;
                fullErrorPanel.Visible = true;
                fullErrorLabel.Text = Server.HtmlEncode(text);
            }
        }

        /// <summary>
        /// Builds and shows the report for UID, with trackedItem for detail reports, over
        /// m_StartDate..m_EndDate. Reporter errors from this call are shown in the report panel
        /// only, and other exceptions propagate. m_Reporter must be open, as ensured by
        /// Page_PreRender.
        /// </summary>
        protected void ShowReport(String UID, String trackedItem)
        {
            if (String.IsNullOrWhiteSpace(UID))
                return;

            List<WLEReporter.ReportCommandInfo> commandList = new List<WLEReporter.ReportCommandInfo>();
            WLEReportException.ErrorCode errorCode = WLEReportException.ErrorCode.OK;
            try
            {
                // The state saved in Page_PreRender records which selection it belongs to. After a
                // switch to another section or item, paging and sorting from the old report are
                // dropped instead of being applied to the new one.
                if (m_ReportState.SelectedUID != m_SelectedUID ||
                    m_ReportState.SelectedTrackedItem != m_SelectedTrackedItem)
                    m_ReportState.Clear();

                m_ReportState.GetItem("*").ShowMap = WLESession.AreFlashChartsEnabled();

                // Filters from the filter control take priority and are stored in the session per
                // profile. When the control has none, as on a first visit, the session copy for
                // this profile is loaded into both the state and the control.
                m_ReportState.Filters = reportFilterControl.SavedFilters;
                if (String.IsNullOrEmpty(m_ReportState.Filters))
                {
                    reportFilterControl.SavedFilters = m_ReportState.Filters = WLESession.GetFilters(m_ProfileID);
                }
                else
                {
                    WLESession.SetFilters(m_ProfileID, m_ReportState.Filters);
                }
                // The daily-activity chart mode is read from the "ChartMode" key of the filter
                // string and sent to the reporter through the shared "*" item.
                m_ReportState.GetItem("*").ActivityChartMode = Utils.GetStringValueFromIniConfig(m_ReportState.Filters, "ChartMode");

                List<WLEReporter.ReportCommandInfo> commandList2 = new List<WLEReporter.ReportCommandInfo>();
                // The report is built into a separate list so that nothing is shown if
                // CreateReport throws midway. Only a complete list is added to commandList.
                m_Reporter.CreateReport(commandList2, UID, trackedItem, m_StartDate, m_EndDate, m_ReportState.ToReporterStateString());

                WLEReporter.ReportCommandInfo info = new WLEReporter.ReportCommandInfo();
                info.command = WLEReporter.ReportCommand.UID;
                info.value = UID;
                commandList.Add(info); //add UID to common report state bucket
                commandList.AddRange(commandList2); //add all report commands to common bucket
            }
            catch (WLEReportException ex)
            {
                errorCode = ex.Code;
            }

            if (errorCode == WLEReportException.ErrorCode.OK)
                ShowReportFromCommandList(commandList);
            else
                ShowError(errorCode, true);
        }

        protected void PrepareProfileList()
        {
            //Get list of profiles
            profileDropDownList.DataTextField = "DisplayName";
            profileDropDownList.DataValueField = "ID";
            // The argument is true only on the first request, not on postbacks.
            profileDropDownList.DataSource = WLESession.GetProfileList(!IsPostBack);
            profileDropDownList.DataBind();

            //Check if m_ProfileID is present in the dropdown list
            bool bFound = true;
            if (String.IsNullOrWhiteSpace(m_ProfileID))
                bFound = false;
            else
            {
                try
                {
                    // Setting a value that is not in the list throws, which marks the profile as
                    // not found.
                    profileDropDownList.SelectedValue = m_ProfileID;
                }
                catch
                {
                    bFound = false;
                }
            }

            //Add empty item if needed
            if (!bFound || m_ProfileID != profileDropDownList.SelectedValue)
            {
                // A blank first item stands for no valid profile, so the list does not show some
                // unrelated profile as selected.
                profileDropDownList.Items.Insert(0, "");
                profileDropDownList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Works out the date range and renders both date pickers. Defaults come from the
        /// reporter's RangeType and its data range min..max. On postback the dates are read back
        /// from the text boxes. The final range is always limited to min..max. It does nothing
        /// while m_Reporter is null.
        /// </summary>
        protected void ProcessDateRangeControls()
        {
            if (m_Reporter == null)
                return;

            DateTime min = m_Reporter.StartDate;
            DateTime max = m_Reporter.EndDate;

            // Default start dates per range type: LastDay is max; Last7Days is max-6, which is
            // seven days counting max; Last30Days is max-29; LastMonth is the first of max's
            // month; any other type is max-6. The start is then raised to min if it falls earlier.
            if (m_StartDate == DateTime.MinValue)
            {
                DateTime st;
                switch (m_Reporter.RangeType)
                {
                    case WLEReporter.DateRangeType.LastDay:
                        st = max;
                        break;

                    case WLEReporter.DateRangeType.Last7Days:
                        st = max.AddDays(-6);
                        break;

                    case WLEReporter.DateRangeType.LastWeek:
                        // Goes back to the configured first day of the week. With max on a
                        // Wednesday (3) and weeks starting on Monday (1), (3-1+7)%7 = 2, so the
                        // start is the Monday two days earlier. Adding 7 keeps the result from
                        // going negative when the first day number is larger than max's day
                        // number.
                        st = max.AddDays(-(((int)max.DayOfWeek - WLESession.GetFirstDayOfWeek() + 7) % 7));
                        break;

                    case WLEReporter.DateRangeType.Last30Days:
                        st = max.AddDays(-29);
                        break;

                    case WLEReporter.DateRangeType.LastMonth:
                        st = new DateTime(max.Year, max.Month, 1);
                        break;

                    default:
                        st = max.AddDays(-6);
                        break;
                }

                if (min < st)
                    m_StartDate = st;
                else
                    m_StartDate = min;
            }

            if (m_EndDate == DateTime.MinValue)
                m_EndDate = max;

            String format = WLESession.GetDateFormat();

            // On postback the text box values replace the defaults computed above. A value that
            // does not match the session date format sets both dates to today.
            if (IsPostBack)
            {
                try
                {
                    m_StartDate = DateTime.ParseExact(startDateTextBox.Text, format, null);
                    m_EndDate = DateTime.ParseExact(endDateTextBox.Text, format, null);
                }
                catch
                {
                    m_StartDate = DateTime.Today;
                    m_EndDate = DateTime.Today;
                }

                // postEventArgumentID is the "__EVENTARGUMENT" field, set by the picker's onSelect
                // below. If the chosen start is after the end, the other end moves to match the
                // picker that was changed. Any other postback moves the start to the end.
                if (m_StartDate > m_EndDate)
                {
                    if (Request.Params[postEventArgumentID] == "DateRange-startDateTextBox")
                        m_EndDate = m_StartDate;

                    else if (Request.Params[postEventArgumentID] == "DateRange-endDateTextBox")
                        m_StartDate = m_EndDate;

                    else
                        m_StartDate = m_EndDate;

                }
            }

            if (m_StartDate < min)
                m_StartDate = min;

            if (m_EndDate > max)
                m_EndDate = max;

            // Read-only fields mean dates are entered only through the datepicker, so the text
            // always matches the format parsed above.
            startDateTextBox.Attributes.Add("readonly", "readonly");
            endDateTextBox.Attributes.Add("readonly", "readonly");

            startDateTextBox.Text = m_StartDate.ToString(format);
            endDateTextBox.Text = m_EndDate.ToString(format);

            //Create the date picker initialization script
            String pickerInitializationScript = @"$(function () {
				$('#startDateTextBox, #endDateTextBox').datepicker({%Localization%
					showOn: 'both',
					buttonImage: 'Files/Calendar.png',
					buttonImageOnly: true,
					dateFormat: '%DateFormat%',
                    firstDay: %FirstDayOfWeek%,
					buttonText: '%SelectDate%',
                    changeMonth: true,
                    changeYear: true,
                    minDate: %MinDate%,
                    maxDate: %MaxDate%,
					onSelect: function( selectedDate ) {
						__doPostBack('reportUpdatePanel', 'DateRange-' + this.id);
						}
					});
		        });";

            StringBuilder sb = new StringBuilder();

            // Localised names are added only when a translation is active. Otherwise the
            // datepicker's own defaults apply.
            if (WLEReporter.IsTranslated())
            {
                sb.Append("prevText: '" + WLEReporter.TranslateString("Prev") + "',");
                sb.Append("nextText: '" + WLEReporter.TranslateString("Next") + "',");

                sb.Append("monthNamesShort: [");

                // One entry per month, with commas between entries and none after the twelfth (i
                // == 11). Where a translation is empty, the invariant abbreviated name is used.
                for (int i = 0; i < 12; i++)
                {
                    String str = WLEReporter.TranslateStringRaw("Date and Time", "s" + System.Globalization.DateTimeFormatInfo.InvariantInfo.MonthNames[i], true);
                    sb.Append("'" + (String.IsNullOrEmpty(str) ? System.Globalization.DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames[i] : str) + "'" + (i == 11 ? "" : ","));
                }

                sb.Append("],");

                sb.Append("dayNamesMin: [");

                for (int i = 0; i < 7; i++)
                {
                    String str = WLEReporter.TranslateStringRaw("Date and Time", "s" + System.Globalization.DateTimeFormatInfo.InvariantInfo.DayNames[i], true);
                    sb.Append("'" + (String.IsNullOrEmpty(str) ? System.Globalization.DateTimeFormatInfo.InvariantInfo.AbbreviatedDayNames[i] : str) + "'" + (i == 6 ? "" : ","));
                }

                sb.Append("],");

                sb.Append("dayNames: [");

                for (int i = 0; i < 7; i++)
                {
                    String str = WLEReporter.TranslateStringRaw("Date and Time", "l" + System.Globalization.DateTimeFormatInfo.InvariantInfo.DayNames[i], true);
                    sb.Append("'" + (String.IsNullOrEmpty(str) ? System.Globalization.DateTimeFormatInfo.InvariantInfo.DayNames[i] : str) + "'" + (i == 6 ? "" : ","));
                }

                sb.Append("],");
            }

            pickerInitializationScript = pickerInitializationScript.Replace("%Localization%", sb.ToString());

            //jQuery datepicker uses different characters to replace .NET date format
            pickerInitializationScript = pickerInitializationScript.Replace("%DateFormat%", format.Replace(@"\/", "/").Replace("M", "m").Replace("yy", "y"));
            pickerInitializationScript = pickerInitializationScript.Replace("%FirstDayOfWeek%", WLESession.GetFirstDayOfWeek().ToString());
            // JavaScript months count from zero, so the script subtracts 1 itself. Month 3 is
            // written as "new Date(Y,3-1,D)".
            pickerInitializationScript = pickerInitializationScript.Replace("%MinDate%", "new Date(" + min.Year.ToString() + "," + min.Month.ToString() + "-1," + min.Day.ToString() + ")");
            pickerInitializationScript = pickerInitializationScript.Replace("%MaxDate%", "new Date(" + max.Year.ToString() + "," + max.Month.ToString() + "-1," + max.Day.ToString() + ")");
            pickerInitializationScript = pickerInitializationScript.Replace("%SelectDate%", WLEReporter.TranslateString("Select date"));

            // Registered through ScriptManager so the pickers are set up again after every async
            // postback that replaces the date fields.
            ScriptManager.RegisterStartupScript(
                this,
                GetType(),
                "InitDatePickers",
                pickerInitializationScript,
                true);
        }

        protected void RegisterMiscScripts()
        {
            // The cancel button on the progress display asks the server, through the
            // ReportWebService proxy, to cancel running reports. It then aborts the pending
            // partial postback, if there is one, so the browser stops waiting for it.
            String progressScript = @"$('#progressCancelButton').button().click(function(){
                Jaltavan.WLEWebApp.ReportWebService.CancelReports();
                var reqMan = Sys.WebForms.PageRequestManager.getInstance();
                if (reqMan.get_isInAsyncPostBack())
                    reqMan.abortPostBack();
            });";

            ScriptManager.RegisterStartupScript(
                this,
                GetType(),
                "UpdateJQueryControls",
                progressScript,
                true);
        }

        /// <summary>
        /// Applies the command in __EVENTARGUMENT. The prefixes "Details-", "PageNav-",
        /// "PageItemCount-", "Sort-", "ChartMap-" and "FlashCharts" each have their own format. A
        /// malformed command returns early and leaves the rest of the state alone. It must run
        /// after m_ReportState has been restored from view state, because it changes that state's
        /// items, and before Page_PreRender, which builds the report from them.
        /// </summary>
        protected void ProcessPostBackCommand()
        {
            String str = Request.Params[postEventArgumentID];
            if (str == null)
                return;

            if (str.StartsWith("Details-"))
            {
                if (str.StartsWith("Details-Goal-"))
                {
                    String value = Utils.HTMLIDToStr(str.Substring("Details-Goal-".Length));
                    m_SelectedUID = UIDGoalProcessor;
                    m_SelectedTrackedItem = value;
                }

                if (str.StartsWith("Details-File-"))
                {
                    String value = Utils.HTMLIDToStr(str.Substring("Details-File-".Length));
                    m_SelectedUID = UIDTrackingProcessor;
                    m_SelectedTrackedItem = value;
                }

                if (str.StartsWith("Details-Item-"))
                {
                    // A '&' is added to the end so that both fields end with one. "A&B" gives the
                    // UID A and the item B. For "A" alone the item is not found, and
                    // m_SelectedTrackedItem keeps its earlier value.
                    String rest = str.Substring("Details-Item-".Length) + "&";
                    int ind = rest.IndexOf('&');
                    if (ind != -1)
                    {
                        m_SelectedUID = Utils.HTMLIDToStr(rest.Substring(0, ind));
                        rest = rest.Substring(ind + 1);
                    }
                    ind = rest.IndexOf('&');
                    if (ind != -1)
                        m_SelectedTrackedItem = Utils.HTMLIDToStr(rest.Substring(0, ind));
                }

                if (str.StartsWith("Details-Visitor-"))
                {
                    String value = Utils.HTMLIDToStr(str.Substring("Details-Visitor-".Length));
                    m_SelectedUID = UIDVisitorDetailsProcessor;
                    m_SelectedTrackedItem = value;
                }

                // A detail view belongs to no tree section, so the tree selection is cleared.
                if (contentsTreeView.SelectedNode != null)
                    contentsTreeView.SelectedNode.Selected = false;
            }
            
            // Format "PageNav-<First|Prev|Next|Last>-<id>$<js>". For example, "PageNav-Next-T1$
            // 42" gives the id decoded from "T1", pos "PageNav-Next-T1" and js "42". Prev and Next
            // stay within 1..PageCount, using the page count the reporter last sent back.
            if (str.StartsWith("PageNav-"))
            {
                int ind = "PageNav-".Length;
                int ind2 = str.IndexOf('-', ind);
                if (ind2 == -1)
                    return;
                ind = ind2 + 1;
                ind2 = str.IndexOf('$', ind);
                String id = "";
                String pos = "";
                if (ind2 != -1)
                {
                    id = Utils.HTMLIDToStr(str.Substring(ind, ind2 - ind));
                    pos = str.Substring(0, ind2);
                }
                else
                    return;

                if (String.IsNullOrWhiteSpace(id))
                    return;

                ind = ind2 + 1;
                String js = "";
                if (ind2 != -1)
                    js = str.Substring(ind).Trim();

                ReportStateItem item = m_ReportState.GetItem(id);
                if (str.StartsWith("PageNav-First-"))
                    item.PageIndex = 1;
                if (str.StartsWith("PageNav-Prev-"))
                    if (item.PageIndex > 1)
                        item.PageIndex--;
                if (str.StartsWith("PageNav-Next-"))
                    if (item.PageIndex < item.PageCount)
                        item.PageIndex++;
                if (str.StartsWith("PageNav-Last-"))
                    item.PageIndex = item.PageCount;

                // The data item tells the client script where to scroll after the partial update:
                // back to the control named by pos and js, or not at all.
                if (reportScriptManager.IsInAsyncPostBack)
                    if (String.IsNullOrWhiteSpace(js))
                        reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-None");
                    else
                        reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-" + pos + "$" + js);
            }

            // Format "PageItemCount-<id>$<count>[$<js>]". A count of zero or less, or one that
            // cannot be read, is ignored. Changing the page size goes back to page 1. Without a
            // second '$', ind2 is -1, so js stays empty even though ind becomes 0.
            if (str.StartsWith("PageItemCount-"))
            {
                int ind = "PageItemCount-".Length;
                int ind2 = str.IndexOf('$', ind);
                String id = "";
                String pos = "";
                if (ind2 != -1)
                {
                    id = Utils.HTMLIDToStr(str.Substring(ind, ind2 - ind));
                    pos = str.Substring(0, ind2);
                }
                else
                    return;

                if (String.IsNullOrWhiteSpace(id))
                    return;

                ind = ind2 + 1;
                ind2 = str.IndexOf('$', ind);
                int ippg = 0;
                if (ind2 != -1)
                    ippg = Utils.StrToInt(str.Substring(ind, ind2 - ind));
                else
                    ippg = Utils.StrToInt(str.Substring(ind));

                if (ippg <= 0)
                    return;

                ind = ind2 + 1;
                String js = "";
                if (ind2 != -1)
                    js = str.Substring(ind).Trim();

                ReportStateItem item = m_ReportState.GetItem(id);
                if (item.ItemsPerPage != ippg)
                {
                    item.ItemsPerPage = ippg;
                    item.PageIndex = 1;
                }

                if (reportScriptManager.IsInAsyncPostBack)
                    if (String.IsNullOrWhiteSpace(js))
                        reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-None");
                    else
                        reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-" + pos + "$" + js);
            }

            // Format "Sort-<id>$<n>", where n may be negative. It is accepted only when bit |n| of
            // SortableColumns is set. With SortableColumns 6 (binary 110), n = 2 or -2 is accepted
            // and n = 0 is ignored. An accepted sort goes back to page 1.
            if (str.StartsWith("Sort-"))
            {
                int ind = "Sort-".Length;
                int ind2 = str.IndexOf('$', ind);
                String id = "";
                if (ind2 != -1)
                    id = Utils.HTMLIDToStr(str.Substring(ind, ind2 - ind));
                else
                    return;

                if (String.IsNullOrWhiteSpace(id))
                    return;
                ind = ind2 + 1;
                int ns = Utils.StrToInt(str.Substring(ind));

                ReportStateItem item = m_ReportState.GetItem(id);
                if ((item.SortableColumns & (1 << Math.Abs(ns))) != 0)
                {
                    item.SortColumn = ns;
                    item.PageIndex = 1;
                }

                if (reportScriptManager.IsInAsyncPostBack)
                    reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-None");
            }

            // Format "ChartMap-<id>$<n>". Any n above zero switches the chart's state item to the
            // map view, and anything else switches it off.
            if (str.StartsWith("ChartMap-"))
            {
                int ind = "ChartMap-".Length;
                int ind2 = str.IndexOf('$', ind);
                String id = "";
                if (ind2 != -1)
                    id = Utils.HTMLIDToStr(str.Substring(ind, ind2 - ind));
                else
                    return;

                if (String.IsNullOrWhiteSpace(id))
                    return;
                ind = ind2 + 1;
                bool bm = Utils.StrToInt(str.Substring(ind)) > 0;

                ReportStateItem item = m_ReportState.GetItem(id);
                item.ShowMap = bm;

                if (reportScriptManager.IsInAsyncPostBack)
                    reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-None");
            }
            
            // "FlashCharts...$<n>" turns Flash charts on for the session when n > 0 and off
            // otherwise. The part before '$' is not checked beyond the prefix.
            if (str.StartsWith("FlashCharts"))
            {
                int ind = str.IndexOf('$');
                if (ind == -1)
                    return;
                bool bCharts = Utils.StrToInt(str.Substring(ind + 1)) > 0;

                WLESession.EnableFlashCharts(bCharts, false);
                if (reportScriptManager.IsInAsyncPostBack)
                    reportScriptManager.RegisterDataItem(reportUpdatePanel, "Scroll-None");
            }
        }

        /// <summary>
        /// Step order matters here. The saved selection is restored first, so a top-level tree
        /// click can then override it. The report state is restored before ProcessPostBackCommand
        /// changes it. The reporter is opened last, because the date range, filters and tree all
        /// read from it. Every failure shows the full-page error, and m_Reporter is left null or
        /// kept open only until Page_Unload.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            profileLabel.Text = WLEReporter.TranslateString("Profile") + ":";
            dateRangeLabel1.Text = WLEReporter.TranslateName("dateRangeLabel1", dateRangeLabel1.Text);
            dateRangeLabel2.Text = WLEReporter.TranslateName("dateRangeLabel2", dateRangeLabel2.Text);

            Label loadingLabel = (Label)reportUpdateProgress.FindControl("loadingLabel");
            loadingLabel.Text = WLEReporter.TranslateString(loadingLabel.Text);

            // Trailing '#' characters are removed because a link's empty anchor can end up in the
            // query value.
            m_ProfileID = (Request.QueryString["id"] ?? "").TrimEnd('#');

            //Restore m_SelectedUID and m_SelectedTrackedItem from ViewState
            if (ViewState["SelectedUID"] != null && ViewState["SelectedTrackedItem"] != null)
            {
                try
                {
                    m_SelectedUID = (String)ViewState["SelectedUID"];
                    m_SelectedTrackedItem = (String)ViewState["SelectedTrackedItem"];
                }
                catch
                {
                    m_SelectedUID = "";
                    m_SelectedTrackedItem = "";
                }
            }

            //Restore selected node from form params - this is required because selection does not go through viewstate
            if (Request.Params[postEventSourceID] == "ctl00$mainContentPlaceHolder$contentsTreeView" &&
                Request.Params[postEventArgumentID].IndexOf(@"\") == -1)
                contentsTreeView_SelectedNodeChanged(this, new EventArgs());

            if (ViewState["ReportState"] != null)
            {
                try
                {
                    m_ReportState = (ReportState)ViewState["ReportState"];
                }
                catch
                {
                }
            }

            // The hidden field passes the browser's Flash result to the session. "0" and "1"
            // switch charts off or on, and any other value leaves the setting as it is.
            if (flashHiddenField.Value == "0")
                WLESession.EnableFlashCharts(false, false);

            if (flashHiddenField.Value == "1")
                WLESession.EnableFlashCharts(true, false);


            ProcessPostBackCommand();

            PrepareProfileList();
            RegisterMiscScripts();

            //Get title of current profile
            String profileName = null;
            if (!String.IsNullOrWhiteSpace(m_ProfileID))
            {
                // The display name is kept in view state, so the reporter is asked for it only on
                // the first request for a profile.
                if (ViewState["ProfileName"] != null)
                {
                    try
                    {
                        profileName = (String)ViewState["ProfileName"];
                    }
                    catch
                    {
                        profileName = null;
                    }
                }

                if (profileName == null)
                {
                    try
                    {
                        profileName = WLEReporter.GetProfileDisplayName(m_ProfileID);
                    }
                    catch (WLEReportException ex)
                    {
                        ShowError(ex.Code, false);
                        // Returning here leaves m_Reporter null, so Page_PreRender shows no report
                        // under the error.
                        return;
                    }
                }

                ViewState["ProfileName"] = profileName;
            }

            if (!String.IsNullOrWhiteSpace(profileName))
                Master.Title = WLEReporter.TranslateString("Report for %ProfileName%").Replace("%ProfileName%", profileName);
            else
                Master.Title = WLEReporter.TranslateString("Report");

            if (!String.IsNullOrWhiteSpace(m_ProfileID))
            {
                m_Reporter = null;
                try
                {
                    m_Reporter = new WLEReporter(HttpContext.Current.Session.SessionID, m_ProfileID, HttpContext.Current.User.Identity.Name, WLEReporter.GetAuthenticationMode(HttpContext.Current.User));
                    m_Reporter.OpenDatabase();

                    ProcessDateRangeControls();

                    reportFilterControl.AvailableFilters = m_Reporter.GetAvailableFilters();

                    // The tree is rebuilt only on a first request or after an earlier load left it
                    // empty. Otherwise the nodes come back from view state.
                    if (contentsTreeView.Nodes.Count == 0 || !IsPostBack)
                        try
                        {
                            if (WLEReporter.IsTranslated())
                                contentsTreeView.Style["white-space"] = "normal";
                            LoadContentsTree();
                            RegisterPopupMenu();
                            // After a fresh build, the first section of the first category becomes
                            // the default selection, replacing any selection restored earlier in
                            // this request.
                            if (contentsTreeView.Nodes.Count > 0 && contentsTreeView.Nodes[0].ChildNodes.Count > 0)
                            {
                                m_SelectedUID = contentsTreeView.Nodes[0].ChildNodes[0].Value;
                                m_SelectedTrackedItem = "";
                            }
                        }
                        catch (WLEReportException ex)
                        {
                            // The reporter stays open on this path, so Page_Unload closes it.
                            ShowError(ex.Code, false);
                            return;
                        }
                }
                catch (WLEReportException ex)
                {
                    ShowError(ex.Code, false);

                    // The reporter is closed and set to null so that Page_PreRender does not try
                    // to build a report from a database that failed to open.
                    if (m_Reporter != null)
                    {
                        m_Reporter.CloseDatabase();
                        m_Reporter.Dispose();
                        m_Reporter = null;
                    }
                }
            }
            else
            {
                //m_ProfileID is empty
                ShowError(WLEReportException.ErrorCode.FileNotFound, false);
            }
        }

        /// <summary>
        /// Clicking a category selects its first section instead. Either way, only the branch
        /// around the selection is left expanded. The node's value, which may be a ';'-joined UID
        /// list, becomes the selection for Page_PreRender. Clearing Selected at the end leaves no
        /// node selected, so a later click on the same node is again a change of selection.
        /// </summary>
        protected void contentsTreeView_SelectedNodeChanged(object sender, EventArgs e)
        {
            if (contentsTreeView.SelectedNode != null && contentsTreeView.SelectedNode.ChildNodes.Count > 0)
            {
                TreeNode node = contentsTreeView.SelectedNode;
                contentsTreeView.CollapseAll();
                node.Expanded = true;
                node.ChildNodes[0].Select();
            }

            // Selecting the child in the block above makes this block run as well, so a category
            // click also ends with that category expanded.
            if (contentsTreeView.SelectedNode != null && contentsTreeView.SelectedNode.ChildNodes.Count == 0 && contentsTreeView.SelectedNode.Parent != null)
            {
                TreeNode node = contentsTreeView.SelectedNode;
                contentsTreeView.CollapseAll();
                node.Parent.Expanded = true;
            }

            m_SelectedUID = contentsTreeView.SelectedNode != null ? contentsTreeView.SelectedNode.Value : "";
            m_SelectedTrackedItem = "";

            if (contentsTreeView.SelectedNode != null)
                contentsTreeView.SelectedNode.Selected = false;
        }

        /// <summary>
        /// The report is built here, after all postback and navigation handlers have set the final
        /// selection. If nothing is selected, the tree's selected node is used. The selection, the
        /// report state and the date range are then saved to view state, to the "__ExportState"
        /// hidden field and, for async postbacks, to browser history.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            if (m_Reporter != null)
            {
                if (String.IsNullOrWhiteSpace(m_SelectedUID))
                {
                    m_SelectedUID = contentsTreeView.SelectedNode != null ? contentsTreeView.SelectedNode.Value : "";
                    m_SelectedTrackedItem = "";
                }
                try
                {
                    if (!String.IsNullOrWhiteSpace(m_SelectedUID))
                        ShowReport(m_SelectedUID, m_SelectedTrackedItem);
                }
                catch (WLEReportException ex)
                {
                    // Reporter errors that get this far replace the whole page with an error and
                    // release the reporter early.
                    ShowError(ex.Code, false);
                    m_Reporter.CloseDatabase();
                    m_Reporter.Dispose();
                    m_Reporter = null;
                }
            }

            ViewState["SelectedUID"] = m_SelectedUID;
            ViewState["SelectedTrackedItem"] = m_SelectedTrackedItem;
            m_ReportState.SelectedUID = m_SelectedUID;
            m_ReportState.SelectedTrackedItem = m_SelectedTrackedItem;
            // Filters are stored in the session and in the filter control, not in view state, so
            // they are blanked before the state is saved.
            m_ReportState.Filters = "";
            ViewState["ReportState"] = m_ReportState;
            m_ReportState.StartDate = m_StartDate;
            m_ReportState.EndDate = m_EndDate;
            // The export field is built from the complete state, dates included, after all changes
            // for this request.
            ScriptManager.RegisterHiddenField(this, "__ExportState", m_ReportState.SaveToString());

            // A history point is added only for async postbacks that are not themselves history
            // navigation, so going back does not record a new entry. It is skipped for Opera.
            // reportScriptManager_Navigate reads the keys "uid", "item", "start" and "end".
            if (!Utils.IsOpera() && reportScriptManager.IsInAsyncPostBack && !reportScriptManager.IsNavigating)
            {
                System.Collections.Specialized.NameValueCollection state = new System.Collections.Specialized.NameValueCollection();
                state["uid"] = m_SelectedUID;
                if (!String.IsNullOrWhiteSpace(m_SelectedTrackedItem))
                    state["item"] = m_SelectedTrackedItem;
                state["start"] = startDateTextBox.Text;
                state["end"] = endDateTextBox.Text;
                reportScriptManager.AddHistoryPoint(state, null);
            }

            // No node is left selected, so that clicking the same node again raises a change.
            if (contentsTreeView.SelectedNode != null)
                contentsTreeView.SelectedNode.Selected = false;
        }

        /// <summary>
        /// Closes and disposes the reporter at the end of every request that opened one.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            if (m_Reporter != null)
            {
                m_Reporter.CloseDatabase();
                m_Reporter.Dispose();
                m_Reporter = null;
            }
        }

        /// <summary>
        /// Restores a browser history entry stored by Page_PreRender. The UID is looked up among
        /// second-level tree nodes by exact value. An entry without a UID falls back to the first
        /// section of the first category. Saved dates are put back into the text boxes and checked
        /// again by ProcessDateRangeControls. The new selection is left for Page_PreRender to
        /// render, and reportUpdatePanel is forced to update.
        /// </summary>
        protected void reportScriptManager_Navigate(object sender, HistoryEventArgs e)
        {
            if (Utils.IsOpera())
                return;
            String uid = e.State["uid"];
            String item = e.State["item"];

            if (!String.IsNullOrWhiteSpace(uid))
            {
                foreach (TreeNode node in contentsTreeView.Nodes)
                {
                    bool bFound = false;
                    foreach (TreeNode child in node.ChildNodes)
                        if (child.Value == uid)
                        {
                            // TreeNode.Select changes the selection without raising
                            // SelectedNodeChanged, so m_SelectedUID is set directly below.
                            child.Select();
                            bFound = true;
                            break;
                        }
                    if (bFound)
                        break;
                }
            }
            else
                uid = "";

            if (String.IsNullOrWhiteSpace(item))
                item = "";

            if (!String.IsNullOrWhiteSpace(uid))
            {
                m_SelectedUID = uid;
                m_SelectedTrackedItem = item;
            }
            else
                if (contentsTreeView.Nodes.Count > 0 &&
                    contentsTreeView.Nodes[0].ChildNodes.Count > 0)
                {
                    m_SelectedUID = contentsTreeView.Nodes[0].ChildNodes[0].Value;
                    m_SelectedTrackedItem = "";
                }

            // Detail views have no section of their own, so no tree node stays selected for them.
            if (!String.IsNullOrWhiteSpace(m_SelectedTrackedItem))
                if (contentsTreeView.SelectedNode != null)
                    contentsTreeView.SelectedNode.Selected = false;

            if (e.State["start"] != null && e.State["end"] != null)
            {
                startDateTextBox.Text = e.State["start"];
                endDateTextBox.Text = e.State["end"];
                // The dates are already set in this request, so no defaults are applied again. The
                // restored text is parsed as a postback value and limited to the data range.
                ProcessDateRangeControls();
            }

            // The UID is encoded as a JavaScript string so that the client-side tree highlights
            // the restored section even if its value contains quotes or backslashes.
            ScriptManager.RegisterStartupScript(this, GetType(),
                "SelectTreeNode", 
                "MyTreeView_SelectNodeByData(\"mainContentPlaceHolder_contentsTreeView\",\"" + HttpUtility.JavaScriptStringEncode(m_SelectedUID) + "\", false);",
                true);

            // Forces the report panel to refresh, because the history navigation itself may not
            // have been raised by a control inside that panel.
            reportUpdatePanel.Update();
        }
    }
}
