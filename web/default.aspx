<%@ Page Language="C#" %>
<html><body>dorrador: <%= Application["AppName"] %></body></html>
