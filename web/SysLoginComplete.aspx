<%@ Page Language="C#" Inherits="dorrador.Sys.Main.SysLoginCompletePage" %>
