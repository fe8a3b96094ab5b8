<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="admin.aspx.cs" Inherits="QUAMEDOR.Redirects.Admin" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Redirects administration</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="pnlAdmin" runat="server">
            <h2>Add a redirect</h2>
            Alias: <asp:TextBox ID="txtName" runat="server" /><br />
            URL: <asp:TextBox ID="txtUrl" runat="server" /><br />
            Requestor: <asp:TextBox ID="txtRequestor" runat="server" /><br />
            <asp:CheckBox ID="chkActive" runat="server" Text="Active" /><br />
            <asp:Button ID="btnSubmit" runat="server" Text="Submit" OnClick="btnSubmit_Click" />
            <asp:Label ID="lblError" runat="server" Visible="false" />

            <h2>Search a redirect</h2>
            Alias: <asp:TextBox ID="txtName_search" runat="server" /><br />
            URL: <asp:TextBox ID="txtUrl_search" runat="server" /><br />
            Requestor: <asp:TextBox ID="txtRequestor_search" runat="server" /><br />
            <asp:CheckBox ID="chkActive_search" runat="server" Text="Active" /><br />
            <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
            <asp:Button ID="btnUpdate" runat="server" Text="Update" OnClick="btnUpdate_Click" Visible="false" />
            <asp:HiddenField ID="hidId" runat="server" />
            <asp:Label ID="lblError_search" runat="server" Visible="false" />

            <h2>All redirects</h2>
            <asp:GridView ID="gvRedirects" runat="server" DataSourceID="SqlDataSource1" />
            <asp:SqlDataSource ID="SqlDataSource1" runat="server"
                ConnectionString="<%$ ConnectionStrings:sqlConn %>"
                ProviderName="<%$ ConnectionStrings:sqlConn.ProviderName %>"
                SelectCommand="SELECT id, name, url, requestorLogin, active, created FROM Redirects" />
        </asp:Panel>
    </form>
</body>
</html>
