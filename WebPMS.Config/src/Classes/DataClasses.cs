/*
 * Plain property holders with no logic of their own. LoggedUser and DBLogger start every string as
 * "", and clsPage starts its dictionaries empty. Every other reference member starts as null, so
 * code that reads Workspace, UrlCode, MessageProp, AccessPermissions or a page's file lists has to
 * allow for null.
 */
using System.Collections.Generic;

namespace WebPMS.Classes
{
    /// <summary>The signed-in user, kept in the session under CacheInfo.LoggedUserKey; its text starts as "".</summary>
    public class LoggedUser
    {
        public string LoginId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string EmailId { get; set; } = "";
        public string MobileNo { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string SystemIP { get; set; } = "";
        public string RoleId { get; set; } = "";
        public string UserLevel { get; set; } = "";
        /// <summary>
        /// Starts empty rather than null, so callers can add keys at once, although a setter can
        /// still put null here.
        /// </summary>
        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
    }

    public class Workspace
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Lang { get; set; }
        public string Desc { get; set; }
    }

    /// <summary>
    /// The tests serialize one of these to XML whose root element is UrlCode and which holds a Code
    /// element with the code's text.
    /// </summary>
    public class UrlCode
    {
        public string Code { get; set; }
        public string Url { get; set; }
    }

    public class MessageProp
    {
        public string EventType { get; set; }
        public string Message { get; set; }
        public string MessageKey { get; set; }
        /// <summary>
        /// Numeric members start at 0, so a message whose codes were never set reads as code 0 and
        /// HTTP status 0.
        /// </summary>
        public int MessageCode { get; set; }
        public int LanguageCode { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class AccessPermissions
    {
        /// <summary>
        /// TeamId is a long and RoleId an int, while LoggedUser.RoleId is text, so matching a user
        /// against a permission needs a conversion.
        /// </summary>
        public long TeamId { get; set; }
        public int RoleId { get; set; }
        public string EventType { get; set; }
        public bool IsAllowed { get; set; }
    }

    /// <summary>One page definition from a workspace's pages XML.</summary>
    public class clsPage
    {
        public string WorkSpaceId { get; set; }
        public string FolderName { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Desc { get; set; }
        public string PageGroup { get; set; }
        /// <summary>
        /// Active, StartDate and EndDate hold the text as given, so any parse or check of them
        /// happens where they are used.
        /// </summary>
        public string Active { get; set; }
        public bool IsResponsive { get; set; }
        public bool AppCache { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string CssClass { get; set; }
        public string CssStyle { get; set; }
        public string ValidateSchema { get; set; }
        public string DocType { get; set; }
        public string MetaType { get; set; }
        public Dictionary<string, string> MetaTags { get; set; } = new Dictionary<string, string>();
        public string HeaderScript { get; set; }
        public string TopHtml { get; set; }
        public string BottomHtml { get; set; }
        public string BodyScript { get; set; }
        public bool AllowDefaultCSSfiles { get; set; }
        /// <summary>
        /// Unlike the language maps beside them, CssFiles and JsFiles have no initializer and stay
        /// null until they are assigned.
        /// </summary>
        public List<string> CssFiles { get; set; }
        public Dictionary<string, List<string>> LangCssFiles { get; set; } = new Dictionary<string, List<string>>();
        public bool AllowDefaultJSfiles { get; set; }
        public List<string> JsFiles { get; set; }
        public Dictionary<string, List<string>> LangJSFiles { get; set; } = new Dictionary<string, List<string>>();
        public bool JSIncludeInBody { get; set; }
        /// <summary>
        /// The access settings are kept as raw text.
        /// </summary>
        public string PageAcessType { get; set; }
        public string PageRoleAcess { get; set; }
        public string PageRoleAcessLevel { get; set; }
        public bool EnableAjaxify { get; set; }
    }

    /// <summary>The values that DataLogger fills into an audit query template.</summary>
    public class DBLogger
    {
        /// <summary>
        /// The member names are lower case, so ToString gives exactly "audittrail" or
        /// "auditalerts".
        /// </summary>
        public enum eLogType { audittrail, auditalerts }

        /// <summary>
        /// Every property starts as "", so a value that was never set fills a template as empty
        /// text and never as null.
        /// </summary>
        public string MobileNo { get; set; } = "";
        public string UserId { get; set; } = "";
        public string LoginId { get; set; } = "";
        public string UserName { get; set; } = "";
        public string SessionId { get; set; } = "";
        /// <summary>
        /// The log time is text, so its format is whatever the caller puts in.
        /// </summary>
        public string Logtime { get; set; } = "";
        public string PublicIP { get; set; } = "";
        public string ClientIP { get; set; } = "";
        public string AppId { get; set; } = "";
        public string LangId { get; set; } = "";
        public string Workspace { get; set; } = "";
        public string PageName { get; set; } = "";
        public string PageGroup { get; set; } = "";
        public string MethodName { get; set; } = "";
        public string Action { get; set; } = "";
        public string Message { get; set; } = "";
        public string AuditType { get; set; } = "";
        public string PromoId { get; set; } = "";
        public string TransId { get; set; } = "";
        public string SearchText { get; set; } = "";
        public string Cattype { get; set; } = "";
        public string ContentType { get; set; } = "";
        public string ContentId { get; set; } = "";
        public string TeamId { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string AgentId { get; set; } = "";
    }
}
