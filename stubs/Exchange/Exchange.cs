// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no registry here serves:
// only the members that the web part's public-folder code calls, each an EWS SOAP call to the service's Url.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
	public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

	public enum OffsetBasePoint { Beginning, End }

	public enum BasePropertySet { IdOnly, FirstClassProperties }

	public enum WellKnownFolderName { PublicFoldersRoot }

	public class ExchangeService
	{
		internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		internal static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
		internal static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
		private readonly ExchangeVersion version;

		public ExchangeService(ExchangeVersion version)
		{
			this.version = version;
		}

		public ICredentials Credentials { get; set; }
		public Uri Url { get; set; }

		public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
		{
			XElement root = Call("FindFolder", new XElement(M + "FindFolder", new XAttribute("Traversal", "Shallow"),
				new XElement(M + "FolderShape", new XElement(T + "BaseShape", "IdOnly"),
					new XElement(T + "AdditionalProperties", view.PropertySet.Properties.Select(p => new XElement(T + "FieldURI", new XAttribute("FieldURI", p.Uri))))),
				new XElement(M + "IndexedPageFolderView", new XAttribute("MaxEntriesReturned", view.PageSize),
					new XAttribute("Offset", view.Offset), new XAttribute("BasePoint", view.OffsetBasePoint)),
				new XElement(M + "ParentFolderIds", parentFolderId.ToXml()))).Element(M + "RootFolder");
			FindFoldersResults results = new FindFoldersResults();
			// Every folder becomes a plain Folder, even a t:CalendarFolder element, and Bind below
			// does the same. The EWS Managed API builds a CalendarFolder for such an element, so
			// type checks on these results differ.
			results.Folders = new Collection<Folder>(root.Element(T + "Folders").Elements().Select(f => new Folder(this, f)).ToList());
			results.MoreAvailable = !(bool)root.Attribute("IncludesLastItemInRange");
			if (results.MoreAvailable) results.NextPageOffset = (int)root.Attribute("IndexedPagingOffset");
			return results;
		}

		// posts one request and gives its response message; an error response or an HTTP error is thrown
		internal XElement Call(string operation, XElement request)
		{
			HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Url);
			http.Method = "POST";
			http.ContentType = "text/xml; charset=utf-8";
			http.Headers.Add("SOAPAction", M.NamespaceName + "/" + operation);
			http.Credentials = Credentials;
			XDocument envelope = new XDocument(new XElement(Soap + "Envelope",
				new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
				new XElement(Soap + "Header", new XElement(T + "RequestServerVersion", new XAttribute("Version", version))),
				new XElement(Soap + "Body", request)));
			using (Stream s = http.GetRequestStream()) envelope.Save(s);
			XDocument answer;
			using (WebResponse response = http.GetResponse())
			using (Stream s = response.GetResponseStream())
				answer = XDocument.Load(s);
			XElement message = answer.Descendants().First(e => e.Attribute("ResponseClass") != null);
			if ((string)message.Attribute("ResponseClass") != "Success")
				throw new Exception((string)message.Element(M + "MessageText"));
			return message;
		}
	}

	public class FolderId
	{
		public FolderId(string uniqueId)
		{
			UniqueId = uniqueId;
		}

		public string UniqueId { get; private set; }

		public override string ToString()
		{
			return UniqueId;
		}

		internal XElement ToXml()
		{
			return new XElement(ExchangeService.T + "FolderId", new XAttribute("Id", UniqueId));
		}
	}

	public class PropertyDefinition
	{
		internal PropertyDefinition(string uri)
		{
			Uri = uri;
		}

		internal string Uri { get; private set; }
	}

	public static class FolderSchema
	{
		public static readonly PropertyDefinition DisplayName = new PropertyDefinition("folder:DisplayName");
		public static readonly PropertyDefinition Id = new PropertyDefinition("folder:FolderId");
	}

	public class PropertySet
	{
		public PropertySet(params PropertyDefinition[] properties)
		{
			Properties = properties;
		}

		internal PropertyDefinition[] Properties { get; private set; }
	}

	public class FolderView
	{
		public FolderView(int pageSize, int offset)
		{
			PageSize = pageSize;
			Offset = offset;
			PropertySet = new PropertySet();
		}

		public int PageSize { get; private set; }
		public int Offset { get; set; }
		public OffsetBasePoint OffsetBasePoint { get; set; }
		public PropertySet PropertySet { get; set; }
	}

	public class FindFoldersResults : IEnumerable<Folder>
	{
		public Collection<Folder> Folders { get; internal set; }
		public int? NextPageOffset { get; internal set; }
		public bool MoreAvailable { get; internal set; }

		public IEnumerator<Folder> GetEnumerator()
		{
			return Folders.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Folder
	{
		protected readonly ExchangeService Service;

		internal Folder(ExchangeService service, XElement folder)
		{
			Service = service;
			Id = new FolderId((string)folder.Element(ExchangeService.T + "FolderId").Attribute("Id"));
			DisplayName = (string)folder.Element(ExchangeService.T + "DisplayName");
			FolderClass = (string)folder.Element(ExchangeService.T + "FolderClass");
		}

		public FolderId Id { get; private set; }
		public string DisplayName { get; private set; }
		public string FolderClass { get; private set; }

		public static Folder Bind(ExchangeService service, WellKnownFolderName name)
		{
			return new Folder(service, GetFolder(service, new XElement(ExchangeService.T + "DistinguishedFolderId",
				new XAttribute("Id", name.ToString().ToLowerInvariant()))));
		}

		public static Folder Bind(ExchangeService service, FolderId id)
		{
			return new Folder(service, GetFolder(service, id.ToXml()));
		}

		internal static XElement GetFolder(ExchangeService service, XElement id)
		{
			return service.Call("GetFolder", new XElement(ExchangeService.M + "GetFolder",
				new XElement(ExchangeService.M + "FolderShape", new XElement(ExchangeService.T + "BaseShape", "AllProperties")),
				new XElement(ExchangeService.M + "FolderIds", id))).Element(ExchangeService.M + "Folders").Elements().First();
		}
	}

	public class CalendarFolder : Folder
	{
		private CalendarFolder(ExchangeService service, XElement folder) : base(service, folder)
		{
		}

		/// <summary>
		/// The propertySet argument is ignored, and AllProperties is always requested. The EWS
		/// Managed API loads only the requested set.
		/// </summary>
		public static CalendarFolder Bind(ExchangeService service, FolderId id, BasePropertySet propertySet)
		{
			return new CalendarFolder(service, GetFolder(service, id.ToXml()));
		}

		public FindItemsResults<Appointment> FindAppointments(CalendarView view)
		{
			XElement root = Service.Call("FindItem", new XElement(ExchangeService.M + "FindItem", new XAttribute("Traversal", "Shallow"),
				new XElement(ExchangeService.M + "ItemShape", new XElement(ExchangeService.T + "BaseShape", "AllProperties")),
				new XElement(ExchangeService.M + "CalendarView",
					new XAttribute("StartDate", XmlConvert.ToString(view.StartDate, XmlDateTimeSerializationMode.Utc)),
					new XAttribute("EndDate", XmlConvert.ToString(view.EndDate, XmlDateTimeSerializationMode.Utc))),
				new XElement(ExchangeService.M + "ParentFolderIds", Id.ToXml()))).Element(ExchangeService.M + "RootFolder");
			return new FindItemsResults<Appointment>(root.Element(ExchangeService.T + "Items").Elements().Select(i => new Appointment(i)).ToList());
		}
	}

	public class CalendarView
	{
		public CalendarView(DateTime startDate, DateTime endDate)
		{
			StartDate = startDate;
			EndDate = endDate;
		}

		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
	}

	public class FindItemsResults<TItem> : IEnumerable<TItem>
	{
		internal FindItemsResults(IList<TItem> items)
		{
			Items = new Collection<TItem>(items);
		}

		public Collection<TItem> Items { get; private set; }

		public IEnumerator<TItem> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Appointment
	{
		internal Appointment(XElement item)
		{
			XNamespace t = ExchangeService.T;
			Subject = (string)item.Element(t + "Subject");
			Location = (string)item.Element(t + "Location");
			// the server's UTC times in the machine's local time
			Start = XmlConvert.ToDateTime((string)item.Element(t + "Start"), XmlDateTimeSerializationMode.Local);
			End = XmlConvert.ToDateTime((string)item.Element(t + "End"), XmlDateTimeSerializationMode.Local);
			TimeZone = (string)item.Element(t + "TimeZone");
		}

		public string Subject { get; private set; }
		public string Location { get; private set; }
		public DateTime Start { get; private set; }
		public DateTime End { get; private set; }
		public string TimeZone { get; private set; }
	}
}
