<%@ Application Language="C#" Inherits="WebPMS.Web.Global" %>
