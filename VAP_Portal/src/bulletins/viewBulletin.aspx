<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.bulletins.BulletinView" %>
<html>
<head><title>Bulletin</title></head>
<body>
<p><%= strMesg %></p>
<table>
<tr><th>Id</th><th>Author</th><th>Editor</th><th>Subject</th><th>Description</th><th>Posted</th><th>Edited</th></tr>
<% while (dbReader != null && dbReader.Read()) { %>
<tr><td><%= dbReader["TopicID"] %></td><td><%= Server.HtmlEncode(dbReader["Author"].ToString()) %></td><td><%= Server.HtmlEncode(dbReader["Editor"].ToString()) %></td>
<td><%= Server.HtmlEncode(dbReader["Subject"].ToString()) %></td><td><%= dbReader["Description"] %></td>
<td><%= dbReader["PostedDate"] %></td><td><%= dbReader["EditedDate"] %></td></tr>
<% } %>
</table>
<form method="post">
<input type="hidden" name="topicID" value="<%= Server.HtmlEncode(topicID) %>" />
<p>Reply: <input type="text" name="subject" /> <textarea name="description"></textarea>
<input type="submit" name="actionVerb" value="reply" /></p>
</form>
</body>
</html>
