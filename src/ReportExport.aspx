<%@ Page Language="C#" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.ReportExport" EnableEventValidation="false" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Export - WebLog Expert</title>
    <link href="Files/WLEWebApp.css" rel="stylesheet" type="text/css" />
</head>
<body>
    <form id="reportExportForm" runat="server">
        <asp:Panel ID="fullErrorPanel" runat="server" CssClass="ErrorPanel">
            <asp:Label ID="fullErrorLabel" runat="server" />
        </asp:Panel>
    </form>
</body>
</html>
