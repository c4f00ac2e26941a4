<%@ Control Language="C#" CodeBehind="Header.ascx.cs" Inherits="SampleSite.HeaderControl" %>
<div class="header">Sample</div>
