<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.GetServerTime" %>
<html>
<head id="Head1" runat="server"><title>Server time</title></head>
<body>
<form id="form1" runat="server"></form>
</body>
</html>
