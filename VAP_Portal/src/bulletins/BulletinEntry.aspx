<%@ Page Language="C#" AutoEventWireup="true" Inherits="VAP_Portal.bulletins.BulletinEntry" %>
<html>
<head><title><%= actionVerb %> bulletin</title></head>
<body>
<p><%= Server.HtmlEncode(strMesg) %></p>
<form method="post">
<input type="hidden" name="topicID" value="<%= Server.HtmlEncode(topicID) %>" />
<input type="hidden" name="parentTopicID" value="<%= Server.HtmlEncode(parentTopicID) %>" />
<input type="hidden" name="postedDate" value="<%= Server.HtmlEncode(postedDate) %>" />
<input type="hidden" name="author" value="<%= Server.HtmlEncode(author) %>" />
<input type="hidden" name="editor" value="<%= Server.HtmlEncode(editor) %>" />
<p><%= actionVerb %> bulletin <%= Server.HtmlEncode(topicID) %>, by <%= Server.HtmlEncode(author) %>, posted <%= Server.HtmlEncode(postedDate) %>,
edited <%= Server.HtmlEncode(editedDate) %> by <%= Server.HtmlEncode(editor) %></p>
<p>Subject: <input type="text" name="subject" value="<%= Server.HtmlEncode(subject) %>" /></p>
<p>Description: <textarea name="description"><%= description %></textarea></p>
<p><input type="checkbox" name="isPublished" value="1"<%= isPublished == '1' ? " checked=\"checked\"" : "" %> /> Published</p>
<p><input type="submit" value="save" /></p>
</form>
</body>
</html>
