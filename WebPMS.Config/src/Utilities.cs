/*
 * Provides a string-joining extension and permission checks for the application. UserAccess checks
 * permissions in two ways, chosen by the ACCESS_LEVEL setting. One reads a list of team and role
 * permissions from Application state. The other reads an XML access file, turns it into one
 * DataTable per user level and caches that table in Application state. A file dependency per level
 * triggers a reload when the file changes. FillDetails reads the same XML directly into a DataSet
 * of roles, actions and grants. GetEventTemplate reads notification templates from Application
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using System.Web;
using System.Xml.Xsl;
using System.IO;
using System.Security.Cryptography;
using System.Web.Caching;
using System.Resources;
using System.Web.Hosting;
using System.Web.Configuration;
using System.Linq;

namespace WebPMS.Config
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Joins with no separator between the items.
        /// </summary>
        public static string ToConcatenatedString<T>(this IEnumerable<T> source, Func<T, string> stringSelector)
        {
            return ToConcatenatedString(source, stringSelector, string.Empty);
        }

        /// <summary>
        /// The separator goes only between items: ["a","b","c"] with "&amp;" gives "a&amp;b&amp;c",
        /// one item gives just that item, and an empty source gives "".
        /// </summary>
        public static string ToConcatenatedString<T>(this IEnumerable<T> source, Func<T, string> stringSelector, string separator)
        {
            StringBuilder sb = new StringBuilder();
            bool notFirst = false;

            foreach (T item in source)
            {
                if (notFirst)
                    sb.Append(separator);

                sb.Append(stringSelector(item));

                notFirst = true;
            }
            return sb.ToString();
        }

    }

    public static class UserAccess
    {
        /// <summary>
        /// Static and shared by all requests; each reload replaces it with the newly parsed file.
        /// </summary>
        public static XmlDocument xDocUserAccess = new XmlDocument();
        /// <summary>
        /// Holds the dependency of the most recently loaded level. It is written only inside Load's
        /// lock.
        /// </summary>
        public static CacheDependency CHUSERACCESS = null;
        // Each user level's table has its own file dependency, so a change reloads every level.
        private static readonly Dictionary<string, CacheDependency> levelDependencies = new Dictionary<string, CacheDependency>();

        /// <summary>
        /// Reloads the table for one level when its cached table or file dependency is missing, or
        /// when the file has changed. If the access file exists, the old dependency is disposed, a
        /// new one starts watching from now, and the XML is parsed into a table. If the file is
        /// missing, an empty table is cached and no dependency is stored, so the next call tries
        /// again. Exceptions are swallowed and leave the previous cache in place.
        /// </summary>
        private static void Load(string userLevel, string appStorageKey)
        {
            try
            {
                lock (levelDependencies)
                {
                    levelDependencies.TryGetValue(appStorageKey, out CHUSERACCESS);
                    // Short-circuit evaluation matters here: HasChanged is read only when both the
                    // cached table and the dependency exist.
                    if ((System.Web.HttpContext.Current.Application[appStorageKey] != null && CHUSERACCESS != null) == false || CHUSERACCESS.HasChanged)
                    {
                        if (System.IO.File.Exists(Tools.GetConfig("USER_ACCESSTYPE")))
                        {
                            if (CHUSERACCESS != null) CHUSERACCESS.Dispose();
                            CHUSERACCESS = null;
                            CHUSERACCESS = new CacheDependency(Tools.GetConfig("USER_ACCESSTYPE"), DateTime.Now);
                            levelDependencies[appStorageKey] = CHUSERACCESS;

                            xDocUserAccess = null;
                            xDocUserAccess = new XmlDocument();
                            xDocUserAccess.Load(Tools.GetConfig("USER_ACCESSTYPE"));
                            System.Web.HttpContext.Current.Application[appStorageKey] = CreateDataTable(userLevel, xDocUserAccess);
                        }
                        else
                        {
                            DataTable dt = new DataTable();
                            System.Web.HttpContext.Current.Application[appStorageKey] = dt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Columns are GROUP_NAME plus each entry of the comma-separated COLUMNLIST, trimmed and
        /// upper-cased, skipping blanks. Each child of the level element is a group, and each
        /// grandchild with attributes becomes one row. For example, COLUMNLIST "key, admin" and
        /// &lt;i key="EDIT" admin="1" x="2"/&gt; give KEY=EDIT, ADMIN=1, while x is dropped because
        /// no column matches it. On error, the rows built so far are returned.
        /// </summary>
        private static DataTable CreateDataTable(string userLevel, XmlDocument xDocUserAccess)
        {
            DataTable dt = new DataTable();
            try
            {
                if (xDocUserAccess != null)
                {
                    dt.Columns.Add("GROUP_NAME");
                    string[] arrColumnList = xDocUserAccess.DocumentElement.SelectSingleNode("COLUMNLIST").InnerText.Split(",".ToCharArray());

                    foreach (string clm in arrColumnList)
                    {
                        if (string.IsNullOrEmpty(clm.Trim()))
                            continue;
                        dt.Columns.Add(clm.ToUpper().Trim());
                    }

                    // An empty level defaults to the CONTROL element, as in the other entry
                    // points.
                    if (string.IsNullOrEmpty(userLevel))
                        userLevel = "CONTROL";

                    DataRow row = null;
                    foreach (XmlNode node in xDocUserAccess.DocumentElement.SelectSingleNode(userLevel.ToUpper()).ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Comment)
                            continue;

                        foreach (XmlNode subnode in node.ChildNodes)
                        {
                            if (subnode.Attributes.Count > 0)
                            {
                                row = dt.NewRow();
                                row["GROUP_NAME"] = Tools.GetAttributeValue(node, "NAME");
                                foreach (XmlAttribute attr in subnode.Attributes)
                                {
                                    if (dt.Columns.Contains(attr.Name.ToUpper()))
                                    {
                                        row[attr.Name.ToUpper()] = attr.Value.Trim();
                                    }
                                }
                                dt.Rows.Add(row);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }
            return dt;
        }


        /// <summary>
        /// When ACCESS_LEVEL is "ROLE", the team and role permission list decides access; any other
        /// value uses the XML table for the user level.
        /// </summary>
        public static bool CheckAccess(string sAccessKey, string userRole, string userLevel)
        {
            if (Tools.GetConfig("ACCESS_LEVEL") == "ROLE")
                return CheckAccessUserLevel(sAccessKey);
            else
                return CheckAccessRoleLevel(sAccessKey, userRole,userLevel);
        }


        /// <summary>
        /// An empty key or "na" always passes. Without a logged user the result is false. The team
        /// id comes from CustomData "teamid" and the role id from RoleId, each 0 when absent. The
        /// first permission matching both ids and the event type, compared case-insensitively,
        /// decides access. A parse failure, or no cached list, returns false.
        /// </summary>
        private static bool CheckAccessUserLevel(string sAccessKey)
        {

            bool blnAccess = false;

            if (string.IsNullOrEmpty(sAccessKey) || sAccessKey.ToLower().Equals("na"))
                return true;

            try
            {
                Classes.LoggedUser usr =CacheInfo.GetLoggedUser();

                if (usr == null)
                    return false;

                long teamId = 0;
                int roleId = 0;
                if(usr.CustomData != null && usr.CustomData.ContainsKey("teamid"))
                    teamId = long.Parse(usr.CustomData["teamid"]);
                if(!string.IsNullOrEmpty(usr.RoleId))
                    roleId = int.Parse((usr.RoleId));

                //See if access is already loaded
                string appStorageKey = "ROLE_ACCESS_LEVEL_PERMISSIONS";
                List<Classes.AccessPermissions> permissions = new List<Classes.AccessPermissions>();
                if (System.Web.HttpContext.Current.Application[appStorageKey] != null)
                    permissions = (List<Classes.AccessPermissions>)System.Web.HttpContext.Current.Application[appStorageKey];

                if (permissions != null && permissions.Count>0)
                {
                    var perm = permissions.Where(x => x.TeamId == teamId && x.RoleId == roleId && x.EventType.ToUpper().Equals(sAccessKey.ToUpper()))
                        .FirstOrDefault();

                    if (perm != null && perm.IsAllowed)
                        blnAccess = true;

                }

            }
            catch (Exception ex)
            {
                blnAccess = false;
            }

            return blnAccess;

        }


        /// <summary>
        /// The table is cached under "USER_ACCESSTYPE_&lt;LEVEL&gt;", for example
        /// "USER_ACCESSTYPE_CONTROL". Access is read from the row whose KEY column equals the
        /// upper-cased key, in the column named after the trimmed, upper-cased role.
        /// </summary>
        private static bool CheckAccessRoleLevel(string sAccessKey, string userRole,string userLevel)
        {
            if (string.IsNullOrEmpty(sAccessKey) || sAccessKey.ToLower().Equals("na"))
                return true;

            if (string.IsNullOrEmpty(userLevel))
                userLevel = "CONTROL";

            string appStorageKey = "USER_ACCESSTYPE_" + userLevel.ToUpper();
            Load(userLevel, appStorageKey);
            bool blnAccess = false;
            try
            {
                DataTable access = null;
                DataRow access_row = null;
                if (System.Web.HttpContext.Current.Application[appStorageKey] != null)
                    access = (DataTable)System.Web.HttpContext.Current.Application[appStorageKey];
                if (access != null && access.Rows.Count > 0)
                    access_row = access.Select("KEY='" + sAccessKey.ToUpper().Replace("'", "''") + "'").First();
                if (access_row != null)
                    blnAccess = Tools.GetBoolean(access_row[userRole.ToUpper().Trim()].ToString());

            }
            catch (Exception ex)
            {
                blnAccess = false;
            }

           

            return blnAccess;
        }

        /// <summary>
        /// Reads the access file fresh on every call, with no caching. The DataSet holds, in order:
        /// roles from DISPLAY_ROLES (id, code, name, description), actions, and role-to-action
        /// grants. A missing file gives an empty DataSet. An exception part-way leaves only the
        /// tables added before it.
        /// </summary>
        public static DataSet FillDetails(string userLevel)
        {

            if (string.IsNullOrEmpty(userLevel))
                userLevel = "CONTROL";

            DataSet dsAccess = new DataSet();
            try
            {

                int j = 1;
                XmlDocument xDocUserAccess = new XmlDocument();

                if (System.IO.File.Exists(Tools.GetConfig("USER_ACCESSTYPE")))
                {
                    xDocUserAccess = new XmlDocument();
                    xDocUserAccess.Load(Tools.GetConfig("USER_ACCESSTYPE"));
                }
                else
                {
                    return dsAccess;
                }
                    

                if (xDocUserAccess != null)
                {

                    DataTable dt = new DataTable();
                    dt.Columns.Add("id");
                    dt.Columns.Add("code");
                    dt.Columns.Add("name");
                    dt.Columns.Add("description");


                    foreach (XmlNode node in xDocUserAccess.DocumentElement.SelectSingleNode("DISPLAY_ROLES").ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Comment)
                            continue;

                        try
                        {
                            // A role node that fails to convert is skipped on its own, without
                            // stopping the loop.
                            dt.Rows.Add(Tools.GetAttributeValue(node, "ID"), Tools.GetAttributeValue(node, "CODE"), Tools.GetAttributeValue(node, "NAME"), Tools.GetAttributeValue(node, "DESC"));
                        }
                        catch (Exception ex) { }

                    }

                    dsAccess.Tables.Add(dt);

                    DataTable dtGM = new DataTable();
                    dtGM.Columns.Add("id");
                    dtGM.Columns.Add("action_id");
                    dtGM.Columns.Add("role_id");

                    DataTable dtAccess = new DataTable();
                    dtAccess.Columns.Add("id");
                    dtAccess.Columns.Add("action_id");
                    dtAccess.Columns.Add("action_desc");
                    dtAccess.Columns.Add("parent_id");

                    DataRow row = null;
                    foreach (XmlNode node in xDocUserAccess.DocumentElement.SelectSingleNode(userLevel.ToUpper()).ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Comment)
                            continue;

                        row = dtAccess.NewRow();
                        // Groups become action rows with parent_id "0". A group without an ID
                        // attribute is skipped together with all its items.
                        if (!string.IsNullOrEmpty(Tools.GetAttributeValue(node, "ID")))
                        {
                            row["id"] = Tools.GetAttributeValue(node, "ID");
                            row["action_id"] = Tools.GetAttributeValue(node, "NAME");
                            row["action_desc"] = Tools.GetAttributeValue(node, "NAME");
                            row["parent_id"] = "0";
                            dtAccess.Rows.Add(row);

                            foreach (XmlNode subnode in node.ChildNodes)
                            {
                                if (subnode.NodeType == XmlNodeType.Comment)
                                    continue;

                                if (subnode.Attributes.Count > 0)
                                {
                                    // Items with VISIBLE="0" get neither an action row nor any
                                    // grant.
                                    if (Tools.GetAttributeValue(subnode, "VISIBLE") == "0")
                                    {
                                        continue;
                                    }

                                    row = dtAccess.NewRow();
                                    row["id"] = Tools.GetAttributeValue(subnode, "ID");
                                    row["action_id"] = Tools.GetAttributeValue(subnode, "KEY");
                                    row["action_desc"] = Tools.GetAttributeValue(subnode, "NAME");
                                    row["parent_id"] = Tools.GetAttributeValue(node, "ID");
                                    dtAccess.Rows.Add(row);
                                }

                                // A grant is added for each role whose CODE names an item
                                // attribute equal to "1". For example, a role with CODE "ADMIN"
                                // and ID "2" and an item with ID="15" and ADMIN="1" give the grant
                                // row (j, 15, 2), with j counting up from 1 across the whole file.
                                foreach (DataRow drRole in dt.Rows)
                                {
                                    if (Tools.GetAttributeValue(subnode, drRole["CODE"].ToString().Trim()) == "1")
                                    {
                                        if (Tools.GetAttributeValue(subnode, "VISIBLE") == "0")
                                        {
                                            continue;
                                        }
                                        row = dtGM.NewRow();
                                        row["id"] = j;
                                        row["action_id"] = Tools.GetAttributeValue(subnode, "ID");
                                        row["role_id"] = drRole["ID"].ToString().Trim();
                                        dtGM.Rows.Add(row);
                                        j++;
                                    }

                                }//end foreach

                            }//end foreach

                        }//end if

                    }//end foreach


                    dsAccess.Tables.Add(dtAccess);
                    dsAccess.Tables.Add(dtGM);

                }//end if

            }
            catch (Exception ex)
            {
            }
            finally
            {
            }
            return dsAccess;

        }



        /// <summary>
        /// Looks up the row whose eventtype equals the upper-cased event type, falling back to the
        /// DEFAULT row. An empty string is returned when the cache is absent, or when neither row
        /// exists, because First throws and the catch sets "". Nothing here fills the cache.
        /// </summary>
        public static string GetEventTemplate(string eventType)
        {
            string appStorageKey = "FF_NOTIFICATION_TEMPLATES";

            string template = string.Empty;
            try
            {
                DataTable templates = null;

                DataRow template_row = null;
                if (System.Web.HttpContext.Current.Application[appStorageKey] != null)
                    templates = (DataTable)System.Web.HttpContext.Current.Application[appStorageKey];
                if (templates != null && templates.Rows.Count > 0)
                    template_row = templates.Select("eventtype='" + eventType.ToUpper().Replace("'", "''") + "'").FirstOrDefault();

                if (template_row == null && templates != null)
                    template_row = templates.Select("eventtype='DEFAULT'").First();

                if (template_row != null)
                    template = template_row["template"].ToString();

            }
            catch (Exception ex)
            {
                template = string.Empty;
            }

            return template;
        }
    }
}
