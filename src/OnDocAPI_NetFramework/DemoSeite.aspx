<%@ Page Language="C#" AutoEventWireup="true" Inherits="OnDocAPI_NetFramework.DemoSeite" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>OnDoc</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>OnDoc</h1>
        <p>Version: <asp:Label ID="lblVersion" runat="server" /> &nbsp; Laufzeit: <asp:Label ID="lblUptime" runat="server" /></p>
        <p><asp:Label ID="lblLoginError" runat="server" ForeColor="Red" /></p>
        <p>
            Benutzer: <asp:TextBox ID="txtUserID" runat="server" />
            Passwort: <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
            <asp:Button ID="btnLogin" runat="server" Text="Anmelden" OnClick="btnLogin_Click" />
        </p>
        <p>
            <asp:Button ID="Button1" runat="server" Text="CLM" OnClick="OpenPage1" Visible="false" />
            <asp:Button ID="Button2" runat="server" Text="JSON-Viewer" OnClick="OpenPage2" Visible="false" />
        </p>
    </form>
</body>
</html>
