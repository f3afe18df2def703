<%@ WebService Language="C#" Class="SmartTimeServer.WSSmartTimeServer" %>
