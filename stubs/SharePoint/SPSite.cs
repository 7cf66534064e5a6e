// Stand-in for SharePoint's object model, which the SharePoint server that loads the web part
// provides: only what MelveBex.cs calls. The sites, webs, lists, fields, views and items come
// from SharePoint.xml in the application's base folder (README.md shows its form). Lookup and
// user values are kept as SharePoint gives them ("3;#Acme", several as "3;#Acme;#5;#Beta").
// GetItems does not evaluate the view's CAML query: it returns all the list's items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
	/// <summary>
	/// Only three field types exist here, where SharePoint's SPFieldType has many more, such as
	/// Number, DateTime and Choice; a field of any other type in SharePoint.xml makes SPField.Type
	/// throw from Enum.Parse.
	/// </summary>
	public enum SPFieldType { Text, Lookup, User }

	public class SPSite : IDisposable
	{
		private XElement _web;

		public SPSite(string url)
		{
			XDocument data = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharePoint.xml"));
			_web = data.Descendants("web").FirstOrDefault(w => (string)w.Attribute("url") == url);
			if (_web == null)
				throw new FileNotFoundException("The site " + url + " could not be found.");
		}

		public SPWeb OpenWeb()
		{
			return (new SPWeb(_web));
		}

		public SPWeb OpenWeb(Guid id)
		{
			return (new SPWeb(Find(_web.Parent.Elements("web"), w => new Guid((string)w.Attribute("id")) == id, "web " + id)));
		}

		/// <summary>
		/// Disposing does nothing here, unlike SharePoint, whose SPSite.Dispose releases the site's
		/// resources; SPWeb.Dispose below is empty in the same way.
		/// </summary>
		public void Dispose()
		{
		}

		internal static XElement Find(IEnumerable<XElement> elements, Func<XElement, bool> match, string what)
		{
			XElement found = elements.FirstOrDefault(match);
			if (found == null)
				throw new ArgumentException("The " + what + " does not exist.");
			return (found);
		}
	}

	public class SPWeb : IDisposable
	{
		private XElement _web;

		internal SPWeb(XElement web)
		{
			_web = web;
		}

		public string Url
		{
			get { return ((string)_web.Attribute("url")); }
		}

		public SPListCollection Lists
		{
			get { return (new SPListCollection(_web)); }
		}

		public void Dispose()
		{
		}
	}

	public class SPListCollection
	{
		private XElement _web;

		internal SPListCollection(XElement web)
		{
			_web = web;
		}

		public SPList this[string title]
		{
			get { return (new SPList(SPSite.Find(_web.Elements("list"), l => (string)l.Attribute("title") == title, "list " + title))); }
		}

		public SPList this[Guid id]
		{
			get { return (new SPList(SPSite.Find(_web.Elements("list"), l => new Guid((string)l.Attribute("id")) == id, "list " + id))); }
		}
	}

	public class SPList
	{
		private XElement _list;

		internal SPList(XElement list)
		{
			_list = list;
		}

		public SPFieldCollection Fields
		{
			get { return (new SPFieldCollection(_list)); }
		}

		public SPViewCollection Views
		{
			get { return (new SPViewCollection(_list)); }
		}

		public SPFolder RootFolder
		{
			get { return (new SPFolder((string)_list.Attribute("url"))); }
		}

		public SPListItemCollection GetItems(SPQuery query)
		{
			return (new SPListItemCollection(_list));
		}
	}

	public class SPFolder
	{
		private string _url;

		internal SPFolder(string url)
		{
			_url = url;
		}

		public override string ToString()
		{
			return (_url);
		}
	}

	public class SPFieldCollection
	{
		private XElement _list;

		internal SPFieldCollection(XElement list)
		{
			_list = list;
		}

		public SPField this[string title]
		{
			get
			{
				XElement field = SPSite.Find(_list.Elements("field"), f => (string)f.Attribute("title") == title, "field " + title);
				switch (new SPField(field).Type)
				{
					case SPFieldType.Lookup:
						return (new SPFieldLookup(field));
					case SPFieldType.User:
						return (new SPFieldUser(field));
					default:
						return (new SPField(field));
				}
			}
		}
	}

	public class SPField
	{
		protected XElement _field;

		internal SPField(XElement field)
		{
			_field = field;
		}

		public string Title
		{
			get { return ((string)_field.Attribute("title")); }
		}

		public string InternalName
		{
			get { return ((string)_field.Attribute("name")); }
		}

		public SPFieldType Type
		{
			get { return ((SPFieldType)Enum.Parse(typeof(SPFieldType), (string)_field.Attribute("type"))); }
		}
	}

	public class SPFieldLookup : SPField
	{
		internal SPFieldLookup(XElement field) : base(field)
		{
		}

		// The web that holds the lookup list: the field's own web unless the field names another.
		public Guid LookupWebId
		{
			get { return (new Guid((string)_field.Attribute("web") ?? (string)_field.Parent.Parent.Attribute("id"))); }
		}

		public string LookupList
		{
			get { return ((string)_field.Attribute("list")); }
		}
	}

	public class SPFieldUser : SPFieldLookup
	{
		internal SPFieldUser(XElement field) : base(field)
		{
		}
	}

	public class SPView
	{
		private XElement _view;

		internal SPView(XElement view)
		{
			_view = view;
		}

		public string Query
		{
			get { return ((string)_view.Attribute("query")); }
		}

		public SPViewFieldCollection ViewFields
		{
			get { return (new SPViewFieldCollection(((string)_view.Attribute("fields")).Split(' '))); }
		}
	}

	public class SPViewCollection
	{
		private XElement _list;

		internal SPViewCollection(XElement list)
		{
			_list = list;
		}

		public SPView this[string name]
		{
			get { return (new SPView(SPSite.Find(_list.Elements("view"), v => (string)v.Attribute("name") == name, "view " + name))); }
		}
	}

	public class SPViewFieldCollection
	{
		private string[] _names;

		internal SPViewFieldCollection(string[] names)
		{
			_names = names;
		}

		public bool Exists(string internalName)
		{
			return (_names.Contains(internalName));
		}
	}

	public class SPQuery
	{
		public string Query { get; set; }
	}

	public class SPListItemCollection : IEnumerable
	{
		private XElement _list;

		internal SPListItemCollection(XElement list)
		{
			_list = list;
		}

		public IEnumerator GetEnumerator()
		{
			return (_list.Elements("item").Select(i => new SPListItem(i)).GetEnumerator());
		}
	}

	// An item keeps its values as attributes named by the fields' internal names.
	public class SPListItem
	{
		private XElement _item;

		internal SPListItem(XElement item)
		{
			_item = item;
		}

		public object this[string title]
		{
			get { return ((string)_item.Attribute(new SPFieldCollection(_item.Parent)[title].InternalName)); }
		}
	}
}
