<%@ Application Codebehind="Global.asax.cs" Inherits="dalteVo.WebApiApplication" Language="C#" %>
