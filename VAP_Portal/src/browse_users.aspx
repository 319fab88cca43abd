<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.browse_users" %>
<html>
<head><title>Browse users</title></head>
<body>
<form method="post">
<p>Domain: <input type="text" name="txtDomain" value="<%= Server.HtmlEncode(strDomain) %>" />
Name <select name="comparator"><option value="contain">contains</option><option value="is">is</option><option value="start">starts with</option></select>
<input type="text" name="txtName" />
<input type="hidden" name="txtUser" value="<%= Server.HtmlEncode(strUser) %>" />
<input type="hidden" name="txtLDAPPath" value="<%= Server.HtmlEncode(strLDAPPath) %>" />
<input type="submit" value="find" /></p>
</form>
<p><%= Server.HtmlEncode(strMesg) %></p>
<table>
<tr><th>Account</th><th>Display name</th><th>Given name</th><th>Surname</th><th>Entry</th><th>State</th></tr>
<% if (users != null) foreach (string user in users) { %>
<tr><% foreach (string field in user.Split('|')) { %><td><%= Server.HtmlEncode(field) %></td><% } %></tr>
<% } %>
</table>
</body>
</html>
