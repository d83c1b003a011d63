/*
 * Renders one SharePoint calendar view that merges items from lists across every web in the
 * current site collection. CreateChildControls stores the requesting user in UsuarioActual and
 * then runs AddCalendar with elevated privileges. AddCalendar skips any web where that user has no
 * role assignment, or whose name or title appears in SitesExclosos. For each remaining web,
 * GetQueryData reads its list items, GetCalendarItems turns the rows into calendar items in one
 * shared collection, and that collection is bound to a single SPCalendarView.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.WebControls;
using System.Data.SqlClient;
using System.Web.UI.WebControls;

namespace GlobalCalendarWebPart
{
    [Guid("80de2eac-13ad-423d-970f-834683d809d4")]
    public class GlobalCalendarWebPart : WebPart
    {
        /// <summary>
        /// Holds a comma-separated list of site names or titles. With the empty default, Split
        /// yields one empty entry, which EstaAquestSiteExclos ignores, so no web is excluded.
        /// </summary>
        private string _sitesExclosos="";
        /// <summary>
        /// Set in CreateChildControls before elevation, so EsUsuarioConPermisos compares against
        /// the requesting user rather than the elevated identity; it must be set before AddCalendar
        /// runs.
        /// </summary>
        private SPUser UsuarioActual = null; 
        public GlobalCalendarWebPart()
        {

        }

        
        /// <summary>
        /// Personalizable at user scope, so each user can keep their own exclusion list.
        /// </summary>
        [WebBrowsable(true), WebDisplayName("Sites Exclosos: ex.(site1,site2,site3,..)"),
        WebDescription("Sites exclosos de la web part, dels quals no volem recuperar els items dels calendaris. ex.(site1,site2,site3)"),
        Personalizable(PersonalizationScope.User)]
        public string SitesExclosos
        {
            get{return _sitesExclosos;}
            set { _sitesExclosos = value; }
        }

        protected
        override void CreateChildControls()
        {
            SPWeb web;

            base.CreateChildControls();

            try
            {
                web = SPContext.Current.Web;
                // With this off, an access-denied condition is raised as an exception that reaches
                // the catch below instead of being handled by SharePoint's own access-denied
                // handling.
                web.Site.CatchAccessDeniedException = false;
                UsuarioActual = web.CurrentUser;
                SPSecurity.CodeToRunElevated elevatedCtx = delegate()
                    {
                        AddCalendar();
                    };
                // AddCalendar runs under elevated privileges, which is why the SPSite is opened
                // inside it.
                SPSecurity.RunWithElevatedPrivileges(elevatedCtx);
            }
            catch(Exception ex)
            {
                // On any failure the exception text is rendered in place of the calendar.
                Controls.Add(new LiteralControl("<b>Error</b> "));
                Controls.Add(new LiteralControl(ex.ToString()));
            }
      
        }

        private void AddCalendar()
        {
            // The SPSite is opened by URL inside the elevated delegate so its webs carry elevated
            // rights; the using block disposes it.
            using (Microsoft.SharePoint.SPSite actSite = new Microsoft.SharePoint.SPSite(SPContext.Current.Web.Url))
            {
                SPWebCollection allSubSites = actSite.AllWebs;
                DataTable siteData;
                SPCalendarView calendar = new SPCalendarView();
                // The CalendarPeriod query-string value selects the view; missing or unknown
                // values fall back to month.
                calendar.ViewType = GetCalendarType(Page.Request["CalendarPeriod"]);


                // One collection gathers items from every web that passes both checks.
                SPCalendarItemCollection calItems = new SPCalendarItemCollection();


                char[] delim = { ',' };
                string[] siteSExc;
                siteSExc = _sitesExclosos.Split(delim);


                foreach(SPWeb web in allSubSites)
                {
                    // Each SPWeb returned by AllWebs is disposed after it is processed.
                    using (web)
                    {
                        if(EsUsuarioConPermisos(web) && !EstaAquestSiteExclos(web,siteSExc))
                        {
                            siteData = GetQueryData(web);
                            GetCalendarItems(web, siteData, ref calItems);
                        }
                    }
                }
                calendar.DataSource = calItems;
                calendar.DataBind();

                this.Controls.Add(calendar);
            }
        }





        /// <summary>
        /// Builds a query that names every list in the web. The ID &gt; 0 condition matches all
        /// items, and RowLimit caps the result at 100 rows for each web.
        /// </summary>
        private DataTable GetQueryData(SPWeb web)
        {
            SPSiteDataQuery query = new SPSiteDataQuery();
            StringBuilder listConstruct = new StringBuilder();

            listConstruct.Append("<Lists>");

            foreach (SPList list in web.Lists)
            {
                listConstruct.Append("<List ID='{" + list.ID + "}' />");
            }
            listConstruct.Append("</Lists>");

            query.Lists = listConstruct.ToString();
            query.Query = @"<Where>
                        <Gt>
                            <FieldRef Name='ID' />
                            <Value Type='Number'>0</Value>
                        </Gt>
                    </Where>";
            query.ViewFields = "<FieldRef Name='Title' />";
            query.ViewFields += "<FieldRef Name='ID' />";
            query.ViewFields += "<FieldRef Name='EventDate' />";
            query.ViewFields += "<FieldRef Name='EndDate' />";
            query.ViewFields += "<FieldRef Name='Location' />";
            query.ViewFields += "<FieldRef Name='Description' />";
            query.ViewFields += "<FieldRef Name='fRecurrence' />";
            query.ViewFields += "<FieldRef Name='fAllDayEvent' />";
            query.RowLimit = 100;

            return web.GetSiteData(query);
        }



        /// <summary>
        /// Relies on the ListId column that GetSiteData adds to each row to find the source list
        /// and its display form. Empty recurrence or all-day flags become "0", so "" gives false
        /// and "1" gives true.
        /// </summary>
        private void GetCalendarItems(SPWeb web, DataTable results, ref SPCalendarItemCollection items)
        {
            foreach (DataRow row in results.Rows)
            {
                Guid listGuid = new Guid(row["ListId"] as string);
                SPList spList = web.Lists[listGuid];
                SPCalendarItem item = new SPCalendarItem();

                // The first display form found supplies the link; if the list has none,
                // DisplayFormUrl stays unset.
                foreach (SPForm form in spList.Forms)
                {
                    if (form.Type == PAGETYPE.PAGE_DISPLAYFORM)
                    {
                        item.DisplayFormUrl = form.ServerRelativeUrl;
                        break;
                    }
                }
                string recurrence = row["fRecurrence"].ToString().Length == 0 ? "0" : row["fRecurrence"].ToString();
                string allDayEvent = row["fAllDayEvent"].ToString().Length == 0 ? "0" : row["fAllDayEvent"].ToString();

                item.ItemID = row["ID"] as string;
                item.StartDate = DateTime.Parse(row["EventDate"] as string);
                item.EndDate = DateTime.Parse(row["EndDate"] as string);
                item.hasEndDate = true;
                item.Title = row["Title"] as string;
                item.Location = row["Location"] as string;
                item.Description = row["Description"] as string;
                item.IsAllDayEvent = int.Parse(allDayEvent) != 0;
                item.IsRecurrence = int.Parse(recurrence) != 0;
                item.CalendarType = Convert.ToInt32(SPCalendarType.Gregorian);

                items.Add(item);
            }
        }

        /// <summary>
        /// Matching ignores case, so "Week" returns "week". A null or unrecognised value returns
        /// "month".
        /// </summary>
        private static string GetCalendarType(string type)
        {
            if (type == null)
            {
                type = string.Empty;
            }

            switch (type.ToLower())
            {
                case "day":
                    return "day";

                case "week":
                    return "week";

                case "timeline":
                    return "timeline";

                default:
                    return "month";
            }
        }

        /// <summary>
        /// Returns true when the current login name is itself a role-assignment member, or is a
        /// user in a group that holds a role assignment. Any exception makes the result false.
        /// </summary>
        private bool EsUsuarioConPermisos(SPWeb web)
        {
            bool resultado = false;
            try
            {
               
                foreach (SPRoleAssignment rol in web.RoleAssignments)
                {
                    if (rol.Member is SPUser && ((SPUser)rol.Member).LoginName == UsuarioActual.LoginName)
                        return true;
                    SPGroup grupo = rol.Member as SPGroup;
                    if (grupo == null)
                        continue;
                    foreach (SPUser usuario in grupo.Users)
                    {
                        if (usuario.LoginName == UsuarioActual.LoginName)
                        {
                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                resultado = false;
            }
            return resultado;
        }

        /// <summary>
        /// Compares each trimmed entry, ignoring case, with the web's Name and Title. For example,
        /// " Site1 " matches a web named "site1". Blank entries never match.
        /// </summary>
        private bool EstaAquestSiteExclos(SPWeb web,string[] SitesExc)
        {
            bool resultado = false;
            try
            {
                foreach (string site in SitesExc)
                {
                    if (site.Trim().Length > 0 && (site.Trim().ToLower() == web.Name.ToLower() || site.Trim().ToLower() == web.Title.ToLower()))
                        return true;

                }
            }
            catch (Exception ex)
            {
                resultado = false;
            }
            return resultado;
        }
    }
}
