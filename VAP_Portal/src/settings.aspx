<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.settings" %>
<html>
<head><title>Administration settings</title></head>
<body>
<p><%= Server.HtmlEncode(strMesg) %></p>
<p><%= Server.HtmlEncode(trialWarning) %></p>
<form method="post">
<input type="hidden" name="txtDataDateStr" value="<%= Server.HtmlEncode(dataDateStr) %>" />
<p>Impersonation account: <input type="text" name="txtUsername" value="<%= Server.HtmlEncode(userName) %>" />
Password: <input type="password" name="txtPassword" value="<%= Server.HtmlEncode(password) %>" /></p>
<p>Allowed domains (comma separated): <input type="text" name="txtDomainList" value="<%= Server.HtmlEncode(domainAllowedList) %>" /></p>
<p><input type="submit" value="save" /></p>
<p>Product code: <input type="text" name="txtProductCode" value="<%= Server.HtmlEncode(productCode) %>" />
Licensed to: <input type="text" name="txtLicenseTo" value="<%= Server.HtmlEncode(licenseTo) %>" />
<input type="submit" name="actionVerb" value="save license" /></p>
</form>
</body>
</html>
