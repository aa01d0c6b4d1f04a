<%@ WebService Class="TwoWayWS.Service1" Language="C#" %>
