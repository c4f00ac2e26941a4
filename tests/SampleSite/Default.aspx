<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="SampleSite.DefaultPage" %>
<html>
<body>
  <form runat="server"><h1>Sample</h1></form>
</body>
</html>
