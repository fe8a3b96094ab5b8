<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="QUAMEDOR.Redirects._Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Redirects</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
