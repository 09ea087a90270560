<%@ Control Language="C#" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ReportDashboardControl" %>
<asp:Table ID="dashboardTable" runat="server" CssClass="Dashboard" CellSpacing="10" CellPadding="0" Width="100%" EnableViewState="false" />
