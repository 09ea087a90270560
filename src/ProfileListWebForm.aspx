<%@ Page Language="C#" MasterPageFile="~/MainWebForm.Master" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ProfileListWebForm" %>
<asp:Content ID="mainContent" ContentPlaceHolderID="mainContentPlaceHolder" runat="server">
    <asp:Panel ID="fullErrorPanel" runat="server" CssClass="ErrorPanel" Visible="false">
        <asp:Label ID="fullErrorLabel" runat="server" />
    </asp:Panel>
    <asp:GridView ID="profileGridView" runat="server" AutoGenerateColumns="false" CellPadding="4" CssClass="ProfileGrid"
        OnRowDataBound="profileGridView_RowDataBound">
        <Columns>
            <asp:BoundField DataField="DisplayName" HeaderText="Profile" />
            <asp:TemplateField HeaderText="Report">
                <ItemTemplate>
                    <asp:HyperLink ID="ReportLink" runat="server" Text="View report"
                        NavigateUrl='<%# "ReportWebForm.aspx?id=" + HttpUtility.UrlEncode((string)Eval("ID")) %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
