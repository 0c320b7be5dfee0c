<%@ Page Language="C#" Inherits="dorrador.Sys.Main.LoginPage" %>
