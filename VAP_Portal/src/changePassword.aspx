<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.changePassword" %>
<html>
<head><title>Change password</title></head>
<body>
<form method="post">
<p><%= Server.HtmlEncode(strMesg) %></p>
<p>New password: <input type="password" name="newPassword" /></p>
<p><input type="submit" value="change password" /></p>
</form>
</body>
</html>
