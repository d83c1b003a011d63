// Stand-in for SharePoint's object model and calendar control: only the members that the web part
// and the example host call. The site collection is read from the XML content file that SPSite.ContentFile names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current { get; set; }
        public SPWeb Web { get; set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated code)
        {
            // The delegate runs directly as the current user, whereas SharePoint runs it under the
            // application pool's identity with elevated rights.
            code();
        }
    }

    public class SPSite : IDisposable
    {
        public static string ContentFile;
        public static int Disposed; // sites and webs disposed so far
        public SPWebCollection AllWebs = new SPWebCollection();
        /// <summary>
        /// Setting this has no effect in this stub; in SharePoint it decides whether an
        /// access-denied error is caught and sent to the access-denied page.
        /// </summary>
        public bool CatchAccessDeniedException { get; set; }

        // The stand-in farm holds one site collection, whatever the url.
        public SPSite(string url)
        {
            foreach (XElement web in XDocument.Load(ContentFile).Root.Elements("Web"))
                AllWebs.Add(new SPWeb(this, web));
        }

        /// <summary>
        /// Disposing only adds to the shared counter, so the tests can count disposals;
        /// SharePoint's Dispose frees the site's unmanaged resources.
        /// </summary>
        public void Dispose() => Disposed++;
    }

    public class SPWebCollection : List<SPWeb> { }

    public class SPWeb : IDisposable
    {
        public SPSite Site;
        public string Url, Name, Title;
        public SPUser CurrentUser { get; set; }
        public SPListCollection Lists = new SPListCollection();
        public List<SPRoleAssignment> RoleAssignments = new List<SPRoleAssignment>();

        internal SPWeb(SPSite site, XElement web)
        {
            Site = site;
            Url = (string)web.Attribute("Url");
            Name = (string)web.Attribute("Name");
            Title = (string)web.Attribute("Title");
            foreach (string login in ((string)web.Attribute("Users") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                RoleAssignments.Add(new SPRoleAssignment { Member = new SPUser { LoginName = login.Trim() } });
            SPGroup group = new SPGroup();
            foreach (string login in ((string)web.Attribute("Members")).Split(','))
                group.Users.Add(new SPUser { LoginName = login.Trim() });
            RoleAssignments.Add(new SPRoleAssignment { Member = group });
            foreach (XElement list in web.Elements("List"))
                Lists.Add(new SPList(new Uri(Url).AbsolutePath.TrimEnd('/') + "/Lists/" + (string)list.Attribute("Title"), list.Elements("Item")));
        }

        public void Dispose() => SPSite.Disposed++;

        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            // The Where clause in query.Query is not evaluated: every item of the named lists is a candidate.
            List<Guid> ids = XElement.Parse(query.Lists).Elements("List").Select(l => new Guid((string)l.Attribute("ID"))).ToList();
            List<string> fields = XElement.Parse("<ViewFields>" + query.ViewFields + "</ViewFields>").Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToList();
            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            fields.ForEach(f => table.Columns.Add(f));
            foreach (SPList list in Lists.Where(l => ids.Contains(l.ID)))
                foreach (XElement item in list.Items.Where(i => fields.All(f => i.Attribute(f) != null)))
                    if (table.Rows.Count < query.RowLimit)
                        table.Rows.Add(new[] { list.ID.ToString() }.Concat(fields.Select(f => (string)item.Attribute(f))).ToArray());
            return table;
        }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[Guid id] => Find(l => l.ID == id);
    }

    public class SPList
    {
        public Guid ID = Guid.NewGuid();
        public List<SPForm> Forms = new List<SPForm>();
        internal IEnumerable<XElement> Items;

        internal SPList(string path, IEnumerable<XElement> items)
        {
            Forms.Add(new SPForm { Type = PAGETYPE.PAGE_DISPLAYFORM, ServerRelativeUrl = path + "/DispForm.aspx" });
            Items = items;
        }
    }

    public class SPForm
    {
        public PAGETYPE Type;
        public string ServerRelativeUrl;
    }

    public enum PAGETYPE { PAGE_DISPLAYFORM }

    public class SPSiteDataQuery
    {
        public string Lists, Query, ViewFields;
        public int RowLimit;
    }

    public class SPRoleAssignment
    {
        public SPPrincipal Member;
    }

    public class SPPrincipal { }

    public class SPGroup : SPPrincipal
    {
        public List<SPUser> Users = new List<SPUser>();
    }

    public class SPUser : SPPrincipal
    {
        public string LoginName;
    }

    public class SPCalendarItem
    {
        public string DisplayFormUrl, ItemID, Title, Location, Description;
        public DateTime StartDate, EndDate;
        public bool hasEndDate, IsAllDayEvent, IsRecurrence;
        public int CalendarType;
    }

    public class SPCalendarItemCollection : List<SPCalendarItem> { }

    public enum SPCalendarType { Gregorian = 1 }
}

namespace Microsoft.SharePoint.WebControls
{
    // Writes the bound items plainly; it draws no calendar grid.
    public class SPCalendarView : Control
    {
        public string ViewType;
        public object DataSource;
        private SPCalendarItemCollection items;

        public override void DataBind()
        {
            base.DataBind();
            items = (SPCalendarItemCollection)DataSource;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<p>View: {0}</p>\n", ViewType);
            foreach (SPCalendarItem i in items)
                writer.Write("<p><a href=\"{0}?ID={1}\">{2}</a> | {3:s} | {4:s} (end date: {5}) | {6} | {7} | all day: {8} | recurrence: {9} | calendar type: {10}</p>\n",
                    HttpUtility.HtmlAttributeEncode(i.DisplayFormUrl), HttpUtility.UrlEncode(i.ItemID), HttpUtility.HtmlEncode(i.Title), i.StartDate, i.EndDate,
                    i.hasEndDate, HttpUtility.HtmlEncode(i.Location), HttpUtility.HtmlEncode(i.Description), i.IsAllDayEvent, i.IsRecurrence, i.CalendarType);
        }
    }
}
