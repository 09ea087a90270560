<%@ Control Language="C#" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ReportTableControl" %>
<asp:Panel ID="titlePanel" runat="server" CssClass="ReportItemTitle">
    <asp:Label ID="titleLabel" runat="server" />
</asp:Panel>
<wle:UpdatePanel ID="tableUpdatePanel" runat="server" UpdateMode="Conditional" ClientIDMode="Static">
    <ContentTemplate>
        <asp:Table ID="table" runat="server" CssClass="ReportTable" CellSpacing="0" CellPadding="3" GridLines="Both" BorderWidth="1" Width="100%" EnableViewState="false" />
    </ContentTemplate>
</wle:UpdatePanel>
<asp:Panel ID="infoPanel" runat="server" CssClass="ItemInformation" Visible="false">
    <asp:Label ID="infoLabel" runat="server" />
</asp:Panel>
