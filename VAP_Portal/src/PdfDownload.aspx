<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.PdfDownload" %>
<html>
<head><title>PDF download</title></head>
<body>
<form method="post">
<p>PDF file in tmp: <input type="text" name="PdfFile" /> <input type="submit" value="download" /></p>
</form>
</body>
</html>
