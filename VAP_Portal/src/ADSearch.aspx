<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.ADSearch" %>
<html>
<head><title>Directory search</title></head>
<body>
<p>Domain: <%= Server.HtmlEncode(myDomain) %></p>
<form method="post" action="searchAD.aspx">
<p>Domain: <input type="text" name="txtDomain" value="<%= Server.HtmlEncode(myDomain) %>" />
Name: <input type="text" name="txtName" /> Title: <input type="text" name="txtTitle" />
City: <input type="text" name="txtCity" /> Department: <input type="text" name="txtDept" />
Manager: <input type="text" name="txtManager" /> Group: <input type="text" name="txtGroup" /> OU: <input type="text" name="txtOU" />
Status: <select name="txtStatus"><option value="">any</option><option value="active">active</option><option value="disable">disabled</option></select>
<input type="checkbox" name="isLockout" value="1" /> locked out
<input type="checkbox" name="isPwdExpired" value="1" /> password expired
<input type="checkbox" name="isAcctExpired" value="1" /> account expired
<input type="submit" value="search" /></p>
</form>
</body>
</html>
