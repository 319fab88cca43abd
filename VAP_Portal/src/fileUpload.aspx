<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.MyFileUpload" %>
<html>
<head><title>File upload</title></head>
<body>
<p><%= txtMesg %></p>
<form method="post" enctype="multipart/form-data">
<p>File (at most <%= maxUploadSize %> MB): <input type="file" name="file" />
<input type="hidden" name="filePath" value="" />
<input type="submit" name="btnUpload" value="upload" /></p>
</form>
</body>
</html>
