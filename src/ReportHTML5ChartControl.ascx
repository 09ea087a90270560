<%@ Control Language="C#" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ReportHTML5ChartControl" %>
<asp:Panel ID="titlePanel" runat="server" CssClass="ReportItemTitle">
    <asp:Label ID="titleLabel" runat="server" /><asp:PlaceHolder ID="controlsPlaceHolder" runat="server" />
</asp:Panel>
<asp:PlaceHolder ID="chartPlaceHolder" runat="server" />
<asp:Panel ID="infoPanel" runat="server" CssClass="ItemInformation" Visible="false">
    <asp:Label ID="infoLabel" runat="server" />
</asp:Panel>
