<%@ WebService Language="C#" Class="PrintMarkServer.WSPrint" %>
