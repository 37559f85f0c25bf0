using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using EWSProxies.EWS;

namespace EWSProxies
{
	// An EWS session for one service account, as the web part opens it for the mailbox calendars.
	public class ServiceSession
	{
		private readonly ExchangeServiceBinding binding = new ExchangeServiceBinding();

		public ServiceSession(string user, string password, string url)
		{
			// "DOMAIN\user" and the "/1/EWS", "/2/EWS" forms (any certificate of this server accepted), as GetCalItems takes them
			string[] login = user.Split('\\');
			binding.Credentials = login.Length > 1 ? new NetworkCredential(login[1], password, login[0]) : new NetworkCredential(user, password);
			if (url.Contains("/1/EWS") || url.Contains("/2/EWS"))
			{
				url = url.Replace("/1/EWS", "/EWS").Replace("/2/EWS", "/EWS");
				ServicePointManager.ServerCertificateValidationCallback = delegate(object o, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
				{
					return errors == SslPolicyErrors.None || (o is HttpWebRequest && ((HttpWebRequest)o).RequestUri.Host == new Uri(binding.Url).Host);
				};
			}
			binding.Url = url;
			binding.RequestServerVersionValue = new RequestServerVersion { Version = "Exchange2007_SP1" };
		}

		// free/busy of the addresses from start to end, local times of the zone whose bias is given (UTC = local + bias)
		public FreeBusyResponseType[] GetUserAvailability(string[] addresses, DateTime start, DateTime end, int bias)
		{
			SerializableTimeZoneTime noChange = new SerializableTimeZoneTime { Time = "00:00:00", DayOrder = 1, Month = 1, DayOfWeek = "Sunday" };
			GetUserAvailabilityRequestType request = new GetUserAvailabilityRequestType
			{
				TimeZone = new SerializableTimeZone { Bias = bias, StandardTime = noChange, DaylightTime = noChange },
				MailboxDataArray = Array.ConvertAll(addresses, a => new MailboxData { Email = new EmailAddress { Address = a }, AttendeeType = MeetingAttendeeType.Required }),
				FreeBusyViewOptions = new FreeBusyViewOptionsType
				{
					TimeWindow = new Duration { StartTime = start, EndTime = end },
					MergedFreeBusyIntervalInMinutes = 30,
					RequestedView = FreeBusyViewType.Detailed
				}
			};
			return binding.GetUserAvailability(request).FreeBusyResponseArray;
		}
	}
}
