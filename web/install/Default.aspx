<%@ Page Language="C#" %>
<%
    Ixlelin.Framework.Install _Install = new Ixlelin.Framework.Install();
    _Install.OnInit(Context);

    // Response.Redirect ends the page; Mono goes on after it, so the page stops here itself
    if (!Response.IsRequestBeingRedirected)
    {
        _Install.Render(new HtmlTextWriter(Response.Output));
    }
%>
