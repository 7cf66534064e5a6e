using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using Xunit;

namespace Tests
{
	// Renders the example's page through the example's host, with some of the web part's attributes
	// set otherwise, as SharePoint would keep them.
	public class PivotTests
	{
		private static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
		private static readonly Lazy<Host> ExampleHost = new Lazy<Host>(() => Host.Create(Site));
		private static int pages;

		private static string Render(string attributes, params string[] clicks)
		{
			string page = "Test" + Interlocked.Increment(ref pages) + ".aspx";
			string markup = File.ReadAllText(Path.Combine(Site, "Default.aspx"));
			foreach (Match attribute in Regex.Matches(attributes, "(\\w+)=\"[^\"]*\""))
				markup = Regex.Replace(markup, "\\b" + attribute.Groups[1].Value + "=\"[^\"]*\"", attribute.Value);
			File.WriteAllText(Path.Combine(Site, page), markup);
			try
			{
				return (ExampleHost.Value.Render(page, clicks));
			}
			finally
			{
				File.Delete(Path.Combine(Site, page));
			}
		}

		private static string[] Customers(string html)
		{
			return (Regex.Matches(html, "DispForm.aspx\\?id=\\d\">(\\w+)<").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
		}

		[Fact]
		public void RendersTheCountsWithSumsAndLinks()
		{
			string html = Render("");
			Assert.Contains("href=\"http://localhost/sites/sales/Lists/Customers/DispForm.aspx?id=1\">Acme</a></td><td>1</td><td>2</td><td>1</td><td>4[57%]</td>", html);
			Assert.Contains(">Initech</a></td><td>&nbsp;</td><td>1</td><td>&nbsp;</td><td>1[14%]</td>", html);
			Assert.Contains("<td>Total</td><td>2[28%]</td><td>4[57%]</td><td>1[14%]</td><td>7[100%]</td>", html);
			Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"../src/LorlatroPivoteOne/data.css\"/>", html);
			Assert.Equal(new[] { "Acme", "Globex", "Initech" }, Customers(html));
		}

		[Fact]
		public void ClicksOnAColumnHeaderSortAscendingThenDescending()
		{
			string html = Render("", "Sort$fixedrow1");
			Assert.Equal(new[] { "Globex", "Initech", "Acme" }, Customers(html));
			Assert.Contains("Sort$fixedrow1&#39;)\">[a-z]</a>", html);
			html = Render("", "Sort$fixedrow1", "Sort$fixedrow1");
			Assert.Equal(new[] { "Acme", "Globex", "Initech" }, Customers(html));
			Assert.Contains("Sort$fixedrow1&#39;)\">[z-a]</a>", html);
		}
	}
}
