// Stand-in for SharePoint's CssLink control: renders a link to its style sheet.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
	public class CssLink : Control
	{
		public string DefaultUrl { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + System.Web.HttpUtility.HtmlAttributeEncode(DefaultUrl) + "\"/>");
		}
	}
}
