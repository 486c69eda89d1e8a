/*
 * Loads the site's shared caches when the application starts and screens each incoming request.
 * Start fills page definitions, both language documents and promotion code URLs, then records each
 * active workspace's language in application state. Every request goes through AppBeginReq: a
 * valid request with a rewrite is served from the rewritten path, anything carrying an error page
 * is redirected there, and the rest pass through unchanged.
 */
using System;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;
using WebPMS.DataFactory;

namespace WebPMS.Web
{
    /// <summary>The site's start and request hook.</summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // The caches must exist before any request is screened, since the request hook reads
            // page definitions from them.
            AppCache.LoadAppCache();
            LangMap.LoadGenLangIntoCache();
            LangMap.LoadContLangIntoCache();
            SqlPromoLink.LoadCodeUrls();
            // LangMap reads each workspace's language from {WORKSPACE}_LANG.
            foreach (Workspace workspace in SqlDBActions.GetActiveWorkspaces())
            {
                if (workspace.IsActive)
                    Application[workspace.Name.ToUpper() + "_LANG"] = workspace.Lang;
            }
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            AppBeginReq request = new AppBeginReq();
            request.Begin(sender);
            // A stylesheet or other asset is valid but has neither a rewrite nor an error page, so
            // it is served unchanged.
            if (request.IsValidReq && request.HasRewrite)
                Context.RewritePath(request.UrlRewritePath);
            else if (!string.IsNullOrEmpty(request.ErrorPage))
                Response.Redirect(request.ErrorPage);
        }
    }
}
