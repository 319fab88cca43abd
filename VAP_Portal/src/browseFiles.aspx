<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.browseFiles" %>
<html>
<head><title>Files</title></head>
<body>
<form method="post">
<p>Folder: <input type="text" id="current_path" name="current_path" value="<%= Server.HtmlEncode(current_path) %>" />
<input type="button" value="list" onclick="list()" /></p>
</form>
<pre id="entries"></pre>
<script type="text/javascript">
function list() {
    var request = new XMLHttpRequest();
    request.open("POST", "GetFilesAndFolders.aspx/GetFiles");
    request.setRequestHeader("Content-Type", "application/json; charset=utf-8");
    request.onload = function () { document.getElementById("entries").textContent = JSON.parse(request.responseText).d; };
    request.send(JSON.stringify({ currentFolder: document.getElementById("current_path").value }));
}
list();
</script>
</body>
</html>
