<%@ WebService Language="C#" Class="dorrador.TalsaLor.Base.SoapAPI.Service.SoapAPI" %>
