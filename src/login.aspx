<%@ Page Language="C#" MasterPageFile="~/MainWebForm.Master" AutoEventWireup="true" Inherits="Jaltavan.WLEWebApp.LoginWebForm" %>
<asp:Content ID="mainContent" ContentPlaceHolderID="mainContentPlaceHolder" runat="server">
    <table class="LoginTable" cellspacing="0" cellpadding="4">
        <tr>
            <td><asp:Label ID="userNameLabel" runat="server" AssociatedControlID="userNameEdit" /></td>
            <td><asp:TextBox ID="userNameEdit" runat="server" Width="200px" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="passwordLabel" runat="server" AssociatedControlID="passwordEdit" /></td>
            <td><asp:TextBox ID="passwordEdit" runat="server" TextMode="Password" Width="200px" /></td>
        </tr>
        <tr>
            <td></td>
            <td><asp:CheckBox ID="rememberCheck" runat="server" Text="Stay logged in" /></td>
        </tr>
        <tr id="messageRow" runat="server" visible="false">
            <td></td>
            <td><asp:Label ID="messageLabel" runat="server" CssClass="ErrorMessage" /></td>
        </tr>
        <tr>
            <td></td>
            <td><asp:Button ID="LoginButton" runat="server" Text="Login" OnClick="LoginButton_Click" /></td>
        </tr>
    </table>
</asp:Content>
