<%@ Page Language="C#" %>
<%@ Register TagPrefix="pivot" Namespace="Example" Assembly="Example" %>
<html>
<head runat="server"><title>Orders by customer and status</title></head>
<body>
<form runat="server">
<pivot:PivotWebPart ID="orders" runat="server" sitename="http://localhost/sites/sales" listname="Orders" listviewname="Open and closed"
	colfield="Customer" rowfield="Status" rightsumtitle="Total" bottomsumtitle="Total" zeroshow="false" valueshow="true" percentshow="true"
	xsllink="../src/LorlatroPivoteOne/data.xsl" csslink="../src/LorlatroPivoteOne/data.css" />
</form>
</body>
</html>
