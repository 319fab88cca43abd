<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.bulletins.Bulletins" %>
<html>
<head><title>Bulletins</title></head>
<body>
<p><%= strMesg %></p>
<p><a href="BulletinEntry.aspx">New bulletin</a></p>
<table>
<tr><th>Id</th><th>Author</th><th>Subject</th><th>Description</th><th>Posted</th><th>Views</th><th>Replies</th><th>Published</th><th></th></tr>
<% while (dbReader != null && dbReader.Read()) { %>
<tr><td><%= dbReader["TopicID"] %></td><td><%= Server.HtmlEncode(dbReader["Author"].ToString()) %></td>
<td><%= Server.HtmlEncode(dbReader["Subject"].ToString()) %></td><td><%= dbReader["Description"] %></td>
<td><%= dbReader["PostedDate"] %></td><td><%= dbReader["View_num"] %></td><td><%= dbReader["Reply_num"] %></td><td><%= dbReader["IsPublished"] %></td>
<td><form method="post" action="viewBulletin.aspx"><input type="hidden" name="topicID" value="<%= dbReader["TopicID"] %>" /><input type="submit" value="view" /></form>
<form method="post" action="BulletinEntry.aspx"><input type="hidden" name="topicID" value="<%= dbReader["TopicID"] %>" />
<input type="hidden" name="parentTopicID" value="0" /><input type="hidden" name="actionVerb" value="edit" /><input type="submit" value="edit" /></form>
<form method="post"><input type="hidden" name="topicID" value="<%= dbReader["TopicID"] %>" /><input type="submit" name="actionVerb" value="delete" /></form></td></tr>
<% } %>
</table>
</body>
</html>
