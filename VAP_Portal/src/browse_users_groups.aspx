<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.browse_users_groups" %>
<html>
<head><title>Browse users and groups</title></head>
<body>
<form method="post">
<p>Domain: <select name="txtDomain">
<% foreach (string domain in domains_found) { string[] items = domain.Split('|'); %>
<option value="<%= Server.HtmlEncode(items[2]) %>"<%= items[2] == Request.Form["txtDomain"] ? " selected=\"selected\"" : "" %>><%= Server.HtmlEncode(items[0] + " (" + items[2] + ")") %></option>
<% } %>
</select>
Name <select name="comparator"><option value="contain">contains</option><option value="is">is</option><option value="start">starts with</option></select>
<input type="text" name="txtName" /> <input type="submit" name="btnFindNow" value="find now" /></p>
<p>Users (separated by ;): <input type="text" name="txtUser" value="<%= Server.HtmlEncode(strUser) %>" />
<input type="submit" value="check users" /></p>
</form>
<p><%= Server.HtmlEncode(strMesg) %></p>
<p>User exists: <%= isUserExists %></p>
<table>
<tr><th>Class</th><th>Name</th><th>Account</th></tr>
<% if (users_groups != null) foreach (string entry in users_groups) { %>
<tr><% foreach (string field in entry.Split('|')) { %><td><%= Server.HtmlEncode(field) %></td><% } %></tr>
<% } %>
</table>
</body>
</html>
