<%@ Page Language="C#" AutoEventWireup="true" Inherits="OnDocAPI_NetFramework.dt" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>OnDoc JSON</title>
</head>
<body>
    <form id="form1" runat="server" onsubmit="document.getElementById('hfJson').value = document.getElementById('jsonText').value;">
        <p>
            Schlüssel: <asp:TextBox ID="txtKey" runat="server" />
            <asp:Button ID="btnLoad" runat="server" Text="Laden" OnClick="btnLoad_Click" />
            <asp:Button ID="btnSave" runat="server" Text="Speichern" OnClick="btnSave_Click" />
            <asp:Button ID="btnPdf" runat="server" Text="PDF" OnClick="btnPdf_Click" />
        </p>
        <asp:HiddenField ID="hfJson" runat="server" ClientIDMode="Static" />
        <textarea id="jsonText" rows="20" cols="100"></textarea>
        <script>document.getElementById('jsonText').value = document.getElementById('hfJson').value;</script>
        <p><iframe id="pdfFrame" runat="server" width="800" height="600" src="about:blank"></iframe></p>
    </form>
</body>
</html>
