<%@ WebService Language="C#" Class="SyncServer.WSSmartTicketSync" %>
