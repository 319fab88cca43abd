<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.bulletins.SetupDatabase" %>
<html>
<head><title>Bulletins database</title></head>
<body>
<p><%= strMesg %></p>
<form method="post">
<p>Type: <select name="dbType">
<% foreach (string type in new string[] { "mssql", "mysql", "oracle" }) { %>
<option value="<%= type %>"<%= type == dbType ? " selected=\"selected\"" : "" %>><%= type %></option>
<% } %>
</select></p>
<p>Server: <input type="text" name="dbServer" value="<%= Server.HtmlEncode(dbServer) %>" />
Instance: <input type="text" name="dbInstance" value="<%= Server.HtmlEncode(dbInstance) %>" />
Port: <input type="text" name="dbPort" value="<%= Server.HtmlEncode(dbPort) %>" /></p>
<p>User: <input type="text" name="dbUser" value="<%= Server.HtmlEncode(dbUser) %>" />
Password: <input type="password" name="dbPasswd" value="<%= Server.HtmlEncode(dbPasswd) %>" />
Database: <input type="text" name="dbName" value="<%= Server.HtmlEncode(dbName) %>" /></p>
<p><input type="submit" name="actionverb" value="test" /> <input type="submit" name="actionverb" value="save" /></p>
</form>
</body>
</html>
