<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.LdapResults" %>
<html>
<head><title>Directory management</title></head>
<body>
<p><%= Server.HtmlEncode(strMesg) %></p>
<p>Domain: <%= Server.HtmlEncode(myDomain) %>, users container: <%= Server.HtmlEncode(parentLdapPath) %></p>
<form method="post">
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
<form method="post">
<table>
<tr><th></th><th>Account</th><th>Display name</th><th>Title</th><th>Department</th><th>E-mail</th><th>Manager</th><th>Member of</th><th>Distinguished name</th></tr>
<% int n = 0; if (contacts != null) foreach (VAP_Portal.LDAPData c in contacts) { n++; %>
<tr><td><input type="checkbox" name="user_<%= n %>" value="<%= Server.HtmlEncode(c.distinguishedName) %>" /></td>
<td><%= Server.HtmlEncode(c.sAMAccountName) %></td><td><%= Server.HtmlEncode(c.displayName) %></td><td><%= Server.HtmlEncode(c.title) %></td>
<td><%= Server.HtmlEncode(c.department) %></td><td><%= Server.HtmlEncode(c.mail) %></td><td><%= Server.HtmlEncode(c.manager) %></td>
<td><%= Server.HtmlEncode(c.memberOf) %></td><td><%= Server.HtmlEncode(c.distinguishedName) %></td></tr>
<% } %>
</table>
<p>Selected users: <input type="submit" name="myAction" value="remove user" />
<input type="submit" name="myAction" value="enable user" /> <input type="submit" name="myAction" value="disable user" />
<input type="submit" name="myAction" value="unlock user" /> <input type="submit" name="myAction" value="lock user" /></p>
<p>New password: <input type="password" name="newPassword" /> <input type="submit" name="myAction" value="change password" /></p>
<p>New name: <input type="text" name="cn_new" /> <input type="submit" name="myAction" value="rename" /></p>
</form>
<form method="post">
<p>Container: <input type="text" name="ldapPath" value="<%= Server.HtmlEncode(parentLdapPath) %>" />
Account: <input type="text" name="sAMAccountName" /> Password: <input type="password" name="password" />
Given name: <input type="text" name="givenName" /> Surname: <input type="text" name="sn" />
Display name: <input type="text" name="displayName" /> Description: <input type="text" name="description" />
<input type="submit" name="myAction" value="create user" /></p>
</form>
<form method="post">
<p>User DN: <input type="text" name="distinguishedName" /> Group: <input type="text" name="newGroup" />
<input type="submit" name="myAction" value="add to group" /></p>
<p>User DN: <input type="text" name="distinguishedName_1" /> Group: <input type="text" name="groupToRemove" />
<input type="submit" name="myAction" value="remove from group" /></p>
<p>User DN: <input type="text" name="distinguishedName_2" /> New OU: <input type="text" name="newLocation" />
<input type="submit" name="myAction" value="move user" /></p>
</form>
</body>
</html>
