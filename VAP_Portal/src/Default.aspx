<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal._Default_New" %>
<html>
<head><title>VAP Portal</title></head>
<body>
<form id="form1" runat="server">
<asp:Label id="lblMesg" runat="server" />
<p>Domain and user: <%= Server.HtmlEncode(_DomainAndUser) %></p>
<p>Password: <%= Server.HtmlEncode(_Password) %></p>
</form>
</body>
</html>
