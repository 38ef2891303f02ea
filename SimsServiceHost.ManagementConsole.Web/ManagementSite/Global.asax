<%@ Application Inherits="SimsServiceHost.ManagementConsole.Web.MvcApplication" Language="C#" %>
