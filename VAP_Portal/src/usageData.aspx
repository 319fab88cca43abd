<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.usageData" %>
<html>
<head><title>Usage data</title></head>
<body>
<table>
<tr><th>Start time</th><th>User</th><th>Program</th><th>Remarks</th><th>Address</th></tr>
<% while (dbReader != null && dbReader.Read()) { %>
<tr><td><%= Server.HtmlEncode(Convert.ToString(dbReader["StartTime"])) %></td><td><%= Server.HtmlEncode(Convert.ToString(dbReader["Username"])) %></td>
<td><%= Server.HtmlEncode(Convert.ToString(dbReader["Prog_name"])) %></td><td><%= Server.HtmlEncode(Convert.ToString(dbReader["Remarks"])) %></td>
<td><%= Server.HtmlEncode(Convert.ToString(dbReader["IPAddr"])) %></td></tr>
<% } %>
</table>
</body>
</html>
