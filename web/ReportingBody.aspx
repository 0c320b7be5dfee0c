<%@ Page Language="C#" Inherits="dorrador.FrontendSystem.AspReporting.ReportingBodyPage" %>
