<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.IconProcessor" %>
<html>
<head><title>Icons of a file</title></head>
<body>
<p><%= Server.HtmlEncode(txtMesg) %></p>
<form method="post" enctype="multipart/form-data">
<p>File (exe, dll, ico): <input type="file" name="file" /> or a file uploaded before:
<input type="text" name="filePath" value="<%= Server.HtmlEncode(filePath) %>" />
Size: <input type="text" name="iconSize" value="<%= Server.HtmlEncode(Request.Form["iconSize"] ?? "32") %>" />
<input type="hidden" name="iconNum" value="<%= iconNum %>" />
<input type="hidden" name="iconIndex" value="<%= iconIndex %>" />
<input type="submit" name="myAction" value="NewFile" />
<input type="submit" name="myAction" value="Previous" /> <input type="submit" name="myAction" value="Next" /></p>
</form>
<p><%= iconNum %> icons, from <%= iconIndex %>:
<% if (icons != null) foreach (string icon in icons) { if (icon != null) { %><img src="<%= icon %>" alt="<%= icon %>" /> <% } } %></p>
</body>
</html>
