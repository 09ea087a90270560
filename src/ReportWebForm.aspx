<%@ Page Language="C#" MasterPageFile="~/MainWebForm.Master" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ReportWebForm" EnableEventValidation="false" EnableSessionState="ReadOnly" %>
<%-- No event validation here and in ReportExport.aspx: Mono's LosFormatter(bool, string), which this page and ReportState
     use, overwrites the validation key, so the field would not be read back after another report or export --%>
<%@ Import Namespace="System.Linq" %>
<%@ Register Src="~/Files/FilterControl.ascx" TagPrefix="wle" TagName="FilterControl" %>
<asp:Content ID="headContent" ContentPlaceHolderID="headContentPlaceHolder" runat="server">
    <link href="Files/jquery/jquery-ui.min.css" rel="stylesheet" type="text/css" />
    <link href="Files/menu/jquery.contextMenu.min.css" rel="stylesheet" type="text/css" />
    <script src="Files/jquery/jquery.min.js" type="text/javascript"></script>
    <script src="Files/jquery/jquery-ui.min.js" type="text/javascript"></script>
    <script src="Files/menu/jquery.contextMenu.min.js" type="text/javascript"></script>
    <script src="Files/ReportWebForm.js" type="text/javascript"></script>
</asp:Content>
<asp:Content ID="navigationContent" ContentPlaceHolderID="navigationContentPlaceHolder" runat="server">
    <asp:Label ID="profileLabel" runat="server" />
    <asp:DropDownList ID="profileDropDownList" runat="server" EnableViewState="false"
        onchange="if (this.value) window.location = 'ReportWebForm.aspx?id=' + encodeURIComponent(this.value);" />
</asp:Content>
<asp:Content ID="mainContent" ContentPlaceHolderID="mainContentPlaceHolder" runat="server">
    <wle:ScriptManager ID="reportScriptManager" runat="server" EnablePartialRendering="true" OnNavigate="reportScriptManager_Navigate">
        <Services>
            <asp:ServiceReference Path="~/ReportWebService.asmx" />
        </Services>
    </wle:ScriptManager>
    <asp:HiddenField ID="flashHiddenField" runat="server" ClientIDMode="Static" />
    <wle:UpdateProgress ID="backgroundReportUpdateProgress" runat="server" AssociatedUpdatePanelID="dateRangeUpdatePanel"><ProgressTemplate></ProgressTemplate></wle:UpdateProgress>
    <asp:Panel ID="fullErrorPanel" runat="server" CssClass="ErrorPanel" Visible="false">
        <asp:Label ID="fullErrorLabel" runat="server" />
    </asp:Panel>
    <table id="fullReportTable" runat="server" class="FullReport" cellspacing="0" cellpadding="0">
        <tr>
            <td class="ContentsCell">
                <div id="contentsDiv" runat="server" class="Contents">
                    <wle:UpdatePanel ID="dateRangeUpdatePanel" runat="server" UpdateMode="Always">
                        <ContentTemplate>
                            <div class="DateRange">
                                <asp:Label ID="dateRangeLabel1" runat="server" Text="From:" />
                                <asp:TextBox ID="startDateTextBox" runat="server" ClientIDMode="Static" CssClass="DateBox" />
                                <asp:Label ID="dateRangeLabel2" runat="server" Text="To:" />
                                <asp:TextBox ID="endDateTextBox" runat="server" ClientIDMode="Static" CssClass="DateBox" />
                            </div>
                        </ContentTemplate>
                    </wle:UpdatePanel>
                    <wle:TreeView ID="contentsTreeView" runat="server" ShowExpandCollapse="true" CssClass="ContentsTree"
                        OnSelectedNodeChanged="contentsTreeView_SelectedNodeChanged" />
                    <script type="text/javascript">MyTreeView_Values = {<%= String.Join(",", contentsTreeView.Nodes.Cast<TreeNode>().SelectMany((category, i) =>
                        category.ChildNodes.Cast<TreeNode>().Select((node, j) => "'" + HttpUtility.JavaScriptStringEncode(node.Value) + "':'" + i + "_" + j + "'"))) %>};</script>
                </div>
            </td>
            <td class="ReportCell">
                <wle:UpdateProgress ID="reportUpdateProgress" runat="server" AssociatedUpdatePanelID="reportUpdatePanel" DisplayAfter="300">
                    <ProgressTemplate>
                        <div class="Progress">
                            <asp:Label ID="loadingLabel" runat="server" Text="Loading..." />
                            <input type="button" id="progressCancelButton" value="Cancel" />
                        </div>
                    </ProgressTemplate>
                </wle:UpdateProgress>
                <wle:UpdatePanel ID="reportUpdatePanel" runat="server" UpdateMode="Conditional" ClientIDMode="Static">
                    <ContentTemplate>
                        <div class="SectionTitle"><asp:Label ID="sectionTitleLabel" runat="server" /></div>
                        <asp:PlaceHolder ID="reportPlaceHolder" runat="server" EnableViewState="false">
                            <wle:FilterControl ID="reportFilterControl" runat="server" />
                        </asp:PlaceHolder>
                        <asp:Panel ID="reportErrorPanel" runat="server" Visible="false">
                            <asp:PlaceHolder ID="filterErrorPlaceHolder" runat="server" />
                            <asp:Label ID="reportErrorLabel" runat="server" CssClass="ErrorMessage" />
                        </asp:Panel>
                    </ContentTemplate>
                    <Triggers>
                        <asp:AsyncPostBackTrigger ControlID="contentsTreeView" />
                    </Triggers>
                </wle:UpdatePanel>
            </td>
        </tr>
    </table>
</asp:Content>
