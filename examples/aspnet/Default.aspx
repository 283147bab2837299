<%@ Page Language="C#" %>
<!-- One page reading a query value: /Default.aspx?name=x -->
<html>
<body>
  <p>Hello, <%= Server.HtmlEncode(Request.QueryString["name"] ?? "world") %></p>
</body>
</html>
