<%@ Page Language="C#" %><% throw new InvalidOperationException("example page error"); %>
