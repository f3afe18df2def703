<%@ WebService Language="C#" Class="ATDocumentos.DocumentosTransporte" %>
