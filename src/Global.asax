<%@ Application Language="C#" Inherits="Jaltavan.WLEWebApp.Global" %>
