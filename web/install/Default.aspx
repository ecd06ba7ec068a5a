<%@ Page Language="C#" %>
<%
    Ixlelin.Framework.Install _Install = new Ixlelin.Framework.Install();
    _Install.OnInit(Context);
    _Install.Render(new HtmlTextWriter(Response.Output));
%>
