<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.saveUsageLogs" %>
<html>
<head><title>Usage log</title></head>
<body>
<% if (!string.IsNullOrEmpty(Request.Form["prog_name"])) { %><p>saved</p><% } %>
<form method="post">
<p>Domain: <input type="text" name="domain" /> User name: <input type="text" name="username" />
Program: <input type="text" name="prog_name" /> <input type="submit" value="save" /></p>
</form>
</body>
</html>
