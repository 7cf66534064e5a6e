// Does the SharePoint page's part for the web part: runs the ASP.NET runtime on this folder,
// renders a page and posts clicks back to it as a browser does.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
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

		// Renders the page, then posts back each click (a grid's event argument such as Sort$fixedrow0)
		// with the previous response's form state; returns the last response.
		public string Render(string page, params string[] clicks)
		{
			string html = Request(page, null);
			foreach (string click in clicks)
			{
				string target = Regex.Match(html, @"__doPostBack\((?:'|&#39;)([^'&]+)(?:'|&#39;),\s*(?:'|&#39;)" + Regex.Escape(click)).Groups[1].Value;
				string body = "__EVENTTARGET=" + HttpUtility.UrlEncode(target) + "&__EVENTARGUMENT=" + HttpUtility.UrlEncode(click);
				foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
					body += "&" + field + "=" + HttpUtility.UrlEncode(Regex.Match(html, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value);
				html = Request(page, body);
			}
			return (html);
		}

		private static string Request(string page, string body)
		{
			StringWriter writer = new StringWriter();
			HttpRuntime.ProcessRequest(new FormRequest(page, body, writer));
			return (writer.ToString());
		}

		public override object InitializeLifetimeService()
		{
			return (null);
		}
	}

	// A GET, or with a body a POST of a form.
	public class FormRequest : SimpleWorkerRequest
	{
		private byte[] _body;

		public FormRequest(string page, string body, TextWriter output) : base(page, null, output)
		{
			_body = body == null ? null : Encoding.UTF8.GetBytes(body);
		}

		public override string GetHttpVerbName()
		{
			return (_body == null ? "GET" : "POST");
		}

		public override string GetKnownRequestHeader(int index)
		{
			if (_body != null && index == HeaderContentType)
				return ("application/x-www-form-urlencoded");
			if (_body != null && index == HeaderContentLength)
				return (_body.Length.ToString());
			return (base.GetKnownRequestHeader(index));
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return (_body);
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return (_body != null);
		}
	}
}
