<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.ReadTSWebApps" %>
<html>
<head><title>Terminal server applications</title></head>
<body>
<p><a href="TSAppEdit.aspx">New application</a></p>
<table>
<tr><th>Id</th><th>Program</th><th>Name</th><th>Path</th><th>Icon</th><th>Short path</th><th>In TS Web Access</th><th>Host</th><th>Port</th><th>Gateway</th><th>Parent</th><th>Type</th><th></th></tr>
<% if (myAppList != null) foreach (VAP_Portal.AppData app in myAppList) { %>
<tr><td><%= app.Prog_id %></td><td><%= Server.HtmlEncode(app.Prog_name) %></td><td><%= Server.HtmlEncode(app.Name) %></td>
<td><%= Server.HtmlEncode(app.Path) %></td><td><%= Server.HtmlEncode(app.IconPath) %></td><td><%= Server.HtmlEncode(app.ShortPath) %></td>
<td><%= app.ShowInTSWA ? "yes" : "no" %></td><td><%= Server.HtmlEncode(app.Host) %></td><td><%= Server.HtmlEncode(app.Port) %></td>
<td><%= Server.HtmlEncode(app.Gateway) %></td><td><%= app.Parent_id %></td><td><%= Server.HtmlEncode(app.Prog_type) %></td>
<td><form method="post" action="TSAppEdit.aspx"><input type="hidden" name="prog_id" value="<%= app.Prog_id %>" />
<input type="submit" name="to_do" value="View" /> <input type="submit" name="to_do" value="Edit" /></form>
<form method="post"><input type="hidden" name="Prog_id" value="<%= app.Prog_id %>" />
<input type="hidden" name="prog_name" value="<%= Server.HtmlEncode(app.Prog_name) %>" />
<input type="submit" name="to_do" value="Delete" /></form></td></tr>
<% } %>
</table>
</body>
</html>
