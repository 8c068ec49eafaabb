<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="apifilelist.aspx.cs" Inherits="apifilelist" %>
