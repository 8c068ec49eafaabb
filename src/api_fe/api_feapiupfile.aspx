<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="api_feapiupfile.aspx.cs" Inherits="api_feapiupfile" %>
