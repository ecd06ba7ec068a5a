/*
 * Base for page components: subclasses prepare from the request in OnInit, then write their HTML
 * in Render.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Ixlelin.Framework
{
    public abstract class AComponent
    {
        protected String APP_PATH = "";

        public abstract void OnInit(HttpContext objHttpContext);

        public abstract void Render(HtmlTextWriter objTextWriter);
    }
}
