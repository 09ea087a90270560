<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="FilterControl.ascx.cs" Inherits="Jaltavan.WLEWebApp.FilterControl" %>

<div id="mainDiv" runat="server">
    <asp:HiddenField ID="FilterControl_IniValueField" runat="server" EnableViewState="False" />
</div>
