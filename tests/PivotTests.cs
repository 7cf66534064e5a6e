/*
 * Checks the pivot web part end to end by rendering edited copies of the example's Default.aspx
 * and matching the returned HTML with substring and regex checks. Render owns each temporary page,
 * from writing it to deleting it, and may post grid clicks back through the shared Host. Customers
 * reads the order of the rows out of that HTML for the sort checks.
 */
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
		/// <summary>
		/// Host.Create also makes this folder the current directory, so relative xsllink values
		/// such as TestScript.xsl resolve from it.
		/// </summary>
		private static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
		/// <summary>
		/// One ASP.NET application host serves every test; it is created on the first render and
		/// reused after that.
		/// </summary>
		private static readonly Lazy<Host> ExampleHost = new Lazy<Host>(() => Host.Create(Site));
		private static int pages;

		private static string Render(string attributes, params string[] clicks)
		{
			// Names run Test1.aspx, Test2.aspx and so on; Interlocked keeps them distinct even
			// when renders overlap, so no two renders write or delete the same file.
			string page = "Test" + Interlocked.Increment(ref pages) + ".aspx";
			string markup = File.ReadAllText(Path.Combine(Site, "Default.aspx"));
			// Each name="value" pair replaces the attribute of that name wherever it stands as a
			// whole word, so rowfield does not touch a name such as headerrowfield. An attribute
			// that Default.aspx lacks is not added, and an empty string leaves the page unchanged.
			foreach (Match attribute in Regex.Matches(attributes, "(\\w+)=\"[^\"]*\""))
				markup = Regex.Replace(markup, "\\b" + attribute.Groups[1].Value + "=\"[^\"]*\"", attribute.Value);
			File.WriteAllText(Path.Combine(Site, page), markup);
			try
			{
				return (ExampleHost.Value.Render(page, clicks));
			}
			finally
			{
				// The page is deleted even when rendering throws.
				File.Delete(Path.Combine(Site, page));
			}
		}

		private static string[] Customers(string html)
		{
			// The link texts to DispForm.aspx with a one-digit id are the customer row headers,
			// returned in table order.
			return (Regex.Matches(html, "DispForm.aspx\\?id=\\d\">(\\w+)<").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
		}

		[Fact]
		public void RendersTheCountsWithSumsAndLinks()
		{
			string html = Render("");
			// Percents are of the grand total and truncated: Acme's 4 of 7 is 57.1%, and the Total
			// row's 2 of 7 (28.6%) shows as 28%.
			Assert.Contains("href=\"http://localhost/sites/sales/Lists/Customers/DispForm.aspx?id=1\">Acme</a></td><td>1</td><td>2</td><td>1</td><td>4[57%]</td>", html);
			// By default a zero count renders as &nbsp;.
			Assert.Contains(">Initech</a></td><td>&nbsp;</td><td>1</td><td>&nbsp;</td><td>1[14%]</td>", html);
			Assert.Contains("<td>Total</td><td>2[28%]</td><td>4[57%]</td><td>1[14%]</td><td>7[100%]</td>", html);
			Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"../src/LorlatroPivoteOne/data.css\"/>", html);
			Assert.Equal(new[] { "Acme", "Globex", "Initech" }, Customers(html));
		}

		[Fact]
		public void ClicksOnAColumnHeaderSortAscendingThenDescending()
		{
			// The Open column counts Acme 2, Globex 1 and Initech 1, so an ascending sort puts
			// Acme last. The header link keeps its Sort$fixedrow1 argument after each sort.
			string html = Render("", "Sort$fixedrow1");
			Assert.Equal(new[] { "Globex", "Initech", "Acme" }, Customers(html));
			Assert.Contains("Sort$fixedrow1&#39;)\">Open</a>", html);
			// Every Render starts again with a fresh GET, so this case sends the first click again
			// and then a second click that reverses the order.
			html = Render("", "Sort$fixedrow1", "Sort$fixedrow1");
			Assert.Equal(new[] { "Acme", "Globex", "Initech" }, Customers(html));
			Assert.Contains("Sort$fixedrow1&#39;)\">Open</a>", html);
		}

		[Fact]
		public void MisconfigurationShowsItsMessageInsteadOfTheTable()
		{
			// Scripts in the stylesheet are refused.
			File.WriteAllText(Path.Combine(Site, "TestScript.xsl"), "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\" xmlns:user=\"urn:user\">"
				+ "<msxsl:script language=\"C#\" implements-prefix=\"user\">public string title() { return (\"Customer\"); }</msxsl:script>"
				+ "<xsl:template match=\"/\"><fielddef title=\"{user:title()}\"/></xsl:template></xsl:stylesheet>");
			// Each bad setting is rendered on its own page, and its message must replace the whole
			// table. A missing stylesheet and the stylesheet with a script give the same transform
			// message.
			foreach (string[] setting in new[] {
				new[] { "sitename=\"http://localhost/sites/none\"", "Sorry, site 'http://localhost/sites/none' not found." },
				new[] { "listname=\"Invoices\"", "Sorry, list 'Invoices' not found." },
				new[] { "listviewname=\"Late\"", "Sorry, view 'Late' for list 'Orders' not found." },
				new[] { "colfield=\"Region\"", "Sorry, field 'Region' not found." },
				new[] { "rowfield=\"Notes\"", "Sorry, field 'Notes' for view 'Open and closed' not found." },
				new[] { "xsllink=\"../src/LorlatroPivoteOne/none.xsl\"", "Sorry, but transform XML with param 'headerfixedcol' is failed. May be wrong xsl?" },
				new[] { "xsllink=\"TestScript.xsl\"", "Sorry, but transform XML with param 'headerfixedcol' is failed. May be wrong xsl?" } })
			{
				string html = Render(setting[0]);
				Assert.Contains(setting[1], html);
				Assert.DoesNotContain("<table", html);
			}
			File.Delete(Path.Combine(Site, "TestScript.xsl"));
		}

		[Fact]
		public void SumsShowAsValuesOrPercentsAndZerosOnlyWhenAsked()
		{
			string html = Render("valueshow=\"false\" zeroshow=\"true\"");
			// With values hidden, the sum cells show only the percent, and zeroshow writes 0 where
			// &nbsp; stood.
			Assert.Contains(">Globex</a></td><td>1</td><td>1</td><td>0</td><td>28%</td>", html);
			Assert.Contains("<td>Total</td><td>28%</td><td>57%</td><td>14%</td><td>100%</td>", html);
			html = Render("percentshow=\"false\"");
			Assert.Contains(">Globex</a></td><td>1</td><td>1</td><td>&nbsp;</td><td>2</td>", html);
			Assert.Contains("<td>Total</td><td>2</td><td>4</td><td>1</td><td>7</td>", html);
		}

		[Fact]
		public void ClearedSumTitlesLeaveOutTheSumColumnAndTheFooter()
		{
			// Without a right sum title the rows end after their last count, and the footer still
			// carries the column totals but no grand total.
			string html = Render("rightsumtitle=\"\"");
			Assert.Matches(">Acme</a></td><td>1</td><td>2</td><td>1</td>\\s*</tr>", html);
			Assert.Matches("<td>Total</td><td>2\\[28%\\]</td><td>4\\[57%\\]</td><td>1\\[14%\\]</td>\\s*</tr>", html);
			Assert.DoesNotContain("Sorry", html);
			// Without a bottom sum title the footer row is not rendered at all.
			html = Render("bottomsumtitle=\"\"");
			Assert.Contains(">Acme</a></td><td>1</td><td>2</td><td>1</td><td>4[57%]</td>", html);
			Assert.DoesNotContain("alxdpivottablefooter", html);
			Assert.DoesNotContain("Sorry", html);
		}

		[Fact]
		public void AUserRowFieldLinksItsHeadersAndCountsEachOfSeveralValues()
		{
			// Each user heads a column linked to UserDisp.aspx. An item with several users counts
			// once under each of them, so the grand total grows to 8: Acme's 5 of 8 is 62.5%,
			// shown as 62%. The sort link reads [a-z] at first.
			string html = Render("rowfield=\"Assigned To\"");
			Assert.Contains("<a href=\"http://localhost/sites/sales/_layouts/UserDisp.aspx?id=1\">Alice</a><span><br></span><a href=\"javascript:__doPostBack(&#39;orders$ctl00&#39;,&#39;Sort$fixedrow0&#39;)\">[a-z]</a>", html);
			Assert.Contains("UserDisp.aspx?id=2\">Bob</a>", html);
			Assert.Contains(">Acme</a></td><td>3</td><td>2</td><td>5[62%]</td>", html);
			// Two clicks on the header turn its sort link to [z-a].
			html = Render("rowfield=\"Assigned To\"", "Sort$fixedrow0", "Sort$fixedrow0");
			Assert.Contains("Sort$fixedrow0&#39;)\">[z-a]</a>", html);
		}

		[Fact]
		public void ItemsWithAnEmptyFieldAreCountedUnderAnEmptyHeader()
		{
			// Items whose Notes value is empty are still counted, under a column whose header is
			// empty.
			string html = Render("listviewname=\"With notes\" rowfield=\"Notes\"");
			Assert.Contains(">Acme</a></td><td>3</td><td>1</td><td>4[57%]</td>", html);
			html = Render("listviewname=\"With notes\" colfield=\"Notes\"");
			// As the row field, Notes gives the empty value a row whose header cell renders as
			// &nbsp;.
			Assert.Contains("<td>&nbsp;</td><td>2</td><td>2</td><td>1</td><td>5[83%]</td>", html);
		}
	}
}
