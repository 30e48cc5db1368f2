<%@ Page Language="C#" AutoEventWireup="true" Inherits="OnDocAPI_NetFramework.PDFViewer" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>PDF</title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
