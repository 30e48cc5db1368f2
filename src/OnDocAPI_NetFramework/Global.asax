<%@ Application Codebehind="Global.asax.cs" Inherits="OnDocAPI_NetFramework.Global" Language="C#" %>
