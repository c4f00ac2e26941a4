<%@ Page Language="C#" CodeFile="Reports.aspx.cs" Inherits="SampleSite.ReportsPage" EnableViewState="false" %>
<html><body><form runat="server"></form></body></html>
