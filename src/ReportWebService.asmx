<%@ WebService Language="C#" Class="Jaltavan.WLEWebApp.ReportWebService" %>
