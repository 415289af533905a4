<%@ WebService Language="C#" Class="PelmetroService" %>
