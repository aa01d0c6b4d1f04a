<%@ Application Inherits="TwoWayWS.Global" Language="C#" %>
