// The EWS proxy types that the GetUserAvailability call needs, in the shape that wsdl.exe gives EWS's schema.
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace EWSProxies.EWS
{
	/// <summary>
	/// SOAP client proxy for the one EWS operation used here. Callers set Url and Credentials, then
	/// call GetUserAvailability, which also sends RequestServerVersionValue as a SOAP header.
	/// </summary>
	[WebServiceBinding(Name = "ExchangeServiceBinding", Namespace = Ns.Messages)]
	public class ExchangeServiceBinding : SoapHttpClientProtocol
	{
		/// <summary>
		/// Found by name through the SoapHeader attribute on GetUserAvailability, so renaming this
		/// field without changing that attribute's string breaks the call.
		/// </summary>
		public RequestServerVersion RequestServerVersionValue;

		[SoapHeader("RequestServerVersionValue")]
		[SoapDocumentMethod(Ns.Messages + "/GetUserAvailability", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement("GetUserAvailabilityResponse", Namespace = Ns.Messages)]
		public GetUserAvailabilityResponseType GetUserAvailability(
			[XmlElement("GetUserAvailabilityRequest", Namespace = Ns.Messages)] GetUserAvailabilityRequestType GetUserAvailabilityRequest)
		{
			// Invoke serializes the request as the bare body element and returns the deserialized
			// return value at index 0 of its result array, cast here to the response type.
			return (GetUserAvailabilityResponseType)Invoke("GetUserAvailability", new object[] { GetUserAvailabilityRequest })[0];
		}
	}

	/// <summary>
	/// Kept as constants so the serialization attributes can use them. Request and response
	/// wrappers sit in the messages namespace, and the data they carry sits in the types namespace.
	/// </summary>
	internal static class Ns
	{
		public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
		public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
	}

	[XmlType(Namespace = Ns.Types)]
	[XmlRoot(Namespace = Ns.Types, IsNullable = false)]
	public class RequestServerVersion : SoapHeader
	{
		[XmlAttribute]
		public string Version;
	}

	[XmlType(Namespace = Ns.Messages)]
	public class GetUserAvailabilityRequestType
	{
		[XmlElement(Namespace = Ns.Types)]
		public SerializableTimeZone TimeZone;
		/// <summary>
		/// Serialized as a MailboxDataArray element whose children are MailboxData elements in the
		/// types namespace. A null array leaves the element out.
		/// </summary>
		[XmlArrayItem("MailboxData", Namespace = Ns.Types, IsNullable = false)]
		public MailboxData[] MailboxDataArray;
		[XmlElement(Namespace = Ns.Types)]
		public FreeBusyViewOptionsType FreeBusyViewOptions;
	}

	[XmlType(Namespace = Ns.Types)]
	public class SerializableTimeZone
	{
		/// <summary>
		/// Minutes between local time and UTC, with UTC = local + bias as ServiceSession uses it.
		/// StandardTime and DaylightTime each carry their own Bias and the Month, DayOrder and
		/// DayOfWeek of their switch.
		/// </summary>
		public int Bias;
		public SerializableTimeZoneTime StandardTime;
		public SerializableTimeZoneTime DaylightTime;
	}

	[XmlType(Namespace = Ns.Types)]
	public class SerializableTimeZoneTime
	{
		public int Bias;
		public string Time;
		public short DayOrder;
		public short Month;
		public string DayOfWeek;
	}

	[XmlType(Namespace = Ns.Types)]
	public class MailboxData
	{
		public EmailAddress Email;
		public MeetingAttendeeType AttendeeType;
	}

	[XmlType(Namespace = Ns.Types)]
	public class EmailAddress
	{
		public string Address;
	}

	[XmlType(Namespace = Ns.Types)]
	public enum MeetingAttendeeType { Organizer, Required, Optional, Room, Resource }

	[XmlType(Namespace = Ns.Types)]
	public class FreeBusyViewOptionsType
	{
		public Duration TimeWindow;
		public int MergedFreeBusyIntervalInMinutes;
		public FreeBusyViewType RequestedView;
	}

	[XmlType(Namespace = Ns.Types)]
	public class Duration
	{
		public DateTime StartTime;
		public DateTime EndTime;
	}

	[XmlType(Namespace = Ns.Types)]
	public enum FreeBusyViewType { None, MergedOnly, FreeBusy, FreeBusyMerged, Detailed, DetailedMerged }

	[XmlType(Namespace = Ns.Messages)]
	public class GetUserAvailabilityResponseType
	{
		[XmlArrayItem("FreeBusyResponse", IsNullable = false)]
		public FreeBusyResponseType[] FreeBusyResponseArray;
	}

	[XmlType(Namespace = Ns.Messages)]
	public class FreeBusyResponseType
	{
		public FreeBusyView FreeBusyView;
	}

	[XmlType(Namespace = Ns.Types)]
	public class FreeBusyView
	{
		[XmlArrayItem(IsNullable = false)]
		public CalendarEvent[] CalendarEventArray;
	}

	[XmlType(Namespace = Ns.Types)]
	public class CalendarEvent
	{
		public DateTime StartTime;
		public DateTime EndTime;
		/// <summary>
		/// XmlSerializer maps this enum by member name, so a BusyType text not listed in
		/// LegacyFreeBusyType makes deserialization of the whole response fail.
		/// </summary>
		public LegacyFreeBusyType BusyType;
		public CalendarEventDetails CalendarEventDetails;
	}

	[XmlType(Namespace = Ns.Types)]
	public enum LegacyFreeBusyType { Free, Tentative, Busy, OOF, NoData }

	[XmlType(Namespace = Ns.Types)]
	public class CalendarEventDetails
	{
		public string Subject;
		public string Location;
		public bool IsRecurring;
	}
}
