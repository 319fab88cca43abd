<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.admin.Sessions" %>
<html>
<head><title>Terminal sessions</title></head>
<body>
<form method="post">
<p>Server: <input type="text" name="serverName" value="<%= Server.HtmlEncode(Request.Form["serverName"] ?? Environment.MachineName) %>" />
<input type="submit" name="list" value="list" /></p>
<table>
<tr><th></th><th>Id</th><th>User</th><th>Client</th><th>Address</th><th>Logon time</th><th>State</th><th>Station</th></tr>
<% foreach (string userSession in userSessions) { string[] fields = userSession.Split('|'); %>
<tr><td><input type="checkbox" name="id_<%= fields[0] %>" value="1" /></td>
<% foreach (string field in fields) { %><td><%= Server.HtmlEncode(field) %></td><% } %></tr>
<% } %>
</table>
<p>Message: <input type="text" name="message" /></p>
<p><input type="submit" name="verb" value="disconnect" />
<input type="submit" name="verb" value="log off" />
<input type="submit" name="verb" value="send message" /></p>
</form>
</body>
</html>
