<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.TSAppEdit" %>
<html>
<head><title>Terminal server application</title></head>
<body>
<p><a href="ReadTSWebApps.aspx">All applications</a></p>
<% if (isSave == 1) { %><p>The application has been saved.</p><% } %>
<% if (isSave == 2) { %><p>The application has been saved, but it could not be added to the TsAppAllowList registry key.</p><% } %>
<% string dis = isReadOnly ? " disabled=\"disabled\"" : ""; %>
<form method="post">
<input type="hidden" name="Prog_id" value="<%= appData.Prog_id %>" />
<p>Program name: <input type="text" name="Prog_name" value="<%= Server.HtmlEncode(appData.Prog_name) %>"<%= dis %> /></p>
<p>Display name: <input type="text" name="Name" value="<%= Server.HtmlEncode(appData.Name) %>"<%= dis %> /></p>
<p>Path: <input type="text" name="Path" value="<%= Server.HtmlEncode(appData.Path) %>"<%= dis %> /></p>
<p>Short path: <input type="text" name="ShortPath" value="<%= Server.HtmlEncode(appData.ShortPath) %>"<%= dis %> /></p>
<p>Icon path: <input type="text" name="IconPath" value="<%= Server.HtmlEncode(appData.IconPath) %>"<%= dis %> /></p>
<p><input type="checkbox" name="ShowInTSWA" value="1"<%= appData.ShowInTSWA ? " checked=\"checked\"" : "" %><%= dis %> /> Show in TS Web Access</p>
<p>Host: <input type="text" name="Host_name" value="<%= Server.HtmlEncode(appData.Host) %>"<%= dis %> /></p>
<p>Port: <input type="text" name="Port" value="<%= Server.HtmlEncode(appData.Port) %>"<%= dis %> /></p>
<p>Gateway: <input type="text" name="Gateway" value="<%= Server.HtmlEncode(appData.Gateway) %>"<%= dis %> /></p>
<p>Parent id: <input type="text" name="Parent_id" value="<%= appData.Parent_id %>"<%= dis %> /></p>
<p>Type: <select name="Prog_type"<%= dis %>>
<option value="FILE"<%= appData.Prog_type == "FILE" ? " selected=\"selected\"" : "" %>>FILE</option>
<option value="FOLDER"<%= appData.Prog_type == "FOLDER" ? " selected=\"selected\"" : "" %>>FOLDER</option>
</select></p>
<p>Allowed groups (domain\group;...): <input type="text" name="Permissions" value="<%= Server.HtmlEncode(permissions) %>"<%= dis %> /></p>
<% if (!isReadOnly) { %><p><input type="submit" value="save" /></p><% } %>
</form>
</body>
</html>
