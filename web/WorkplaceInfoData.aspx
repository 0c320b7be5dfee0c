<%@ Page Language="C#" Inherits="dorrador.FrontendSystem.AspTools.WorkplaceInfoDataPage" %>
