<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.demo.logon" %>
<html>
<head><title>Demo sign in</title></head>
<body>
<form method="post">
<p><%= Server.HtmlEncode(errorText) %></p>
<p>Domain: <select name="txtDomain">
<% foreach (string domain in domains_in_LAN) { string[] items = domain.Split('|'); %>
<option value="<%= Server.HtmlEncode(items[2]) %>"><%= Server.HtmlEncode(items[0] + " (" + items[2] + ")") %></option>
<% } %>
</select></p>
<p>User name: <input type="text" name="txtUsername" /></p>
<p>Password: <input type="password" name="txtPassword" /></p>
<p><input type="checkbox" name="chkPersist" value="1" /> Remember me</p>
<p><input type="submit" value="Sign in" /></p>
</form>
</body>
</html>
