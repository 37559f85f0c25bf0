/*
 * Drives the example calendar page through the shared Site fixture and checks its HTML against the
 * store written in Site.cs. Each test calls Site.Page, which rewrites the whole settings file
 * before fetching, so tests in a class share one running site but none carries over another's
 * settings. Export is the exception: it posts back under whatever the preceding Page call saved.
 * Days counts day cells to tell month, week and day views apart. The second class repeats a
 * placeholder check under a sign-in that carries no domain.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BelsaNex.Tests
{
	public class CalendarTests : IClassFixture<Site>
	{
		/// <summary>
		/// A date inside the store's March 2026 items, so the month view covers all of them.
		/// </summary>
		private const string March = "?CalendarDate=2026-03-10";
		private readonly Site site;

		public CalendarTests(Site site)
		{
			this.site = site;
		}

		/// <summary>
		/// Counts the cells opened with valign=top, one per day shown: 35 for the March month view,
		/// 7 for a week, 1 for a day.
		/// </summary>
		private static int Days(string page)
		{
			return Regex.Matches(page, "<td valign=top").Count;
		}

		[Fact]
		public void MailboxItemsOfTwoUsersShowWithBusyColoursAndLegend()
		{
			string page = site.Page(March, "Users=alice:#FFAA00;bob:#00AAFF");
			// alice's Busy item at 09:00Z: bold time, a box bordered #0040D0, an 8px cell in
			// #0088FF, then her configured colour #FFAA00 behind the text.
			Assert.Contains("<NOBR><b>09:00</b></NOBR><br><table width=100% cellpadding=0 cellspacing=0 style='border:1px solid #0040D0'><tr><td style='width:8px; background-color:#0088FF'</td><td style='padding:1px;background-color:#FFAA00'>", page);
			Assert.Contains("Design review<br>(Room 7)", page);
			// bob's Tentative item gets a different border colour, #50D0D0, than alice's Busy one.
			Assert.Contains("<NOBR><b>13:00</b></NOBR><br><table width=100% cellpadding=0 cellspacing=0 style='border:1px solid #50D0D0'>", page);
			Assert.Contains("background-color:#00AAFF'>Vendor call", page);
			// Legend rows pair each user's colour with the user's name.
			Assert.Contains("background-color:#FFAA00'>&nbsp;&nbsp;&nbsp;</td><td>&nbsp;alice&nbsp;", page);
			Assert.Contains("background-color:#00AAFF'>&nbsp;&nbsp;&nbsp;</td><td>&nbsp;bob&nbsp;", page);
		}

		[Fact]
		public void PrivateItemShowsAsPrivateAndRecurringOneWithItsIcon()
		{
			string page = site.Page(March, "Users=alice");
			// The store marks Secret as private, so only the placeholder shows and the subject
			// never reaches the page.
			Assert.Contains(">(private)</td>", page);
			Assert.DoesNotContain("Secret", page);
			// Design review is stored with recurring='true'; its subject follows an image served
			// through WebResource.axd.
			Assert.Matches("<img src='/WebResource.axd\\?[^']+'>Design review", page);
		}

		[Fact]
		public void TimeZoneOffsetShiftsMailboxItems()
		{
			// An offset of 60 moves the 09:00Z item to 10:00.
			Assert.Contains("<b>10:00</b></NOBR><br><table width=100% cellpadding=0 cellspacing=0 style='border:1px solid #0040D0'",
				site.Page(March, "Users=alice", "TimeZoneOffset=60"));
		}

		[Fact]
		public void MarkedServerAddressAcceptsTheCertificateOfThatServerAlone()
		{
			string other = "Domain=https://localhost:" + site.Https;
			Assert.Contains("Design review", site.Page(March, "Users=alice", "Domain=https://127.0.0.1:" + site.Https + "/1"));
			Assert.Contains("Error: ", site.Page(March, "Users=alice", other));
			Assert.Contains("Spring party", site.Page(March, "PublicFolders=Team/Holidays", "Domain=https://127.0.0.1:" + site.Https + "/2"));
			// localhost fails both before and after the second marked request, so neither accepted
			// request lets it through.
			Assert.Contains("Error: ", site.Page(March, "Users=alice", other));
		}

		[Fact]
		public void UnknownMailboxHasNoFreeBusyInformation()
		{
			// nobody has no mailbox in the store, so the page names it with the no-information
			// message.
			Assert.Contains("nobody: No free/busy information available for this user.", site.Page(March, "Users=nobody;alice"));
		}

		[Fact]
		public void WrongPasswordShowsTheError()
		{
			// The store's password is secret, so wrong fails sign-in: an error shows and no item
			// does.
			string page = site.Page(March, "Users=alice", "Password=wrong");
			Assert.Contains("Error: ", page);
			Assert.DoesNotContain("Design review", page);
		}

		[Fact]
		public void PublicFolderAppointmentsShowWithTheirTimeZoneMatched()
		{
			string page = site.Page(March, "PublicFolders=Team/Holidays:#CCFFCC");
			// 17:00 taken in the matched zone (UTC+01:00) and converted to the server's UTC
			Assert.Contains("<NOBR><b>16:00</b></NOBR><br><div style='padding:1px;font-weight:normal;border:1px solid gray;background-color:#CCFFCC'>Spring party</div>", page);
			// Quiz night has an empty time zone and Darwin's zone goes unmatched, so both are
			// marked.
			Assert.Contains(">(unknown time zone)Call with Darwin", page);
			Assert.Contains(">(unknown time zone)Quiz night", page);
			// The legend names the folder by the last segment of its path.
			Assert.Contains("&nbsp;Holidays&nbsp;", page);
		}

		[Fact]
		public void PublicFolderIsFoundPastTheFirstPage()
		{
			// Archive is listed after ten Project folders in the store.
			Assert.Contains("Old kickoff", site.Page(March, "PublicFolders=Team/Archive"));
		}

		[Fact]
		public void MissingOrNonCalendarPublicFolderShowsTheError()
		{
			// The path is given with / but the error writes it with a backslash; Sales exists with
			// class IPF.Note, not as a calendar.
			Assert.Contains(@"ERROR: Can't find public folder Team\Nothing", site.Page(March, "PublicFolders=Team/Nothing"));
			Assert.Contains("ERROR: Public folder Sales is not a Calendar", site.Page(March, "PublicFolders=Sales"));
		}

		[Fact]
		public void PeriodFromQueryStringAndSuppressWeekView()
		{
			string month = site.Page(March, "Users=alice");
			// 35 cells: five rows of seven days.
			Assert.Equal(35, Days(month));
			Assert.Contains("id=\"weekTabLinkId\"", month);

			string week = site.Page(March + "&CalendarPeriod=week", "Users=alice");
			Assert.Equal(7, Days(week));
			// The week view shows start times without bold.
			Assert.Contains("<NOBR>09:00</NOBR><br>", week);

			// 12 March holds only bob's Vendor call; alice's Design review is on the 10th, so it
			// drops out, and SuppressWeekView takes the week tab away.
			string day = site.Page("?CalendarDate=2026-03-12&CalendarPeriod=day", "Users=alice;bob", "SuppressWeekView=True");
			Assert.Equal(1, Days(day));
			Assert.Contains("Vendor call", day);
			Assert.DoesNotContain("Design review", day);
			Assert.DoesNotContain("weekTabLinkId", day);
		}

		[Fact]
		public void SuppressTimeTakesTheStartTimesAway()
		{
			string page = site.Page(March + "&CalendarPeriod=week", "Users=alice", "SuppressTime=True");
			Assert.Contains("Design review", page);
			// No NOBR label is left, neither the bold month form nor the plain week form.
			Assert.DoesNotContain("<NOBR>", page);
		}

		[Fact]
		public void ExportAnswersTheCsvOfTheMailboxItems()
		{
			// Page saves these settings; Export writes none, so it posts back under them.
			site.Page(March, "Users=alice;bob", "CSVSeparator=;", "PublicFolders=Team/Holidays");
			string csv = site.Export(March);
			string[] lines = csv.TrimEnd('\n').Split('\n');
			Assert.Equal("Start Date;End Date;Title;Location", lines[0]);
			// The header plus alice's two items and bob's one; the three Holidays appointments in
			// March are left out even though the folder is configured.
			Assert.Equal(4, lines.Length);
			// Dates need only contain 2026; the title and location come from the store.
			Assert.Contains(lines, line => Regex.IsMatch(line, "^[^;]*2026[^;]*;[^;]*2026[^;]*;Design review;Room 7$"));
			// The answer is the file itself, not the page HTML.
			Assert.DoesNotContain("<html", csv);
		}

		[Fact]
		public void FilterConnectionShowsTheDayOrReplacesUsersOrFolders()
		{
			// A date as filter gives the day view of that date without CalendarDate.
			string day = site.Page("?Filter=2026-03-12", "Users=alice;bob");
			Assert.Equal(1, Days(day));
			Assert.Contains("Vendor call", day);

			// A name as filter replaces the configured users: bob's item shows and alice's does
			// not.
			string users = site.Page(March + "&Filter=bob", "Users=alice");
			Assert.Contains("Vendor call", users);
			Assert.DoesNotContain("Design review", users);

			// An empty filter leaves the configured users in place.
			Assert.Contains("Design review", site.Page(March + "&Filter=", "Users=alice"));
			// {filter} in PublicFolders takes the filter value as the folder path.
			Assert.Contains("Spring party", site.Page(March + "&Filter=Team/Holidays", "PublicFolders={filter}"));
		}

		[Fact]
		public void PlaceholdersPickTheMailbox()
		{
			// EXAMPLE\bob leads to bob's mailbox.
			Assert.Contains("Vendor call", site.Page(March + @"&accountname=EXAMPLE\bob", "Users={accountname}"));
			// the example signs in EXAMPLE\alice, whose e-mail web.config gives
			Assert.Contains("Design review", site.Page(March, "Users={uid}"));
			Assert.Contains("Design review", site.Page(March, "Users={usermail}"));
			// an account name is written as text
			string named = site.Page(March + "&accountname=EXAMPLE%5CR%26D:%23FF0000", "Users={accountname}");
			Assert.Contains("&nbsp;R&amp;D&nbsp;", named);
			Assert.Contains("R&amp;D: No free/busy information", named);
			// the trace tells of its own request alone
			site.Page(March, "Users=alice");
			// trace stands among the users; the alice request just before gives the trace
			// something from another request to leave out.
			string trace = site.Page(March, "Users=bob;trace");
			Assert.Contains("Availability for bob", trace);
			Assert.DoesNotContain("Availability for alice", trace);
		}

		[Fact]
		public void EvaluationExpiresAfterThirtyDaysAndAKeyIsChecked()
		{
			// Page's default InstallDate is the current time, so a fresh install has the full 30
			// days.
			string fresh = site.Page("", "Users=alice");
			Assert.Contains("30 day Evaluation period: 30 days left", fresh);
			// The title shows only on the expired page below.
			Assert.DoesNotContain("Exchange Calendar Web Part", fresh);

			// 31 days back is one past the period; InvariantCulture writes it in the same form as
			// Page's default.
			string expired = site.Page("", "Users=alice", "InstallDate=" + DateTime.Now.AddDays(-31).ToString(CultureInfo.InvariantCulture));
			Assert.Contains("30 day Evaluation period has expired!", expired);
			Assert.Contains("Exchange Calendar Web Part", expired);

			// A key that fails the check gives the invalid-key message.
			Assert.Contains("Invalid License Key", site.Page("", "Users=alice", "LicenseKey=AEEC-2-17-100-1-5"));
		}

		[Fact]
		public void EditModeShowsTheEditorPartAndMissingSettingsAskForConfiguration()
		{
			// DisplayMode=Edit in the query renders the editor part.
			Assert.Contains("<div id=\"Calendar_editorPart\">", site.Page("?DisplayMode=Edit", "Users=alice"));
			// An empty MailDomain counts as missing configuration.
			Assert.Contains("Please configure the Exchange Calendar web part", site.Page(March, "Users=alice", "MailDomain="));
		}
	}

	/// <summary>
	/// The same page under a site whose sign-in is the bare login alice.
	/// </summary>
	public class SignInWithoutDomainTests : IClassFixture<SiteWithoutDomain>
	{
		private readonly Site site;

		public SignInWithoutDomainTests(SiteWithoutDomain site)
		{
			this.site = site;
		}

		[Fact]
		public void UidPlaceholderTakesTheLoginAsItIs()
		{
			// {uid} resolves alice, without a domain, to her mailbox.
			Assert.Contains("Design review", site.Page("?CalendarDate=2026-03-10", "Users={uid}"));
		}
	}
}
