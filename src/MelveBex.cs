/*
 * Builds a SharePoint pivot table from one list view: one list field becomes the row labels and
 * another becomes the columns. CreateChildControls first checks the configured site, list, view
 * and both fields. It then turns every list item into "row" elements of a "pivot" XML document,
 * splitting multi-value ";#" strings into one element per value. The same XSL file transforms that
 * document five times, each with a different "pivotpart" parameter, to get the first-column
 * definition, the column headers, the per-column sums, the grand total and the grid data. The
 * grid's columns are built from those results, and its footer and last column are filled from the
 * sums after each bind. Sorting reruns only the "data" transform, using the XML documents kept in
 * fields from the first build.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebPartPages.Communication;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using System.Net;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace MelveBex
{
	/// <summary>
	/// The pivot table Web Part.
	/// </summary>
	[Guid("1678bf18-e348-4775-b22d-32f59573be3f")]
	public class MelveBex : System.Web.UI.WebControls.WebParts.WebPart
	{
		/// <summary>
		/// Connection and layout settings, filled from the shared personalization properties below
		/// and read whenever the pivot is built or re-sorted.
		/// </summary>
		private string _sitename;
		private string _listname;
		private string _listviewname;
		private string _colfield;
		private string _rowfield;
		private string _rightsumtitle;
		private string _bottomsumtitle;
		private string _xsllink;
		private string _csslink;
		/// <summary>
		/// Display switches. With both valueshow and percentshow off, sums show as plain values;
		/// percentshow alone shows only percentages.
		/// </summary>
		private bool _zeroshow = false;
		private bool _valueshow = false;
		private bool _percentshow = false;

		/// <summary>
		/// The grid and the four XML documents are fields because the Sorting, RowCreated and
		/// RowDataBound handlers and UpdateFooterRow read them after CreateChildControls has filled
		/// them.
		/// </summary>
		private GridView _lorlatroGridView = null;
		private XmlDocument _lorlatroXmlDoc = null;
		private XmlDocument _lorlatroHeaderRow = null;
		private XmlDocument _lorlatroFooterRow = null;
		private XmlDocument _lorlatroSumm = null;

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Absolute URL for the site (required)")]
        [WebDescription("Absolute URL for the site")]
		public string sitename
		{
			get
			{
				return (_sitename);
			}
			set
			{
				_sitename = value;
			}
		} //sitename

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("List name (required)")]
        [WebDescription("List name")]
		public string listname
		{
			get
			{
				return (_listname);
			}
			set
			{
				_listname = value;
			}
		} //listname

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("List view name (required)")]
        [WebDescription("List view name")]
		public string listviewname
		{
			get
			{
				return (_listviewname);
			}
			set
			{
				_listviewname = value;
			}
		} //listviewname

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Field name for header column (required)")]
        [WebDescription("Field name for header column")]
		public string colfield
		{
			get
			{
				return (_colfield);
			}
			set
			{
				_colfield = value;
			}
		} //colfield

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Field name for header row (required)")]
        [WebDescription("Field name for header row")]
		public string rowfield
		{
			get
			{
				return (_rowfield);
			}
			set
			{
				_rowfield = value;
			}
		} //rowfield

        /// <summary>
        /// A null or empty title drops the right sum column, and with it the last footer cell and
        /// the percent formatting of each row's last cell.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Column title for right sum")]
        [WebDescription("Column title for right sum (clear string for exclude column)")]
		public string rightsumtitle
		{
			get
			{
				return (_rightsumtitle);
			}
			set
			{
				_rightsumtitle = value;
			}
		} //rightsumtitle

        /// <summary>
        /// A null or empty title turns off the grid footer, so UpdateFooterRow leaves the footer
        /// cells alone.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Row title for bottom sum")]
        [WebDescription("Row title for bottom sum (clear string for exclude row)")]
		public string bottomsumtitle
		{
			get
			{
				return (_bottomsumtitle);
			}
			set
			{
				_bottomsumtitle = value;
			}
		} //bottomsumtitle

        /// <summary>
        /// Loaded through XmlUrlResolver with the default network credentials, so either a file
        /// path or an http URL works.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Absolute full path to XSL file (required)")]
        [WebDescription("Absolute full path to XSL file (for example: c:/data.xsl or http://srv/_layouts/1033/styles/LorlatroPivoteOne/data.xsl)")]
		public string xsllink
		{
			get
			{
				return (_xsllink);
			}
			set
			{
				_xsllink = value;
			}
		} //xsllink

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Absolute full path to CSS file (required)")]
        [WebDescription("Absolute full path to CSS file (for example: c:/data.css or http://srv/_layouts/1033/styles/LorlatroPivoteOne/data.css)")]
		public string csslink
		{
			get
			{
				return (_csslink);
			}
			set
			{
				_csslink = value;
			}
		} //csslink

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Show zero values in pivot table")]
        [WebDescription("Show zero values in pivot table")]
		public bool zeroshow
		{
			get
			{
				return (_zeroshow);
			}
			set
			{
				_zeroshow = value;
			}
		}//zeroshow

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Show absolute values in summ")]
        [WebDescription("Show absolute values in summ")]
		public bool valueshow
		{
			get
			{
				return (_valueshow);
			}
			set
			{
				_valueshow = value;
			}
		}//valueshow

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Show percent values in summ")]
        [WebDescription("Show percent values in summ")]
		public bool percentshow
		{
			get
			{
				return (_percentshow);
			}
			set
			{
				_percentshow = value;
			}
		}//percentshow

		/// <summary>
		/// Opens each configured object in order (site, list, view, column field, row field) and
		/// stops at the first failure, putting a user-facing message in result. Each lookup has its
		/// own try so the message can name the item that failed. Both fields must exist in the list
		/// and also appear among the view's fields.
		/// </summary>
		private bool CheckProperties(out string result)
		{
			result = "";

			try
			{
				// Any exception not caught by the inner blocks, including a failed SPSite
				// construction, ends up in the outer catch and is reported as a missing site.
				using (SPSite site = new SPSite(_sitename))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList l = null;
						SPView v = null;
						SPField f = null;
						try
						{
							l = web.Lists[_listname];
						}
						catch
						{
							result = "Sorry, list '" + _listname + "' not found.";
							return (false);
						}
						try
						{
							v = l.Views[_listviewname];
						}
						catch
						{
							result = "Sorry, view '" + _listviewname + "' for list '" + _listname + "' not found.";
							return (false);
						}
						try
						{
							f = l.Fields[_colfield];
							// A field can exist in the list but not be in the view; this returns
							// the view-specific message rather than the generic "not found".
							if (!v.ViewFields.Exists(f.InternalName))
							{
								result = "Sorry, field '" + _colfield + "' for view '" + _listviewname + "' not found.";
								return (false);
							}
						}
						catch
						{
							result = "Sorry, field '" + _colfield + "' not found.";
							return (false);
						}
						try
						{
							f = l.Fields[_rowfield];
							if (!v.ViewFields.Exists(f.InternalName))
							{
								result = "Sorry, field '" + _rowfield + "' for view '" + _listviewname + "' not found.";
								return (false);
							}
						}
						catch
						{
							result = "Sorry, field '" + _rowfield + "' not found.";
							return (false);
						}
					}
				}
			}
			catch
			{
				result = "Sorry, site '" + _sitename + "' not found."; 
				return (false);
			}
			return (true);
		} //CheckProperties

		/// <summary>
		/// Creates a "fielddef" element whose "name" is the caller's role label ("fixedcol" or
		/// "fixedrow") and whose "title" is the field's display title. Lookup and User fields also
		/// get a "url" pointing at a display page, so their values can later be linked by id. Other
		/// field types get no url. It always returns true.
		/// </summary>
		private bool UpdateXmlDocumentFieldDef(ref XmlDocument doc, out XmlNode item, string itemname, SPField field)
		{
			item = doc.CreateNode(XmlNodeType.Element, "fielddef", null);
			
			XmlAttribute att = doc.CreateAttribute("name");
			att.Value = itemname;
			item.Attributes.Append(att);

			att = doc.CreateAttribute("title");
			att.Value = field.Title;
			item.Attributes.Append(att);

			switch(field.Type)
			{
				case SPFieldType.Lookup:
				{
					SPFieldLookup flook = (SPFieldLookup) field;
					// The lookup list can live in another web, so that web is opened by
					// LookupWebId. The url is that web's URL, the list's root folder and
					// DispForm.aspx.
					using (SPSite site = new SPSite(_sitename))
					{
						using (SPWeb web = site.OpenWeb(flook.LookupWebId))
						{
							SPList l = web.Lists[new Guid(flook.LookupList)];
							att = doc.CreateAttribute("url");
							att.Value = web.Url + "/" + l.RootFolder + "/DispForm.aspx";
							item.Attributes.Append(att);
						}
					}
				}
				break;
				case SPFieldType.User:
				{
					SPFieldUser flook = (SPFieldUser) field;
					// User fields link to the user display page of the web named by LookupWebId.
					using (SPSite site = new SPSite(_sitename))
					{
						using (SPWeb web = site.OpenWeb(flook.LookupWebId))
						{
							att = doc.CreateAttribute("url");
							att.Value = web.Url + "/_layouts/UserDisp.aspx";
							item.Attributes.Append(att);
						}
					}
				}
				break;
			}
			
			return (true);
		} //UpdateXmlDocumentFieldDef

		/// <summary>
		/// Creates an element named itemname whose text is the value and whose "id" attribute is
		/// the given number. Doubled semicolons collapse to one, so "a;;b" is stored as "a;b".
		/// </summary>
		private bool UpdateXmlDocumentField(ref XmlDocument doc, out XmlNode item, string itemname, string itemvalue, int itemid)
		{
			item = doc.CreateNode(XmlNodeType.Element, itemname, null);
			item.InnerText = itemvalue.Replace(";;", ";");
			XmlAttribute att = doc.CreateAttribute("id");
			att.Value = itemid.ToString();
			item.Attributes.Append(att);
			return (true);
		} //UpdateXmlDocumentField

		/// <summary>
		/// Reads the list items matched by the view's CAML query and appends one "pivot" root to
		/// doc. The root holds a "fielddefs" block for the two configured fields and one "row"
		/// element per value pair. An item whose two fields hold several values each yields one row
		/// for each combination. The document passed in must have no root yet, because XmlDocument
		/// accepts only one.
		/// </summary>
		private bool UpdateXmlDocument(ref XmlDocument doc)
		{
			using (SPSite site = new SPSite(_sitename))
			{
				using (SPWeb web = site.OpenWeb())
				{
					SPList l = web.Lists[_listname];
					SPView v = l.Views[_listviewname];
					// Only the view's Query is copied into the SPQuery; the item fields are read
					// through the indexer by the configured field names.
					SPQuery q = new SPQuery();
					q.Query = v.Query;
					SPListItemCollection lcol = l.GetItems(q);

					XmlNode pivot = doc.CreateNode(XmlNodeType.Element, "pivot", null);
					XmlNode fielddefs = doc.CreateNode(XmlNodeType.Element, "fielddefs", null);
					XmlNode newfielddef;
					UpdateXmlDocumentFieldDef(ref doc, out newfielddef, "fixedcol", l.Fields[_colfield]);
					fielddefs.AppendChild(newfielddef);
					UpdateXmlDocumentFieldDef(ref doc, out newfielddef, "fixedrow", l.Fields[_rowfield]);
					fielddefs.AppendChild(newfielddef);
					pivot.AppendChild(fielddefs);

					string _fixedcol, _fixedrow;
					string[] _fixedcolarr;
					string[] _fixedrowarr;
					string _fc, _fr;
					int _cc, _cr;
					XmlNode row, field;
					int id;

					foreach (SPListItem row_item in lcol)
					{
						_fixedcol = System.Convert.ToString(row_item[_colfield]);
						// Lookup-style values arrive as "id;#value;#id;#value". A plain value such
						// as "Open" gives a one-element array.
						_fixedcolarr = Regex.Split(_fixedcol, @";#");
						_fixedrow = System.Convert.ToString(row_item[_rowfield]);
						_fixedrowarr = Regex.Split(_fixedrow, @";#");
						for (_cc = 0; _cc < _fixedcolarr.Length; _cc++)
						{
							_fc = _fixedcolarr[_cc]; 
							// This selects which array elements are values. A one-element array
							// uses index 0. A two-element array such as "5;#Bob" uses index 1.
							// Longer arrays use the odd indexes: "3;#Alpha;#7;#Beta" gives "Alpha"
							// and "Beta".
							if (_fixedcolarr.Length == 1 && _cc == 0 || ( _fixedcolarr.Length == 2 && _cc == 1 || _fixedcolarr.Length > 2 && _cc % 2 != 0 ))
								for (_cr = 0; _cr < _fixedrowarr.Length; _cr++)
								{
									_fr = _fixedrowarr[_cr];
									if (_fixedrowarr.Length == 1 && _cr == 0 || ( _fixedrowarr.Length == 2 && _cr == 1 || _fixedrowarr.Length > 2 && _cr % 2 != 0 ))
									{
										row = doc.CreateNode(XmlNodeType.Element, "row", null);

										// The element just before a selected value is its id. For
										// "3;#Alpha;#7;#Beta", the value at index 3 gets id 7. A
										// single plain value keeps id 0 for the column.
										id = 0;
										if (_cc > 0)
											id = int.Parse(_fixedcolarr[_cc-1]);
										UpdateXmlDocumentField(ref doc, out field, "fixedcol", _fc, id); 
										row.AppendChild(field);
										
										if (_cr > 0)
											id = int.Parse(_fixedrowarr[_cr-1]);
										UpdateXmlDocumentField(ref doc, out field, "fixedrow", _fr, id);
										row.AppendChild(field);
										
										pivot.AppendChild(row);
									}
								}
						}
					}
					
					doc.AppendChild(pivot);
				}
			}

			return (true);
		} //UpdateXmlDocument

		/// <summary>
		/// Runs one XSL pass over doc and returns the output as a string, with the xslArg
		/// parameters telling the stylesheet which part to produce. The stylesheet is loaded and
		/// compiled again on every call. Any exception during loading or transforming returns false
		/// and leaves result empty, and callers show their own message.
		/// </summary>
		private bool TransformXmlDocument(out string result, XmlDocument doc, string xslfile, XsltArgumentList xslArg)
		{
			result = "";

			try
			{
				XsltSettings xsltsettings = new XsltSettings();
    			// The XSLT document() function and embedded scripts are turned off, so the
    			// stylesheet can use only plain XSLT against the pivot document.
    			xsltsettings.EnableDocumentFunction = false;
				xsltsettings.EnableScript=false;

				XmlUrlResolver uriresolver = new XmlUrlResolver();
				uriresolver.Credentials = CredentialCache.DefaultNetworkCredentials;
				XslCompiledTransform xslt = new XslCompiledTransform();
				xslt.Load(xslfile, xsltsettings, uriresolver);

				StringWriter writer = new StringWriter();

				xslt.Transform(new XmlNodeReader(doc),
					xslArg, writer);

				result = writer.ToString();

				writer.Close();
			}
			catch
			{
				return (false);
			}
			return (true);
		} //TransformXMLDocument

		/// <summary>
		/// Create all your controls here for rendering.
		/// Try to avoid using the RenderWebPart() method.
		/// </summary>
		protected override void CreateChildControls()
		{
			string result;
			bool res;

			// On failure only the message label is added and nothing is built, so an incomplete
			// configuration shows one line of text instead of throwing.
			res = CheckProperties(out result);
			if (!res)
			{
				Label lorlatroInfo0 = new Label();
				lorlatroInfo0.Text = result;
				Controls.Add(lorlatroInfo0);
				return;
			}

			// The stylesheet link goes into the page header, which must exist for this Add to
			// succeed.
			CssLink objCss = new CssLink();
			objCss.DefaultUrl = _csslink;
			Page.Header.Controls.Add(objCss);
			
			_lorlatroXmlDoc = new XmlDocument();
			res = UpdateXmlDocument(ref _lorlatroXmlDoc);
			if (!res)
			{
				Label lorlatroInfo01 = new Label();
				lorlatroInfo01.Text = "Sorry, but prepare the source XML is failed.";
				Controls.Add(lorlatroInfo01);
				return;
			}

			XsltArgumentList xsl_arg = new XsltArgumentList();

			// Pass 1, "headerfixedcol": its root element's "title" and optional "url" attributes
			// define the first grid column.
			xsl_arg.AddParam("pivotpart", string.Empty, "headerfixedcol");
			res = TransformXmlDocument(out result, _lorlatroXmlDoc, _xsllink, xsl_arg);
			XmlDocument headerdoc;
			try
			{
				// Each pass follows the same pattern. A failed transform or unparseable output
				// adds a label and stops, so later passes and the grid are skipped.
				if (!res)
				{
					Label lorlatroInfo02 = new Label();
					lorlatroInfo02.Text = "Sorry, but transform XML with param 'headerfixedcol' is failed. May be wrong xsl?";
					Controls.Add(lorlatroInfo02);
					return;
				}
				headerdoc = new XmlDocument();
				headerdoc.LoadXml(result);
			}
			catch
			{
				Label lorlatroInfo02 = new Label();
				lorlatroInfo02.Text = "Sorry, but load XML after transform with param 'headerfixedcol' is failed.";
				Controls.Add(lorlatroInfo02);
				return;
			}

			xsl_arg.Clear();
			// Pass 2, "fixedrow": each child of its root describes one data column, in order, with
			// "value" as the header text and optional "url" and "id" for a link.
			xsl_arg.AddParam("pivotpart", string.Empty, "fixedrow");
			res = TransformXmlDocument(out result, _lorlatroXmlDoc, _xsllink, xsl_arg);
			try
			{
				if (!res)
				{
					Label lorlatroInfo03 = new Label();
					lorlatroInfo03.Text = "Sorry, but transform XML with param 'fixedrow' is failed.";
					Controls.Add(lorlatroInfo03);
					return;
				}
				_lorlatroHeaderRow = new XmlDocument();
				_lorlatroHeaderRow.LoadXml(result);
			}
			catch
			{
				Label lorlatroInfo03 = new Label();
				lorlatroInfo03.Text = "Sorry, but load XML after transform with param 'fixedrow' is failed.";
				Controls.Add(lorlatroInfo03);
				return;
			}

			xsl_arg.Clear();
			// Pass 3, "sumbycol": each child of its root carries the sum for one data column in
			// its "value" attribute, in the same order as the fixedrow children.
			xsl_arg.AddParam("pivotpart", string.Empty, "sumbycol");
			res = TransformXmlDocument(out result, _lorlatroXmlDoc, _xsllink, xsl_arg);
			try
			{
				if (!res)
				{
					Label lorlatroInfo04 = new Label();
					lorlatroInfo04.Text = "Sorry, but transform XML with param 'sumbycol' is failed.";
					Controls.Add(lorlatroInfo04);
					return;
				}
				_lorlatroFooterRow = new XmlDocument();
				_lorlatroFooterRow.LoadXml(result);
			}
			catch
			{
				Label lorlatroInfo04 = new Label();
				lorlatroInfo04.Text = "Sorry, but load XML after transform with param 'sumbycol' is failed.";
				Controls.Add(lorlatroInfo04);
				return;
			}

			xsl_arg.Clear();
			// Pass 4, "summ": the first child of its root holds the grand total in "value". It is
			// the divisor for every percentage.
			xsl_arg.AddParam("pivotpart", string.Empty, "summ");
			res = TransformXmlDocument(out result, _lorlatroXmlDoc, _xsllink, xsl_arg);
			try
			{
				if (!res)
				{
					Label lorlatroInfo05 = new Label();
					lorlatroInfo05.Text = "Sorry, but transform XML with param 'summ' is failed.";
					Controls.Add(lorlatroInfo05);
					return;
				}
				_lorlatroSumm = new XmlDocument();
				_lorlatroSumm.LoadXml(result);
			}
			catch
			{
				Label lorlatroInfo05 = new Label();
				lorlatroInfo05.Text = "Sorry, but load XML after transform with param 'summ' is failed.";
				Controls.Add(lorlatroInfo05);
				return;
			}

			xsl_arg.Clear();
			// Pass 5, "data": the grid rows. The first display sorts descending by the numeric row
			// total "sumbyrow".
			xsl_arg.AddParam("pivotpart", string.Empty, "data");
			xsl_arg.AddParam("sortfield", string.Empty, "sumbyrow");
			xsl_arg.AddParam("sorttype", string.Empty, "number");
			xsl_arg.AddParam("sortorder", string.Empty, "descending");

			
			res = TransformXmlDocument(out result, _lorlatroXmlDoc, _xsllink, xsl_arg);
            XmlDataSource lorlatroXmlDataSource;
			try
			{
				if (!res)
				{
					Label lorlatroInfo06 = new Label();
					lorlatroInfo06.Text = "Sorry, but transform XML with param 'data' is failed.";
					Controls.Add(lorlatroInfo06);
					return;
				}
				lorlatroXmlDataSource = new XmlDataSource();
				lorlatroXmlDataSource.EnableCaching = false;
				// XmlDataSource exposes the attributes of the data elements as bindable fields.
				// The output must therefore carry "fixedcol", "id", "fixedrow0", "fixedrow1", and
				// so on, plus "sumbyrow".
				lorlatroXmlDataSource.Data = result;
			}
			catch
			{
				Label lorlatroInfo06 = new Label();
				lorlatroInfo06.Text = "Sorry, but load XML after transform with param 'data' is failed.";
				Controls.Add(lorlatroInfo06);
				return;
			}

			_lorlatroGridView = new GridView();

			_lorlatroGridView.AutoGenerateColumns = false;
            _lorlatroGridView.DataSource = lorlatroXmlDataSource;
			
			_lorlatroGridView.AllowSorting = true;
			_lorlatroGridView.Sorting += new GridViewSortEventHandler(lorlatroGridView_Sorting);
			_lorlatroGridView.RowCreated += new GridViewRowEventHandler(lorlatroGridView_RowCreated);
			_lorlatroGridView.RowDataBound += new GridViewRowEventHandler(lorlatroGridView_RowDataBound);
			
            // The footer row exists only when a bottom title is set. UpdateFooterRow checks the
            // same condition before using FooterRow.
            _lorlatroGridView.ShowFooter = (_bottomsumtitle != null && _bottomsumtitle.Length > 0);

			_lorlatroGridView.CssClass = "alxdpivottable";
			_lorlatroGridView.HeaderStyle.CssClass = "alxdpivottableheader";
			_lorlatroGridView.FooterStyle.CssClass = "alxdpivottablefooter";
			_lorlatroGridView.RowStyle.CssClass = "alxdpivottablerowstyle";
			_lorlatroGridView.AlternatingRowStyle.CssClass = "alxdpivottablerowstyle-alt";
			_lorlatroGridView.SelectedRowStyle.CssClass = "alxdpivottablerowstyle-selected";

			_lorlatroGridView.GridLines = GridLines.None;

			BoundField lorlatroField;
			HyperLinkField hyperField;
			XmlNode fieldexplain;
            // LastChild is used as the root element of each transformed document. A url on the
            // first-column definition turns that column into links of the form url?id=<id of the
            // data row>.
            XmlAttribute lorlatroFieldUrl = headerdoc.LastChild.Attributes["url"];
            if (lorlatroFieldUrl == null)
            {
			    lorlatroField = new BoundField();
			    lorlatroField.SortExpression = "fixedcol";
			    lorlatroField.DataField = "fixedcol";
			    lorlatroField.HeaderText = headerdoc.LastChild.Attributes["title"].Value;
			    _lorlatroGridView.Columns.Add(lorlatroField);
            }
            else
            {
                hyperField = new HyperLinkField();
                // Splitting "id" on whitespace gives the one-element array {"id"}, the only field
                // fed into the {0} placeholder.
                hyperField.DataNavigateUrlFields = "id".Split();
                hyperField.DataNavigateUrlFormatString = lorlatroFieldUrl.Value + "?id={0}";
                hyperField.SortExpression = "fixedcol";
                hyperField.DataTextField = "fixedcol";
                hyperField.HeaderText = headerdoc.LastChild.Attributes["title"].Value;
			    _lorlatroGridView.Columns.Add(hyperField);
            }

			// One column per header descriptor, bound to "fixedrow" plus its index. The index
			// matters: Sorting and RowCreated map column position i+1 back to descriptor i.
			int lorlatroCount = _lorlatroHeaderRow.LastChild.ChildNodes.Count;
			for (int lorlatroI = 0; lorlatroI < lorlatroCount; lorlatroI++)
			{
				fieldexplain = _lorlatroHeaderRow.LastChild.ChildNodes[lorlatroI];
				lorlatroFieldUrl = fieldexplain.Attributes["url"];
				lorlatroField = new BoundField();
				// HtmlEncode is off for the numeric cells. The header text of plain columns is
				// encoded here instead.
				lorlatroField.HtmlEncode = false;
				lorlatroField.DataField = "fixedrow" + lorlatroI;
				lorlatroField.SortExpression = lorlatroField.DataField;
                if (lorlatroFieldUrl == null)
                {
			    	lorlatroField.HeaderText = HttpUtility.HtmlEncode(fieldexplain.Attributes["value"].Value);
                }
                else
                {
                    // Linked columns get only a sort-direction marker as header text. RowCreated
                    // puts the real linked caption above the sort link.
                    lorlatroField.HeaderText = "[a-z]";
                }

				_lorlatroGridView.Columns.Add(lorlatroField);
			}

			if (_rightsumtitle != null && _rightsumtitle.Length > 0)
			{
				lorlatroField = new BoundField();
				lorlatroField.HtmlEncode = false;
				lorlatroField.SortExpression = "sumbyrow";
				lorlatroField.DataField = "sumbyrow";
				lorlatroField.HeaderText = _rightsumtitle;
				_lorlatroGridView.Columns.Add(lorlatroField);
			}
			
			Controls.Add(_lorlatroGridView);

			// The footer cells exist only after DataBind, so UpdateFooterRow must run after it.
			// The Sorting handler repeats the same order.
			_lorlatroGridView.DataBind();
			UpdateFooterRow();

			base.CreateChildControls();
		} //CreateChildControls

		/// <summary>
		/// Fills the footer from the sumbycol and summ documents. Cell 0 holds the bottom title,
		/// cells 1 to count hold the column sums, and cell count+1 holds the grand total when the
		/// right sum column exists. Percentages use integer division: a sum of 37 with a total of
		/// 250 shows 14%, because 3700/250 is 14.8. A total of 0 makes the division throw, and the
		/// catch turns that into an error label.
		/// </summary>
		private bool UpdateFooterRow()
		{
			int lorlatroCount;
			string lorlatroVal;
			XmlNode lorlatroSummRow;
			int lorlatroSumm, lorlatroSummRow_val;

			try
			{
				// The total is read before the title check, so a missing or non-numeric summ
				// document fails even when no footer is shown.
				lorlatroSumm = System.Convert.ToInt32(_lorlatroSumm.LastChild.ChildNodes[0].Attributes["value"].Value);

				if (_bottomsumtitle != null && _bottomsumtitle.Length > 0)
				{
					GridViewRow lorlatroFooterRow = _lorlatroGridView.FooterRow;
					lorlatroFooterRow.Cells[0].Text = _bottomsumtitle;
					lorlatroCount = _lorlatroFooterRow.LastChild.ChildNodes.Count;

					for (int lorlatroI = 0; lorlatroI < lorlatroCount; lorlatroI++)
					{
						lorlatroSummRow = _lorlatroFooterRow.LastChild.ChildNodes[lorlatroI];
						lorlatroSummRow_val = System.Convert.ToInt32(lorlatroSummRow.Attributes["value"].Value);
						if (_valueshow && _percentshow)
						{
							// With both switches on, a sum of 37 with a total of 250 shows
							// "37[14%]".
							lorlatroVal = String.Format("{0}[{1}%]", lorlatroSummRow_val, lorlatroSummRow_val * 100 / lorlatroSumm);
						}
						else
							if (_percentshow)
							{
								lorlatroVal = String.Format("{0}%", lorlatroSummRow_val * 100 / lorlatroSumm);
							}
							else
							{
								lorlatroVal = String.Format("{0}", lorlatroSummRow_val);
							}
						lorlatroFooterRow.Cells[lorlatroI+1].Text = lorlatroVal;
					}

					// The grand total is always 100% of itself, so the percent part is the
					// constant 100 rather than a division.
					if (_valueshow && _percentshow)
					{
						lorlatroVal = String.Format("{0}[{1}%]", lorlatroSumm, 100);
					}
					else
						if (_percentshow)
						{
							lorlatroVal = String.Format("{0}%", 100);
						}
						else
						{
							lorlatroVal = String.Format("{0}", lorlatroSumm);
						}
					if (_rightsumtitle != null && _rightsumtitle.Length > 0)
						lorlatroFooterRow.Cells[lorlatroCount+1].Text = lorlatroVal;
					
				}
				return (true);
			}
			catch
			{
				Label lorlatroInfo07 = new Label();
				lorlatroInfo07.Text = "Sorry, but function UpdateFooterRow is failed.";
				Controls.Add(lorlatroInfo07);
				return (false);
			}
		} //UpdateFooterRow

		/// <summary>
		/// Adds links to the header cells of columns whose descriptor has a url. The cell then
		/// shows the link, a line break, and the existing sort control. ci starts at -1 so the
		/// first cell (the fixedcol column) maps to no descriptor, and cell k maps to descriptor
		/// k-1. The right sum cell falls past lorlatroCount and is skipped.
		/// </summary>
		protected void lorlatroGridView_RowCreated(object sender, GridViewRowEventArgs e)
		{
			int ci, lorlatroCount;
			XmlNode fieldexplain;
			try
			{
				if (e.Row != null)
				{
					if (e.Row.RowType == DataControlRowType.Header)
					{
						ci = -1;
						lorlatroCount = _lorlatroHeaderRow.LastChild.ChildNodes.Count;
						
						foreach (TableCell cell in e.Row.Cells)
						{
							// HasControls is true for the header cells that AllowSorting fills
							// with sort links; header cells without controls are left unchanged.
							if (cell.HasControls() && ci >= 0 && ci < lorlatroCount
								&& _lorlatroHeaderRow.LastChild.ChildNodes[ci].Attributes["url"] != null)
							{
								Label lorlatroEmpty = new Label();
								lorlatroEmpty.Text = "<br>";
								// Both inserts go to index 0, so the link added second ends up
								// first, ahead of the break.
								cell.Controls.AddAt(0, lorlatroEmpty);
								
								HyperLink link = new HyperLink();
								fieldexplain = _lorlatroHeaderRow.LastChild.ChildNodes[ci];
								link.Text = HttpUtility.HtmlEncode(fieldexplain.Attributes["value"].Value);
								link.NavigateUrl = fieldexplain.Attributes["url"].Value + "?id=" + fieldexplain.Attributes["id"].Value;
								cell.Controls.AddAt(0, link);
							}
							ci++;
						}
					}
				}
			}
			catch
			{
				Label lorlatroInfo08 = new Label();
				lorlatroInfo08.Text = "Sorry, but procedure lorlatroGridView_RowCreated is failed.";
				Controls.Add(lorlatroInfo08);
			}
		} //lorlatroGridView_RowCreated

		/// <summary>
		/// Toggles the direction per sort expression. The last direction is kept in the grid's
		/// Attributes under the expression name: the first sort on "fixedrow2" is ascending, the
		/// next descending, then ascending again. It then reruns only the "data" transform on the
		/// pivot document kept from CreateChildControls, rebinds and refills the footer.
		/// </summary>
		protected void lorlatroGridView_Sorting(object sender, GridViewSortEventArgs e)
		{
			// Retrieve the column being sorted.
			string sortExpression = e.SortExpression;
	   
			// Retrieve the last column that was sorted.
			string sortDirection;
			string sortExpressionLast = _lorlatroGridView.Attributes[sortExpression];
			if (sortExpressionLast == null)
			{
				sortDirection = "ascending";
			}
			else
			{
				if (sortExpressionLast == "ascending")
				{
					sortDirection = "descending";
				}
				else
				{
					sortDirection = "ascending";
				}
			}

			int fixedrowId; 
			// For "fixedrow3" the descriptor index is 3, and the grid column is 4, because column
			// 0 is the fixedcol column. Linked columns swap their marker header to show the new
			// direction.
			if (sortExpression.Contains("fixedrow"))
			{
				fixedrowId = System.Convert.ToInt32(sortExpression.Replace("fixedrow", ""));
				if (_lorlatroHeaderRow.LastChild.ChildNodes[fixedrowId].Attributes["url"] != null)
				{
					if (sortDirection == "ascending")
					{
						_lorlatroGridView.Columns[fixedrowId + 1].HeaderText = "[a-z]";
					}
					else
					{
						_lorlatroGridView.Columns[fixedrowId + 1].HeaderText = "[z-a]";
					}
				}
			} 

			XsltArgumentList xsl_arg = new XsltArgumentList();
			xsl_arg.AddParam("pivotpart", string.Empty, "data");
			xsl_arg.AddParam("sortorder", string.Empty, sortDirection);
			xsl_arg.AddParam("sortfield", string.Empty, sortExpression);
			// Only the first column sorts as text; all other columns, including "sumbyrow", sort
			// numerically.
			if (sortExpression == "fixedcol")
			{
				xsl_arg.AddParam("sorttype", string.Empty, "text");
			}
			else
			{
				xsl_arg.AddParam("sorttype", string.Empty, "number");
			}
			
			bool res;
			string result;
			res = TransformXmlDocument(out result, _lorlatroXmlDoc, _xsllink, xsl_arg);
            XmlDataSource lorlatroXmlDataSource;
			try
			{
				if (!res)
				{
					Label lorlatroInfo06 = new Label();
					lorlatroInfo06.Text = "Sorry, but transform XML with param 'data' is failed.";
					Controls.Add(lorlatroInfo06);
					return;
				}
				lorlatroXmlDataSource = new XmlDataSource();
				lorlatroXmlDataSource.EnableCaching = false;
				lorlatroXmlDataSource.Data = result;
			}
			catch
			{
				Label lorlatroInfo06 = new Label();
				lorlatroInfo06.Text = "Sorry, but load XML after transform with param 'data' is failed.";
				Controls.Add(lorlatroInfo06);
				return;
			}

            _lorlatroGridView.DataSource = lorlatroXmlDataSource;
			_lorlatroGridView.DataBind();
			
			// The direction is stored after a successful rebind, so a failed transform leaves the
			// previous direction in place.
			_lorlatroGridView.Attributes[sortExpression] = sortDirection;
			UpdateFooterRow();
		} //lorlatroGridView_Sorting

		/// <summary>
		/// Formats each data row after binding. Hyperlink texts are HTML-encoded. Cells whose text
		/// is exactly "0" are blanked unless zeroshow is set. When the right sum column exists, its
		/// last cell is rewritten as a value, a percentage or both, against the grand total. A row
		/// sum of 12 with a total of 48 gives "25%". Any exception adds an error label and leaves
		/// the rest of the row unformatted.
		/// </summary>
		protected void lorlatroGridView_RowDataBound(object sender, GridViewRowEventArgs e)
		{
			try
			{
				if (e.Row.RowType == DataControlRowType.DataRow)
				{
					foreach (TableCell cell in e.Row.Cells)
					{
						foreach (Control cellControl in cell.Controls)
						{
							HyperLink cellLink = cellControl as HyperLink;
							if (cellLink != null)
							{
								// HyperLinkField text is bound as given, so it is encoded here
								// before rendering.
								cellLink.Text = HttpUtility.HtmlEncode(cellLink.Text);
							}
						}
						if (!_zeroshow && cell.Text == "0")
						{
							cell.Text = "&nbsp;";
						}
					}
				}
				if (e.Row.RowType == DataControlRowType.DataRow && _rightsumtitle != null && _rightsumtitle.Length > 0)
				{
					int lorlatroId = 0, lorlatroCount;
					lorlatroCount = e.Row.Cells.Count;
					int lorlatroSumm = System.Convert.ToInt32(_lorlatroSumm.LastChild.ChildNodes[0].Attributes["value"].Value);
					int lorlatroVal;
					string lorlatroSummValue;
					
					foreach (TableCell cell in e.Row.Cells)
					{
						// Only the last cell, which holds "sumbyrow" when the right sum column is
						// configured, gets the sum formatting.
						if ((lorlatroCount - 1) == lorlatroId)
						{
							lorlatroVal = System.Convert.ToInt32(cell.Text);
							if (_valueshow && _percentshow)
							{
								lorlatroSummValue = String.Format("{0}[{1}%]", lorlatroVal, lorlatroVal * 100 / lorlatroSumm);
							}
							else
								if (_percentshow)
								{
									lorlatroSummValue = String.Format("{0}%", lorlatroVal * 100 / lorlatroSumm);
								}
								else
								{
									lorlatroSummValue = String.Format("{0}", lorlatroVal);
								}
							cell.Text = lorlatroSummValue;
						}
						lorlatroId++;
					}
				}
			}
			catch
			{
				Label lorlatroInfo09 = new Label();
				lorlatroInfo09.Text = "Sorry, but procedure lorlatroGridView_RowDataBound is failed.";
				Controls.Add(lorlatroInfo09);
			}
		} //lorlatroGridView_RowDataBound

		/// <summary>
		/// Render this Web Part to the output parameter specified.
		/// </summary>
		/// <param name="writer"> The HTML writer to write out to </param>
		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);
		}
	}
}
