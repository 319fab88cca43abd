<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.browseIcons" %>
<%@ Import Namespace="System.IO" %>
<% string folder = File.Exists(filePath) ? filePath.Substring(0, filePath.LastIndexOf('\\') > 0 ? filePath.LastIndexOf('\\') : filePath.LastIndexOf('/')) : filePath; %>
<html>
<head><title>Icons</title></head>
<body>
<form method="post">
<p>File or folder: <input type="text" name="file_path" value="<%= Server.HtmlEncode(filePath) %>" />
<input type="hidden" name="iconNum" value="<%= iconNum %>" />
<input type="hidden" name="iconIndex" value="<%= iconIndex %>" /></p>
<p>Folders: <select name="dir_list"><option value="..">..</option>
<% if (Directory.Exists(folder)) foreach (string dir in Directory.GetDirectories(folder)) { %><option value="<%= Server.HtmlEncode(Path.GetFileName(dir)) %>"><%= Server.HtmlEncode(Path.GetFileName(dir)) %></option><% } %>
</select> <input type="submit" name="myAction" value="SearchFolder" /></p>
<p>Files: <select name="file_list">
<% if (Directory.Exists(folder)) foreach (string file in VAP_Portal.VAP_Utilities.getFiles(folder, "*.exe|*.dll", SearchOption.TopDirectoryOnly)) { %><option value="<%= Server.HtmlEncode(file) %>"><%= Server.HtmlEncode(Path.GetFileName(file)) %></option><% } %>
</select> <input type="submit" name="myAction" value="NewFile" /></p>
<p><input type="submit" name="myAction" value="Previous" /> <input type="submit" name="myAction" value="Next" /></p>
</form>
<p><%= iconNum %> icons, from <%= iconIndex %>:
<% if (icons != null) foreach (string icon in icons) { if (icon != null) { %><img src="<%= icon %>" alt="<%= icon %>" /> <% } } %></p>
</body>
</html>
