<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.browse_apps" %>
<html>
<head><title>Application folders</title></head>
<body>
<table>
<tr><th>Name</th><th>Program</th><th>Path</th><th>Icon</th></tr>
<% if (myFolderList != null) foreach (VAP_Portal.AppData app in myFolderList) { %>
<tr><td><%= Server.HtmlEncode(app.Name) %></td><td><%= Server.HtmlEncode(app.Prog_name) %></td>
<td><%= Server.HtmlEncode(app.Path) %></td><td><%= Server.HtmlEncode(app.IconPath) %></td></tr>
<% } %>
</table>
</body>
</html>
