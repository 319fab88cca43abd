<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.GetFilesAndFolders" %>
<html>
<head><title>Files and folders</title></head>
<body></body>
</html>
