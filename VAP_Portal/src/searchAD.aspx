<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.ADResults" %>
<html>
<head><title>Directory search</title></head>
<body>
<form method="post">
<p>Domain: <input type="text" name="txtDomain" value="<%= Server.HtmlEncode(Request.Form["txtDomain"]) %>" />
Name: <input type="text" name="txtName" /> Title: <input type="text" name="txtTitle" />
City: <input type="text" name="txtCity" /> Department: <input type="text" name="txtDept" />
Manager: <input type="text" name="txtManager" /> Group: <input type="text" name="txtGroup" /> OU: <input type="text" name="txtOU" />
Status: <select name="txtStatus"><option value="">any</option><option value="active">active</option><option value="disable">disabled</option></select>
<input type="checkbox" name="isLockout" value="1" /> locked out
<input type="checkbox" name="isPwdExpired" value="1" /> password expired
<input type="checkbox" name="isAcctExpired" value="1" /> account expired
<input type="submit" value="search" /></p>
</form>
<p><%= Server.HtmlEncode(strMesg) %></p>
<table>
<tr><th>Account</th><th>Display name</th><th>Title</th><th>Department</th><th>City</th><th>E-mail</th><th>Telephone</th><th>Mobile</th><th>Manager</th><th>Member of</th></tr>
<% if (contacts != null) foreach (VAP_Portal.LDAPData c in contacts) { %>
<tr><td><%= Server.HtmlEncode(c.sAMAccountName) %></td><td><%= Server.HtmlEncode(c.displayName) %></td><td><%= Server.HtmlEncode(c.title) %></td>
<td><%= Server.HtmlEncode(c.department) %></td><td><%= Server.HtmlEncode(c.l) %></td><td><%= Server.HtmlEncode(c.mail) %></td>
<td><%= Server.HtmlEncode(c.telephoneNumber) %></td><td><%= Server.HtmlEncode(c.mobile) %></td><td><%= Server.HtmlEncode(c.manager) %></td>
<td><%= Server.HtmlEncode(c.memberOf) %></td></tr>
<% } %>
</table>
</body>
</html>
