<%@ Application Codebehind="Global.asax.cs" Inherits="AlertViewerApi.WebApiApplication" Language="C#" %>
