<%@ Page Language="C#" %>
<%@ Register Assembly="BelsaNex" Namespace="BelsaNex" TagPrefix="ae" %>
<%@ Register Assembly="BelsaNex" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<script runat="server">
	// the value of the query string's Filter, as SharePoint's query-string filter web part provides it
	class QueryStringField : System.Web.UI.WebControls.WebParts.IWebPartField
	{
		private readonly string value;

		public QueryStringField(string value)
		{
			this.value = value;
		}

		public void GetFieldValue(System.Web.UI.WebControls.WebParts.FieldCallback callback)
		{
			callback(value);
		}

		public System.ComponentModel.PropertyDescriptor Schema
		{
			get { return null; }
		}
	}

	void Page_Init(object sender, EventArgs e)
	{
		if (Request.QueryString["Filter"] != null)
			Calendar.SetConnectionInterface(new QueryStringField(Request.QueryString["Filter"]));
		// the tool pane of SharePoint's edit mode; rendered here, as Mono's EditorPart wants an EditorZone to be added to
		if (Request.QueryString["DisplayMode"] == "Edit")
			ToolPane.SetRenderMethodDelegate(delegate(HtmlTextWriter writer, Control pane)
			{
				foreach (Control part in Calendar.CreateEditorParts())
					part.RenderControl(writer);
			});
	}
</script>
<html>
<head><title>Exchange calendar</title></head>
<body>
<form id="Form" runat="server">
<wp:WebPartManager ID="Manager" runat="server" />
<table width="100%"><tr>
<td valign="top">
<ae:AECalendar ID="Calendar" runat="server" Username="EXAMPLE\svc" Password="secret" Domain="http://127.0.0.1:8091"
	MailDomain="example.com" Users="alice:#FFE8B0;bob:#C8E0FF" PublicFolders="Team/Holidays:#D0F0C0" ExportEnabled="true" />
</td>
<td valign="top" width="250"><asp:PlaceHolder ID="ToolPane" runat="server" /></td>
</tr></table>
</form>
</body>
</html>
