// Example host: does SharePoint's part for one request, putting the real web part on an ASP.NET page.
// GlobalCalendarHost <content file> <login> [query string] [SitesExclosos]
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Microsoft.SharePoint;

namespace GlobalCalendarHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.Write(Run(args[0], args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : ""));
        }

        public static string Run(string contentFile, string login, string query, string sitesExclosos)
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            SPSite.ContentFile = contentFile;
            SPWeb root = new SPSite("/").AllWebs[0];
            root.CurrentUser = new SPUser { LoginName = login };
            SPContext.Current = new SPContext { Web = root };
            HostPage page = new HostPage();
            page.Controls.Add(new GlobalCalendarWebPart.GlobalCalendarWebPart { SitesExclosos = sitesExclosos });
            StringWriter output = new StringWriter();
            HttpContext context = new HttpContext(new SimpleWorkerRequest("default.aspx", query, output));
            page.ProcessRequest(context);
            context.Response.Flush();
            return output.ToString();
        }
    }

    // Mono's WebPart can't render itself, so the page writes the part's child controls.
    public class HostPage : Page
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control part in Controls)
                foreach (Control child in part.Controls)
                    child.RenderControl(writer);
        }
    }
}
