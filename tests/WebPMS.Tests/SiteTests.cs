/*
 * Checks the site's start-up, request screening and rewriting, page and template caching, URL and
 * domain settings, translation, and access rules against the test configuration. Each test first
 * makes a current request with Web.Request or Web.Post, because the code under test reads
 * HttpContext.Current, its application state and its session. Request screening goes through
 * Begin, which runs AppBeginReq.Begin as Global's request hook does but only inspects the outcome.
 * Settings changed with Web.Set are put back when their using block ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;
using Xunit;

namespace WebPMS.Tests
{
    /// <summary>The site's start, request screening, page cache, settings files, translation and access rules.</summary>
    public class SiteTests
    {
        /// <summary>
        /// Subclass only to reach the protected Application_Start from a test.
        /// </summary>
        private class StartedSite : WebPMS.Web.Global
        {
            public void Start() { Application_Start(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Makes url the current request, then runs the screening with an HttpApplication bound to
        /// it. No path is rewritten, so tests read IsValidReq, HasRewrite, UrlRewritePath and
        /// ErrorPage themselves.
        /// </summary>
        private static AppBeginReq Begin(string url)
        {
            Web.Request(url);
            var request = new AppBeginReq();
            request.Begin(Web.Application());
            return request;
        }

        [Fact]
        public void StartLoadsPagesLanguagesPromotionLinksAndWorkspaceLanguages()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            // Application state outlives a single request, so it and the static language documents
            // are cleared first; the assertions then see only what Start loaded.
            context.Application.Clear();
            LangMap.xDocCommLang = LangMap.xDocContLang = null;
            new StartedSite().Start();
            // The page list is stored under the upper-cased workspace name plus
            // _CACHE_PAGEINFO_LIST; WS2 defines two pages.
            Assert.Equal(2, ((List<clsPage>)context.Application["WS2_CACHE_PAGEINFO_LIST"]).Count);
            Assert.NotNull(LangMap.xDocCommLang);
            Assert.NotNull(LangMap.xDocContLang);
            Assert.NotEmpty((List<UrlCode>)context.Application["CODE_URL"]);
            // Each active workspace's language lands under NAME_LANG, read later by LangMap.
            Assert.Equal("EN", context.Application["WS1_LANG"]);
            Assert.Equal("AR", context.Application["WS2_LANG"]);
        }

        [Fact]
        public void FriendlyPathIsRewrittenWithPageWorkspaceFolderAndLanguage()
        {
            AppBeginReq request = Begin("http://127.0.0.1:8080/WS1/ar/account/signin?x=1");
            Assert.True(request.IsValidReq);
            Assert.True(request.HasRewrite);
            Assert.Equal("/default.aspx?x=1&pg=signin&ws=WS1&fn=account&lang=2", request.UrlRewritePath);
        }

        [Fact]
        public void RequestScreeningBranches()
        {
            // A bare workspace-and-language path and the bare root both resolve to the home page
            // of WS1 in English.
            Assert.Equal("/default.aspx?pg=home&ws=WS1&lang=1", Begin("http://127.0.0.1:8080/WS1/en/").UrlRewritePath);
            Assert.Equal("/default.aspx?pg=home&ws=WS1&lang=1", Begin("http://127.0.0.1:8080/").UrlRewritePath);
            // A top-level file name is passed through as pg with its extension.
            Assert.Equal("/default.aspx?pg=error.aspx&ws=WS1&lang=1", Begin("http://127.0.0.1:8080/error.aspx").UrlRewritePath);
            // Three folders below the language are more than the rewriter accepts: the request
            // stays valid but is not rewritten and points to the error page.
            AppBeginReq tooDeep = Begin("http://127.0.0.1:8080/WS1/en/a/b/c/page");
            Assert.True(tooDeep.IsValidReq && !tooDeep.HasRewrite);
            Assert.Equal("/error.aspx", tooDeep.ErrorPage);
            // An encoded script tag in the query makes the request invalid and sends it to the
            // error page.
            AppBeginReq banned = Begin("http://127.0.0.1:8080/WS1/en/home?q=%3Cscript%3E");
            Assert.False(banned.IsValidReq);
            Assert.Equal("/error.aspx", banned.ErrorPage);
            // Quotes inside a search value do not make the request invalid.
            Assert.True(Begin("http://127.0.0.1:8080/WS1/en/home?search=%27quoted%27").IsValidReq);
            // A workspace with no page definitions (LoadPageInfoList returns null for WS9 below)
            // makes the request invalid.
            Assert.False(Begin("http://127.0.0.1:8080/home?ws=WS9").IsValidReq);
            // A stylesheet request is left alone even with a "<" in its query: valid, no rewrite
            // and no error page.
            AppBeginReq asset = Begin("http://127.0.0.1:8080/css/site.css?v=%3C");
            Assert.True(asset.IsValidReq && !asset.HasRewrite && asset.ErrorPage == null);
            // With the language and folder segments turned off, the folder is dropped from the
            // result and lang carries the language code itself rather than a number.
            using (Web.Set("REWRITER_HAS_LANG", "N", "REWRITER_HAS_FOLDER", "N"))
                Assert.Equal("/default.aspx?pg=signin&ws=WS2&lang=en", Begin("http://127.0.0.1:8080/WS2/account/signin").UrlRewritePath);
            // A trailing "default" segment resolves to the home page.
            Assert.Equal("/default.aspx?pg=home&ws=WS1&lang=1", Begin("http://127.0.0.1:8080/WS1/en/default/").UrlRewritePath);
            // An empty value removes the REWRITE_REPLACE key; a workspace path without a trailing
            // slash still reaches home.
            using (Web.Set("REWRITE_REPLACE", ""))
                Assert.Equal("/default.aspx?pg=home&ws=WS1&lang=1", Begin("http://127.0.0.1:8080/WS1").UrlRewritePath);
            // The query is clean, but the posted form value is screened as well and fails.
            Web.Post("http://127.0.0.1:8080/WS1/en/home?name=ok", "name=alert(1)");
            var posted = new AppBeginReq();
            posted.Begin(Web.Application());
            Assert.False(posted.IsValidReq);
        }

        [Fact]
        public void PageDefinitionsAreCachedPerWorkspace()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            // The list is loaded into application state under WS1_CACHE_PAGEINFO_LIST, and the
            // very same instance is returned.
            List<clsPage> pages = AppCache.LoadPageInfoList("WS1");
            Assert.Same(pages, context.Application["WS1_CACHE_PAGEINFO_LIST"]);
            clsPage home = pages[0], signin = pages[1];
            // Style and script paths come back as absolute URLs under the request's host and port.
            Assert.Equal(new[] { "http://127.0.0.1:8080/assets/css/site.css", "http://127.0.0.1:8080/assets/css/home.css" }, home.CssFiles);
            Assert.Equal(new[] { "http://127.0.0.1:8080/data/assets/js/common.js" }, home.JsFiles);
            // Language-specific stylesheets are grouped by language code.
            Assert.Equal("http://127.0.0.1:8080/assets/css/home-ar.css", home.LangCssFiles["AR"].Single());
            Assert.Equal("Home page", home.MetaTags["description"]);
            Assert.Equal("html", signin.DocType);
            Assert.Equal("account", signin.FolderName);
            // A page that lists no stylesheets gets an empty list rather than null.
            Assert.Empty(signin.CssFiles);
            Assert.Null(AppCache.LoadPageInfoList("WS9"));
        }

        [Fact]
        public void CacheEntriesExpireByTheirTime()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            // A cached entry's expiry time sits in a companion key named after it with _TIME
            // appended.
            context.Application["TMPL"] = "x";
            // Expiry is set one timeout period ahead, so it is neither expired now nor valid
            // beyond it: two days ahead, past the one-day period, counts as expired.
            context.Application["TMPL_TIME"] = DateTime.Now.AddDays(AppCache.TimeoutDays);
            Assert.False(AppCache.IsExpired("TMPL"));
            Assert.True(AppCache.IsValid("TMPL"));
            Assert.True(AppCache.IsExpired("TMPL", DateTime.Now.AddDays(2)));
            context.Application["TMPL_TIME"] = DateTime.Now.AddMinutes(-1);
            Assert.True(AppCache.IsExpired("TMPL"));
            Assert.False(AppCache.IsValid("TMPL"));
            // A key with no entry counts as expired.
            Assert.True(AppCache.IsExpired("NONE"));
            // The test configuration gives a one-day timeout; ENABLE_CACHE_TMPL_TIMEOUT overrides
            // it.
            Assert.Equal(1, AppCache.TimeoutDays);
            using (Web.Set("ENABLE_CACHE_TMPL_TIMEOUT", "3"))
                Assert.Equal(3, AppCache.TimeoutDays);
        }

        [Fact]
        public void ApiUrlsAndDomainSettingsComeFromTheUrlConfig()
        {
            Web.Request("http://www.127.0.0.1:8080/");
            // Keys match regardless of case, and an unknown key yields an empty string rather than
            // null.
            Assert.Equal("http://127.0.0.1:18080/api/signin", APIPath.GetUrl("signin"));
            Assert.Equal("http://127.0.0.1:8080/help", APIPath.GetUrl("HELP"));
            Assert.Equal("", APIPath.GetUrl("MISSING"));
            // The two-argument form reads a node path under the named workspace.
            Assert.StartsWith("http://127.0.0.1:18080/sms", APIPath.GetUrl("WS1", "PUSH_CONFIG/TXT_PUSH_URL"));
            Assert.Equal("local", APIPath.GetDomainConfigNodeValue("theme"));
            Assert.Equal("green", APIPath.GetDomainConfigAttrValue("THEME", "NAME"));
            // A host with no domain entry falls back to the default domain node.
            Web.Request("http://other.example/");
            Assert.Equal("default", APIPath.GetDomainConfigNode("THEME").InnerText);
        }

        [Fact]
        public void TextIsTranslatedToTheWorkspaceLanguage()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            // Both language documents must be loaded before any translation; WS2's language is set
            // to AR directly.
            LangMap.LoadGenLangIntoCache();
            LangMap.LoadContLangIntoCache();
            context.Application["WS2_LANG"] = "AR";
            Assert.Equal("الرئيسية", LangMap.GetTransLan("WS2", "Home"));
            // Text without a translation is returned unchanged, and numeric content text is never
            // translated.
            Assert.Equal("Unknown", LangMap.GetTransLan("WS2", "Unknown"));
            // Content translations are looked up by category; the description comes from a
            // separate lookup on the same entry.
            Assert.Equal("موسيقى", LangMap.GetContentTransLan("WS2", "music", "Music"));
            Assert.Equal("ألبومات وأغاني", LangMap.GetContentDescTransLan("WS2", "music", "Music"));
            Assert.Equal("12", LangMap.GetContentTransLan("WS2", "music", "12"));
            // The session alias takes precedence over the workspace language, so "SIGN IN" is
            // translated for EN instead of AR.
            context.Session["WS2_LANG_ALIAS"] = "EN";
            Assert.Equal("Sign in", LangMap.GetTransLan("WS2", "SIGN IN"));
        }

        [Fact]
        public void RoleLevelAccessFollowsTheUserAccessFile()
        {
            Web.Request("http://127.0.0.1:8080/");
            // Event keys and roles match regardless of case; AGENT may view but not export, and
            // ADMIN may export at the "control" level.
            Assert.True(UserAccess.CheckAccess("view_report", "agent", ""));
            Assert.False(UserAccess.CheckAccess("EXPORT_REPORT", "AGENT", ""));
            Assert.True(UserAccess.CheckAccess("EXPORT_REPORT", "ADMIN", "control"));
            // The "NA" key passes for AGENT.
            Assert.True(UserAccess.CheckAccess("NA", "AGENT", ""));
            DataSet details = UserAccess.FillDetails("");
            // With no level, the default access file yields three tables of 2, 3 and 3 rows.
            Assert.Equal(new[] { 2, 3, 3 }, details.Tables.Cast<DataTable>().Select(t => t.Rows.Count));

            // Two levels, SUPPORT and SALES, each grant VIEW to AGENT according to the value
            // filled into {0}: 1 first, then 0.
            const string access = "<USERACCESS><COLUMNLIST>KEY,AGENT</COLUMNLIST><SUPPORT><GROUP NAME=\"R\"><ITEM KEY=\"VIEW\" AGENT=\"{0}\" /></GROUP></SUPPORT>"
                + "<SALES><GROUP NAME=\"R\"><ITEM KEY=\"VIEW\" AGENT=\"{0}\" /></GROUP></SALES></USERACCESS>";
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "levels.xml");
            File.WriteAllText(file, string.Format(access, 1));
            // USER_ACCESSTYPE names the access file, so pointing it here switches CheckAccess to
            // the file written above.
            using (Web.Set("USER_ACCESSTYPE", file))
            {
                Assert.True(UserAccess.CheckAccess("VIEW", "AGENT", "SUPPORT") && UserAccess.CheckAccess("VIEW", "AGENT", "SALES"));
                // Rewriting the file takes away the AGENT grant; the checks below wait for the
                // change to be picked up.
                File.WriteAllText(file, string.Format(access, 0));
                Func<string, bool> reloaded = level =>
                {
                    // Polls up to 50 times at 100 ms, about five seconds, while access is still
                    // granted, then reports whether it was finally withdrawn.
                    for (int i = 0; i < 50 && UserAccess.CheckAccess("VIEW", "AGENT", level); i++) Thread.Sleep(100);
                    return !UserAccess.CheckAccess("VIEW", "AGENT", level);
                };
                // Both levels must see the reload, not only the first one checked.
                Assert.True(reloaded("SUPPORT") && reloaded("SALES"));
            }
        }

        [Fact]
        public void RoleModeUsesThePermissionsOfTheUsersTeamAndRole()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            // In role mode, permissions come from this application-state list of team, role, event
            // and allowed flag.
            context.Application["ROLE_ACCESS_LEVEL_PERMISSIONS"] = new List<AccessPermissions>
            {
                new AccessPermissions { TeamId = 4, RoleId = 2, EventType = "VIEW_REPORT", IsAllowed = true },
                new AccessPermissions { TeamId = 5, RoleId = 2, EventType = "EXPORT_REPORT", IsAllowed = true }
            };
            using (Web.Set("ACCESS_LEVEL", "ROLE"))
            {
                // With no logged-in user in the session, no permission can match, so access is
                // denied.
                Assert.False(UserAccess.CheckAccess("VIEW_REPORT", "", ""));
                var user = new LoggedUser { LoginId = "agent1", RoleId = "2" };
                user.CustomData["teamid"] = "4";
                context.Session[CacheInfo.LoggedUserKey] = user;
                // The team comes from the user's custom data "teamid" and the role from RoleId;
                // team 4 and role 2 match VIEW_REPORT regardless of case.
                Assert.True(UserAccess.CheckAccess("view_report", "", ""));
                // EXPORT_REPORT is granted only to team 5, so this user is denied.
                Assert.False(UserAccess.CheckAccess("EXPORT_REPORT", "", ""));
            }
        }

        [Fact]
        public void EventTemplateFallsBackToDefault()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            var templates = new DataTable();
            templates.Columns.Add("eventtype");
            templates.Columns.Add("template");
            templates.Rows.Add("DEFAULT", "Hello");
            templates.Rows.Add("OTP", "Your code is !OTP!");
            // Notification templates are read from this application-state table, keyed by the
            // eventtype column.
            context.Application["FF_NOTIFICATION_TEMPLATES"] = templates;
            // The event type matches regardless of case; an event with no row of its own gets the
            // DEFAULT template.
            Assert.Equal("Your code is !OTP!", UserAccess.GetEventTemplate("otp"));
            Assert.Equal("Hello", UserAccess.GetEventTemplate("SIGNUP"));
        }
    }
}
