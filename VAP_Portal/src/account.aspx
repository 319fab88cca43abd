<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.account" %>
<html>
<head><title>My account</title></head>
<body>
<p><%= Server.HtmlEncode(strMesg) %></p>
<% if (data != null) { %>
<form method="post">
<p>Account: <input type="text" name="sAMAccountName" readonly="readonly" value="<%= Server.HtmlEncode(data.sAMAccountName) %>" /></p>
<p>Display name: <input type="text" name="displayName" value="<%= Server.HtmlEncode(data.displayName) %>" /></p>
<p>Given name: <input type="text" name="givenName" value="<%= Server.HtmlEncode(data.givenName) %>" /></p>
<p>Surname: <input type="text" name="sn" value="<%= Server.HtmlEncode(data.sn) %>" /></p>
<p>Title: <input type="text" name="title" value="<%= Server.HtmlEncode(data.title) %>" /></p>
<p>E-mail: <input type="text" name="mail" value="<%= Server.HtmlEncode(data.mail) %>" /></p>
<p>Department: <input type="text" name="department" value="<%= Server.HtmlEncode(data.department) %>" /></p>
<p>City: <input type="text" name="l" value="<%= Server.HtmlEncode(data.l) %>" /></p>
<p>Telephone: <input type="text" name="telephoneNumber" value="<%= Server.HtmlEncode(data.telephoneNumber) %>" /></p>
<p>Home phone: <input type="text" name="homePhone" value="<%= Server.HtmlEncode(data.homePhone) %>" /></p>
<p>Mobile: <input type="text" name="mobile" value="<%= Server.HtmlEncode(data.mobile) %>" /></p>
<p>Description: <input type="text" name="description" value="<%= Server.HtmlEncode(data.description) %>" /></p>
<p>Member of: <%= Server.HtmlEncode(data.memberOf) %></p>
<p>Distinguished name: <%= Server.HtmlEncode(data.distinguishedName) %></p>
<p><input type="submit" value="save" /></p>
</form>
<% } %>
</body>
</html>
