<%@ Control Language="C#" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ReportChartControl" %>
<%@ Register Assembly="System.Web.DataVisualization" Namespace="System.Web.UI.DataVisualization.Charting" TagPrefix="asp" %>
<asp:Panel ID="titlePanel" runat="server" CssClass="ReportItemTitle">
    <asp:Label ID="titleLabel" runat="server" />
</asp:Panel>
<asp:Chart ID="chart" runat="server" EnableViewState="false" />
<asp:Panel ID="infoPanel" runat="server" CssClass="ItemInformation" Visible="false">
    <asp:Label ID="infoLabel" runat="server" />
</asp:Panel>
