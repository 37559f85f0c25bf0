// Stand-in Exchange server: the EWS SOAP operations that the web part and the EWS Managed API stand-in send
// (GetUserAvailability, FindFolder, GetFolder, FindItem), over HTTP on 127.0.0.1 with Basic authentication,
// every answer computed from an XML store: <Store user password> holding <Mailbox address> with <Item>s and a
// public folder tree of <Folder name class> with <Appointment>s. Usage: mono ExchangeServer.exe PORT STORE.xml
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

class ExchangeServer
{
	static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
	static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
	readonly XElement store;
	readonly List<XElement> folders;

	ExchangeServer(XElement store)
	{
		this.store = store;
		folders = store.Descendants("Folder").ToList();
	}

	static void Main(string[] args)
	{
		ExchangeServer server = new ExchangeServer(XDocument.Load(args[1]).Root);
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
		listener.Start();
		Console.WriteLine("Exchange stand-in on http://127.0.0.1:" + args[0] + "/EWS/Exchange.asmx");
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			ThreadPool.QueueUserWorkItem(c => server.Serve((HttpListenerContext)c), context);
		}
	}

	void Serve(HttpListenerContext context)
	{
		HttpListenerResponse response = context.Response;
		if (!Authorized(context.Request.Headers["Authorization"]))
		{
			response.StatusCode = 401;
			response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
			response.Close();
			return;
		}
		XElement body;
		try
		{
			XElement request = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
			switch (request.Name.LocalName)
			{
				case "GetUserAvailabilityRequest": body = GetUserAvailability(request); break;
				case "FindFolder": body = FindFolder(request); break;
				case "GetFolder": body = GetFolder(request); break;
				case "FindItem": body = FindItem(request); break;
				default: throw new NotSupportedException("The request is invalid: " + request.Name.LocalName);
			}
		}
		catch (Exception e)
		{
			response.StatusCode = 500;
			body = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
		}
		byte[] answer = Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope",
			new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
			new XElement(Soap + "Body", body))).ToString());
		response.ContentType = "text/xml; charset=utf-8";
		response.OutputStream.Write(answer, 0, answer.Length);
		response.Close();
	}

	// Basic credentials of the store's account; the user may come as "user" or "DOMAIN\user"
	bool Authorized(string header)
	{
		if (header == null || !header.StartsWith("Basic ")) return false;
		string[] login = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
		string user = login[0].Substring(login[0].IndexOf('\\') + 1);
		return login.Length == 2 && user == (string)store.Attribute("user") && login[1] == (string)store.Attribute("password");
	}

	static DateTime Utc(string time)
	{
		return XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Utc);
	}

	static IEnumerable<XElement> Overlapping(IEnumerable<XElement> items, DateTime from, DateTime to)
	{
		return items.Where(i => Utc((string)i.Attribute("start")) < to && Utc((string)i.Attribute("end")) > from);
	}

	static XElement Message(string operation, string code, params object[] content)
	{
		return new XElement(M + operation, new XAttribute("ResponseClass", code == "NoError" ? "Success" : "Error"),
			code == "NoError" ? null : new XElement(M + "MessageText", code == "ErrorItemNotFound"
				? "The specified object was not found in the store." : "No mailbox with such address was found."),
			new XElement(M + "ResponseCode", code), content);
	}

	static XElement Answer(string operation, XElement message)
	{
		return new XElement(M + (operation + "Response"), new XElement(M + "ResponseMessages", message));
	}

	XElement GetUserAvailability(XElement request)
	{
		// local times of the request's zone: UTC = local + bias
		int bias = (int)request.Element(T + "TimeZone").Element(T + "Bias");
		XElement window = request.Element(T + "FreeBusyViewOptions").Element(T + "TimeWindow");
		// Only Bias is applied, and the StandardTime and DaylightTime rules in the request are
		// ignored, whereas Exchange also shifts times by the zone's daylight rule. Example: a bias
		// of -60 and a StartTime of 10:00 give from = 09:00 UTC.
		DateTime from = XmlConvert.ToDateTime((string)window.Element(T + "StartTime"), XmlDateTimeSerializationMode.Unspecified).AddMinutes(bias);
		DateTime to = XmlConvert.ToDateTime((string)window.Element(T + "EndTime"), XmlDateTimeSerializationMode.Unspecified).AddMinutes(bias);
		Func<XElement, string, XElement> local = (item, name) => new XElement(T + (name == "start" ? "StartTime" : "EndTime"),
			Utc((string)item.Attribute(name)).AddMinutes(-bias).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
		// RequestedView and MergedFreeBusyIntervalInMinutes are ignored, and every mailbox that is
		// found gets a Detailed view, where Exchange answers in the view that was asked for.
		return new XElement(M + "GetUserAvailabilityResponse", new XElement(M + "FreeBusyResponseArray",
			request.Element(M + "MailboxDataArray").Elements(T + "MailboxData").Select(data =>
			{
				string address = (string)data.Element(T + "Email").Element(T + "Address");
				XElement mailbox = store.Elements("Mailbox").FirstOrDefault(m => String.Equals((string)m.Attribute("address"), address, StringComparison.OrdinalIgnoreCase));
				if (mailbox == null)
					return new XElement(M + "FreeBusyResponse", Message("ResponseMessage", "ErrorMailRecipientNotFound"),
						new XElement(M + "FreeBusyView", new XElement(T + "FreeBusyViewType", "None")));
				return new XElement(M + "FreeBusyResponse", Message("ResponseMessage", "NoError"),
					new XElement(M + "FreeBusyView", new XElement(T + "FreeBusyViewType", "Detailed"),
						new XElement(T + "CalendarEventArray", Overlapping(mailbox.Elements("Item"), from, to).Select(item =>
							new XElement(T + "CalendarEvent", local(item, "start"), local(item, "end"),
								new XElement(T + "BusyType", (string)item.Attribute("busy") ?? "Busy"),
								(bool?)item.Attribute("private") == true ? null : new XElement(T + "CalendarEventDetails",
									new XElement(T + "Subject", (string)item.Attribute("subject")),
									new XElement(T + "Location", (string)item.Attribute("location")),
									new XElement(T + "IsRecurring", (bool?)item.Attribute("recurring") ?? false)))))));
			})));
	}

	// the folder that a t:FolderId or t:DistinguishedFolderId names: the store is publicfoldersroot
	XElement Folder(XElement id)
	{
		// Folder ids are "root" or the folder's index in the store's document order, unlike
		// Exchange's opaque ids, so editing the store renumbers them.
		string name = (string)id.Attribute("Id");
		if (id.Name == T + "DistinguishedFolderId") return name == "publicfoldersroot" ? store : null;
		int index;
		return name == "root" ? store : int.TryParse(name, out index) && index >= 0 && index < folders.Count ? folders[index] : null;
	}

	XElement FolderXml(XElement folder)
	{
		string folderClass = (string)folder.Attribute("class");
		return new XElement(T + (folderClass == "IPF.Appointment" ? "CalendarFolder" : "Folder"),
			new XElement(T + "FolderId", new XAttribute("Id", folder == store ? "root" : folders.IndexOf(folder).ToString())),
			new XElement(T + "DisplayName", (string)folder.Attribute("name")), new XElement(T + "FolderClass", folderClass));
	}

	XElement FindFolder(XElement request)
	{
		XElement parent = Folder(request.Element(M + "ParentFolderIds").Elements().First());
		if (parent == null) return Answer("FindFolder", Message("FindFolderResponseMessage", "ErrorItemNotFound"));
		XElement view = request.Element(M + "IndexedPageFolderView");
		int offset = (int)view.Attribute("Offset");
		List<XElement> children = parent.Elements("Folder").ToList();
		// BasePoint is ignored and paging always counts from the beginning, whereas Exchange
		// counts the offset from the end when BasePoint is End.
		List<XElement> page = children.Skip(offset).Take((int)view.Attribute("MaxEntriesReturned")).ToList();
		return Answer("FindFolder", Message("FindFolderResponseMessage", "NoError", new XElement(M + "RootFolder",
			new XAttribute("IndexedPagingOffset", offset + page.Count), new XAttribute("TotalItemsInView", children.Count),
			new XAttribute("IncludesLastItemInRange", offset + page.Count >= children.Count),
			new XElement(T + "Folders", page.Select(FolderXml)))));
	}

	XElement GetFolder(XElement request)
	{
		XElement folder = Folder(request.Element(M + "FolderIds").Elements().First());
		return Answer("GetFolder", folder == null ? Message("GetFolderResponseMessage", "ErrorItemNotFound")
			: Message("GetFolderResponseMessage", "NoError", new XElement(M + "Folders", FolderXml(folder))));
	}

	XElement FindItem(XElement request)
	{
		XElement folder = Folder(request.Element(M + "ParentFolderIds").Elements().First());
		if (folder == null) return Answer("FindItem", Message("FindItemResponseMessage", "ErrorItemNotFound"));
		XElement view = request.Element(M + "CalendarView");
		// Appointments are returned as stored, one per element. Exchange's CalendarView also
		// expands recurring series into their occurrences, which this server does not do.
		List<XElement> items = Overlapping(folder.Elements("Appointment"), Utc((string)view.Attribute("StartDate")), Utc((string)view.Attribute("EndDate"))).ToList();
		return Answer("FindItem", Message("FindItemResponseMessage", "NoError", new XElement(M + "RootFolder",
			new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", true),
			new XElement(T + "Items", items.Select(a => new XElement(T + "CalendarItem",
				new XElement(T + "ItemId", new XAttribute("Id", folders.IndexOf(folder) + "." + a.ElementsBeforeSelf("Appointment").Count())),
				new XElement(T + "Subject", (string)a.Attribute("subject")),
				new XElement(T + "Start", (string)a.Attribute("start")), new XElement(T + "End", (string)a.Attribute("end")),
				new XElement(T + "Location", (string)a.Attribute("location")), new XElement(T + "TimeZone", (string)a.Attribute("timezone")),
				new XElement(T + "IsAllDayEvent", (bool?)a.Attribute("allday") ?? false),
				new XElement(T + "LegacyFreeBusyStatus", (string)a.Attribute("busy") ?? "Busy")))))));
	}
}
