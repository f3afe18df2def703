<%@ WebService Language="C#" CodeBehind="src/WSPrinterServer.asmx.cs" Class="SmartTicketPrinterServer.WSPrinterServer" %>
