<%@ Application Codebehind="Global.asax.cs" Inherits="SyriVel.WebApiApplication" Language="C#" %>
