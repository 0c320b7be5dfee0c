<%@ Page Language="C#" Inherits="dorrador.FrontendApp.WebPortal.Main.WebPage" %>
