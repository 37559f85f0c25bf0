// Stand-in for the SharePoint types that the web part uses: the calendar items, the calendar view control
// (a plain month, week or day grid in the HTML forms that the web part rewrites) and the signed-in user's
// e-mail, which the site's user list gives on SharePoint and web.config's "SPUserEmail:<login>" gives here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint
{
	public enum SPCalendarType { Gregorian = 1 }

	public class SPCalendarItem
	{
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public bool hasEndDate { get; set; }
		public bool IsAllDayEvent { get; set; }
		public string Title { get; set; }
		public string Location { get; set; }
		public string DisplayFormUrl { get; set; }
		public int CalendarType { get; set; }
	}

	public class SPCalendarItemCollection : IEnumerable
	{
		private readonly List<SPCalendarItem> items = new List<SPCalendarItem>();

		public void Add(SPCalendarItem item)
		{
			items.Add(item);
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class SPContext
	{
		public static SPContext Current
		{
			// Returns a new context on each call, and Web and CurrentUser are likewise built fresh
			// from HttpContext.Current each time. On SharePoint, Current is the request's context
			// and is null outside a SharePoint request.
			get { return new SPContext(); }
		}

		public SPWeb Web
		{
			get { return new SPWeb(); }
		}
	}

	public class SPWeb
	{
		public SPUser CurrentUser
		{
			get { return new SPUser(HttpContext.Current.User.Identity.Name); }
		}
	}

	public class SPUser
	{
		private readonly string login;

		internal SPUser(string login)
		{
			this.login = login;
		}

		public string Email
		{
			get { return ConfigurationManager.AppSettings["SPUserEmail:" + login] ?? ""; }
		}
	}
}

namespace Microsoft.SharePoint.WebControls
{
	public class SPCalendarView : Control
	{
		public SPCalendarItemCollection DataSource { get; set; }
		// "day", "week" or "month"; any other value ("timeline") shows the month
		public string ViewType { get; set; }
		// M/d/yyyy; null for the page's CalendarDate, else today
		public string SelectedDate { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			string query = HttpContext.Current.Request.QueryString["CalendarDate"];
			DateTime day = SelectedDate != null ? DateTime.ParseExact(SelectedDate, "M/d/yyyy", inv)
				: String.IsNullOrEmpty(query) ? DateTime.Today : DateTime.Parse(query).Date;
			string view = ViewType == "day" || ViewType == "week" ? ViewType : "month";

			DateTime first = day, previous = day.AddDays(-1), next = day.AddDays(1);
			int days = 1;
			if (view == "week")
			{
				first = day.AddDays(-(int)day.DayOfWeek);
				days = 7;
				previous = day.AddDays(-7);
				next = day.AddDays(7);
			}
			else if (view == "month")
			{
				DateTime month = new DateTime(day.Year, day.Month, 1);
				first = month.AddDays(-(int)month.DayOfWeek);
				days = ((month.AddMonths(1) - first).Days + 6) / 7 * 7;
				previous = month.AddMonths(-1);
				next = month.AddMonths(1);
			}

			writer.Write(Link("previousLinkId", view, previous, "&lt;") + " <b>" + day.ToString(view == "month" ? "MMMM yyyy" : "D", inv) + "</b> "
				+ Link("nextLinkId", view, next, "&gt;") + " " + Link("dayTabLinkId", "day", day, "Day") + " "
				+ Link("weekTabLinkId", "week", day, "Week") + " " + Link("monthTabLinkId", "month", day, "Month") + "\n");
			List<SPCalendarItem> items = new List<SPCalendarItem>();
			foreach (SPCalendarItem item in DataSource ?? new SPCalendarItemCollection()) items.Add(item);
			items.Sort((a, b) => a.StartDate.CompareTo(b.StartDate));
			writer.Write("<table border=0 cellspacing=0 cellpadding=0 dir=\"\">\n<tr>");
			for (int i = 0; i < days; i++)
			{
				DateTime d = first.AddDays(i);
				if (i > 0 && i % 7 == 0) writer.Write("</tr>\n<tr>");
				writer.Write("<td valign=top style='border:1px solid #ccc'><div>" + d.ToString("ddd d MMM", inv) + "</div>\n");
				foreach (SPCalendarItem item in items)
				{
					DateTime end = item.hasEndDate ? item.EndDate : item.StartDate;
					if (item.StartDate >= d.AddDays(1) || (end <= d && item.StartDate.Date != d)) continue;
					writer.Write("<a onfocus=\"OnLink(this)\" href=\"" + item.DisplayFormUrl + "?ID=\">");
					if (!item.IsAllDayEvent)
						writer.Write(String.Format(inv, view == "month" ? "<NOBR><b>{0:HH:mm}</b></NOBR><br>" : "<NOBR>{0:HH:mm}</NOBR><br>", item.StartDate));
					writer.Write(HttpUtility.HtmlEncode(item.Title) + "</a>\n");
				}
				writer.Write("</td>");
			}
			writer.Write("</tr>\n</table>\n");
		}

		private string Link(string id, string view, DateTime date, string text)
		{
			return "<a id=\"" + id + "\" href=\"" + HttpContext.Current.Request.Path + "?CalendarPeriod=" + view
				+ "&amp;CalendarDate=" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\">" + text + "</a>";
		}
	}
}
