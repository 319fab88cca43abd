<%@ Application Inherits="VAP_Portal.Global" Language="C#" %>
