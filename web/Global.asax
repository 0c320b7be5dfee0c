<%@ Application Language="C#" Inherits="dorrador.Sys.Main.Global" %>
