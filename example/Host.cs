// Does the SharePoint page's part for the web part: runs the ASP.NET runtime on this folder
// and renders a page.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.UI.WebControls;

namespace Example
{
	// Mono's WebPart.Direction throws NotImplementedException, and Panel's rendering reads it.
	public class PivotWebPart : MelveBex.MelveBex
	{
		public override ContentDirection Direction
		{
			get { return (ContentDirection.NotSet); }
		}
	}

	public class Host : MarshalByRefObject
	{
		// The web part loads its XSL by the path given, relative paths from the site folder.
		public static Host Create(string siteFolder)
		{
			Environment.CurrentDirectory = siteFolder;
			return ((Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", siteFolder));
		}

		public string Render(string page)
		{
			StringWriter writer = new StringWriter();
			HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, null, writer));
			return (writer.ToString());
		}

		public override object InitializeLifetimeService()
		{
			return (null);
		}
	}
}
