/*
 * Renders a SharePoint calendar view from Exchange data. It gathers free/busy events of mailboxes
 * through a ServiceSession proxy and appointments of public folder calendars through the EWS
 * Managed API into one SPCalendarItemCollection. CreateChildControls does all fetching and
 * binding, using GetCalItems and FindPublicFolder for the folders. RenderContents then renders the
 * view into a string and swaps the bracket tokens placed in item titles for HTML. An export click
 * only sets a flag; OnPreRender then turns the collected free/busy items into a CSV download.
 * Diagnostics from static and instance code build up in a per-request trace string that is written
 * out only in trace mode, and the static cacheDuration must be set before GetCalItems runs.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using System.Data;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using EWSProxies;
using EWSProxies.EWS;
using Microsoft.Exchange.WebServices.Data;
using BelsaNex;


namespace BelsaNex
{
    /// <summary>
    /// All data work of this web part happens in CreateChildControls, so RenderContents,
    /// OnPreRender and the export click all depend on it having run first.
    /// </summary>
    public class AECalendar : WebPart
    {
		/// <summary>
		/// Startup views offered in the editor; CreateChildControls consults them only when the
		/// CalendarPeriod query string parameter is absent.
		/// </summary>
		public enum Views { Month, Week, Day } ;
      
		protected string _Username  = "";
        protected string _Password  = "";
        protected string _InnerPassword;
        protected string _Domain = "";
        protected string _Users = "";
        protected string _PublicFolders = "";
        protected string _MailDomain = "";
        /// <summary>
        /// Four colors separated by semicolons, in the order free, tentative, busy, out of office.
        /// RenderContents pads the split, so fewer entries give empty colors. An empty value turns
        /// the busy-type markup off entirely.
        /// </summary>
        protected string _BusyTypeColor = "#F0F0F0;#BAF2F1;#0088FF;#ED8EEE";
        /// <summary>
        /// Added in minutes to the server's own UTC offset before the free/busy request. For
        /// example, a server at UTC+60 minutes with a setting of -60 gives a combined offset of 0.
        /// </summary>
        protected int _TimeZoneOffset = 0;
        protected Views _DefaultView = Views.Month;
        protected bool _SuppressLocation = false;
        protected bool _SuppressTime = false;
        protected bool _SuppressWeekView = false;
        protected bool _ExportEnabled = false;
        protected string _CSVSeparator = ",";
        /// <summary>
        /// Copied into the static cacheDuration just before the public folders are fetched; zero
        /// disables the appointment cache in GetCalItems.
        /// </summary>
        protected int _CacheDuration = 60;
        protected string _LicenseKey = "";
        /// <summary>
        /// Stays DateTime.MinValue until CreateChildControls first runs and stamps the current
        /// time; the 30-day evaluation count starts from it.
        /// </summary>
        protected DateTime _InstallDate;


		/// <summary>
		/// Collected error and status HTML, written after the calendar and legend in
		/// RenderContents.
		/// </summary>
		private string lit = "";
        /// <summary>
        /// License message. It is empty only for a valid key without the evaluation flag, and any
        /// non-empty value makes RenderContents append an evaluation notice.
        /// </summary>
        private string lic = "";
        /// <summary>
        /// The calendar control. It is bound in CreateChildControls and rendered into a string in
        /// RenderContents so that its HTML can be rewritten.
        /// </summary>
        private SPCalendarView cv = new SPCalendarView();
        private LinkButton lbexport = new LinkButton();
        /// <summary>
        /// Only mailbox free/busy events go in here, holding the plain subject and location, as the
        /// rows for the CSV export. Public folder appointments are never added.
        /// </summary>
        private SPCalendarItemCollection calExportItems = new SPCalendarItemCollection();
        /// <summary>
        /// Set false when BusyTypeColor is empty. It decides whether titles get busy-type frames or
        /// the plain div frame, both at fetch time and at render time.
        /// </summary>
        private bool showBusyInfo = true;
        /// <summary>
        /// Bit flag. The value 4 is set for a valid key or a running evaluation; below 4, a sample
        /// event is added for each user with free/busy data.
        /// </summary>
        private int Licensed = 0;

        private string publicFolders = "";
        private bool trace = false;
        private bool hasUserColors = false;
        /// <summary>
        /// Parallel arrays: users[k] pairs with userColors[k], and folders[k] with folderColors[k].
        /// They are split from the configured lists in CreateChildControls and reused for the color
        /// legend in RenderContents.
        /// </summary>
        private string[] users;
        private string[] userColors;
        private string[] folders;
        private string[] folderColors;
        private static string dmp  // kept in the request's context to preserve value during childcontrol's Render, one trace a request
        {
            // Returns an empty string when nothing has been stored yet, so the first += works.
            // Static callers such as GetCalItems append to the same trace as the instance code.
            get { return (string)HttpContext.Current.Items["AECalendar.dmp"] ?? ""; }
            set { HttpContext.Current.Items["AECalendar.dmp"] = value; }
        }
        private string myField = "";
        /// <summary>
        /// Static, so it is shared by every instance in the application domain. CreateChildControls
        /// sets it from CacheDuration right before calling GetCalItems, which reads it.
        /// </summary>
        private static int cacheDuration = 0;
        /// <summary>
        /// Set by the export button's Click handler and read in OnPreRender, which runs after
        /// postback events.
        /// </summary>
        private bool ExportClicked = false;
        private IWebPartField myProvider;

        #region "Web Part Properties"

        [WebBrowsable(true),
         Personalizable,
         WebDisplayName("User ID"),
         WebDescription("Enter the Windows User ID")]
        public string Username
        {
            get { return _Username; }
            set { _Username = value; }
        }

        [WebBrowsable(true),
         Personalizable,
         WebDisplayName("User Password"),
         WebDescription("Enter the User password")]
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        /// <summary>
        /// Not shown in the editor. CreateChildControls copies the typed password here and replaces
        /// Password with three asterisks; every Exchange login uses this value.
        /// </summary>
        [Personalizable,
         WebBrowsable(false),
         WebDisplayName("Hidden Password")]
        public string InnerPassword
        {
            get { return _InnerPassword; }
            set { _InnerPassword = value; }
        }

        /// <summary>
        /// Used as the EWS base address, with /EWS/Exchange.asmx appended in CreateChildControls.
        /// GetCalItems treats a trailing /1 or /2 segment as a switch for certificate handling.
        /// </summary>
        [WebBrowsable(true),
         Personalizable, 
         WebDisplayName("Exchange Server URL"), 
         WebDescription("Enter the Domain of your Exchange server")]
        public string Domain
        {
            get { return _Domain; }
            set { _Domain = value; }
        }

        /// <summary>
        /// Entries are separated by semicolons or commas, and each may carry a color after a colon.
        /// The placeholders {uid}, {usermail} and {accountname}, and a trailing ;trace, are
        /// resolved in CreateChildControls.
        /// </summary>
        [Personalizable,WebBrowsable(true), 
         WebDisplayName("Mailbox Calendar(s)"), 
         WebDescription("Enter the user calendar(s) to be displayed")]
        public string Users
        {
            get { return _Users; }
            set { _Users = value; }
        }

  		/// <summary>
  		/// Semicolon-separated folder paths below the public folders root, each with an optional
  		/// colon and color. Forward slashes become path separators. The value {filter} takes the
  		/// list from the connected web part instead.
  		/// </summary>
  		[Personalizable,WebBrowsable(true), 
         WebDisplayName("Public Folder Calendar(s)"), 
         WebDescription("Enter the public folder calendar(s) to be displayed")]
        public string PublicFolders
        {
            get { return _PublicFolders; }
            set { _PublicFolders = value; }
        }
		
		
        /// <summary>
        /// Appended after @ to each user name to form the mailbox address sent with the
        /// availability request.
        /// </summary>
        [WebBrowsable(true), Personalizable, 
         WebDisplayName("Mail Domain"), 
         WebDescription("Enter the user mail domain")]
        public string MailDomain
        {
            get { return _MailDomain; }
            set { _MailDomain = value; }
        }

        [Personalizable,WebBrowsable(true), 
         WebDisplayName("Time Zone Offset"),
         WebDescription("Enter the optional desired time zone offest in minutes")]
        public int TimeZoneOffset
        {
            get { return _TimeZoneOffset; }
            set { _TimeZoneOffset = value; }
        }

		
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Busy Type Colors"), 
         WebDescription("Enter the desired Busy Type color codings (free, tentative, busy, out of office)")]
        public string BusyTypeColor
        {
            get { return _BusyTypeColor; }
            set { _BusyTypeColor = value; }
        }

		
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Default View"), 
         WebDescription("choose the startup calendar view")]
        public Views DefaultView
        {
            get { return _DefaultView; }
            set { _DefaultView = value; }
        }

		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Hide Appointment Location"), 
         WebDescription("Show/hide the appointment's Location")]
        public bool SuppressLocation
        {
            get { return _SuppressLocation; }
            set { _SuppressLocation = value; }
        }
		
		
		/// <summary>
		/// Handled in RenderContents by stripping the time labels from the rendered HTML with
		/// regular expressions.
		/// </summary>
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Hide Event Start Time"), 
         WebDescription("Show/hide the appointment's start time")]
        public bool SuppressTime
        {
            get { return _SuppressTime; }
            set { _SuppressTime = value; }
        }
		
		/// <summary>
		/// The week tab is cut out of the rendered HTML rather than switched off in the view.
		/// </summary>
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Suppress Week View option"), 
         WebDescription("Show/hide the calendar's Week View menu option")]
        public bool SuppressWeekView
        {
            get { return _SuppressWeekView; }
            set { _SuppressWeekView = value; }
        }
		
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Export to CSV"), 
         WebDescription("Show/hide the Excel/CSV Export button")]
        public bool ExportEnabled
        {
            get { return _ExportEnabled; }
            set { _ExportEnabled = value; }
        }
		
		/// <summary>
		/// Also stripped from titles and locations in the export, so the separator never appears
		/// inside a field.
		/// </summary>
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("CSV Separator"), 
         WebDescription("Enter the desired CSV field separator character for the Export function")]
        public string CSVSeparator
        {
            get { return _CSVSeparator; }
            set { _CSVSeparator = value; }
        }
		
		/// <summary>
		/// Applies only to the public folder appointment cache; resolved folder IDs are cached for
		/// a day regardless of this value.
		/// </summary>
		[WebBrowsable(true),Personalizable, 
         WebDisplayName("Cache Retention Time"), 
         WebDescription("Enter the public folder cache retention time in minutes")]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }

        /// <summary>
        /// Checked first, before the AEEC and AEWB application settings and the license file.
        /// </summary>
        [WebBrowsable(true),Personalizable, 
         WebDisplayName("License Key"), 
         WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }
        [WebBrowsable(false), Personalizable,
         WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        public override EditorPartCollection CreateEditorParts()
        {
            // Returns a collection holding a single MyEditor. Its ID is derived from this part's
            // ID so that several parts on one page do not clash.
            ArrayList editorParts = new ArrayList();

            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";
            editorParts.Add(editor);

            return new EditorPartCollection(editorParts);
        }
        #endregion

        #region "Event Handled"
        // export button was clicked, process it for next rendering phase
        private void Export_Click(object sender, System.EventArgs e)
        {
			 // Only records the click. The file is written in OnPreRender, after
			 // CreateChildControls has filled calExportItems.
			 dmp += "<br>Export";
             ExportClicked = true;
        }

        // Gets called from the connected control when it is ready to
        // send the field value.
        private void ReceiveField(object objField)
        {
            // Stores the provider's value in myField, which CreateChildControls reads. A null
            // value leaves the previous value in place.
            dmp += "<br>ReceiveField";
            if (objField != null)
            {
                myField = (string)objField;

                dmp += "<br>Value="+myField;

            }
        }

        // Consumer web part connection method
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            // Keep a reference to the interface used to communicate with the
            // connected web part.
            this.myProvider = provider;
            dmp += "<br>SetConnectionInterface";

            // Request that the provider runs the callback delegate
            // to send the connected title.
            provider.GetFieldValue(new FieldCallback(this.ReceiveField));
        }
        #endregion  // Event Handled

        /// <summary>
        /// Searches only the direct children of baseFolderId, ten at a time, for a folder whose
        /// display name matches folderName ignoring case. It returns the first hit's ID, or null
        /// once all pages are exhausted. GetCalItems calls it once per path segment.
        /// </summary>
        public static FolderId FindPublicFolder(ExchangeService myService, FolderId baseFolderId, string folderName)
        {
            // Find  folder with specified name in the specified base folder.
            // Set the page size to 10.
            FolderView view = new FolderView(10, 0);
            // Define the properties you want to reutrn, which means return only the DisplayName.
            view.OffsetBasePoint = OffsetBasePoint.Beginning;
            // Only the name and ID are requested, which is all the comparison and the return value
            // need.
            view.PropertySet = new PropertySet(FolderSchema.DisplayName, FolderSchema.Id);

            dmp += "<br>Search Exchange Public Folder Path:";

            // Find Folders.
            FindFoldersResults findFolderResults;
            do
            {
                findFolderResults = myService.FindFolders(baseFolderId, view);

                foreach (Folder folder in findFolderResults)
                {
                    dmp += "<br>" + folder.DisplayName;
                    if (String.Compare(folder.DisplayName, folderName,StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return folder.Id;
                    }
                }
                // Moves the view offset to the next page before the loop condition asks for more;
                // without this, FindFolders would return the same page again.
                if (findFolderResults.NextPageOffset != null)
                {
                    view.Offset = findFolderResults.NextPageOffset.Value;
                }
            }
            while (findFolderResults.MoreAvailable);
            return null;
        }

        // This function adds the public folder appointments (SPCalendarItem)
        // for the specified time slot to calItems and returns an error message or an empty string

        public static string GetCalItems(ExchangeVersion ExchVersion,
                                         string ExchLoginName,
                                         string ExchLoginPW,
                                         string ExchWebServiceURL,
                                         string ExchPubFPath,
                                         TimeZoneInfo DestTimeZone,
                                         DateTime TimeSlotStart,
                                         DateTime TimeSlotEnd,
                                         SPCalendarItemCollection calItems,
                                         string folderColor,
                                         bool suppressLocation)
        {
            // This local flag only controls the verbose time zone lines. Whatever lands in dmp is
            // shown only when the part's own trace mode is on.
            bool trace = (System.Configuration.ConfigurationSettings.AppSettings["AEEC_TraceLevel"] == "2");
            string UnknownTimeZoneToken = System.Configuration.ConfigurationSettings.AppSettings["AEEC_UnknownTimeZone"];
            int k, BestScore, csmatch, sc_start;
            // The token is prefixed to titles whose time zone cannot be matched; a built-in text
            // is used when the setting is missing.
            if (string.IsNullOrEmpty(UnknownTimeZoneToken)) UnknownTimeZoneToken = "(unknown time zone)"; ;
            string step = "";
            

            try
            {
                // step names the current stage, so the catch at the end can report where a failure
                // happened.
                step = "Get System Time Zones";
                System.Collections.ObjectModel.ReadOnlyCollection<TimeZoneInfo> timeZones =
                    TimeZoneInfo.GetSystemTimeZones();

                step = "EWS Logon";

                ExchangeService ExchService = new ExchangeService(ExchVersion);

                // allow for slosh notation in login name
                string login = ExchLoginName;
                string domain = "";
                if (ExchLoginName.Contains("\\"))
                {
                    login = ExchLoginName.Split('\\')[1];
                    domain = ExchLoginName.Split('\\')[0];
                    dmp += "<br>Login:"+domain+"|"+login;
                }

                ExchService.Credentials = new NetworkCredential(login, ExchLoginPW, domain);
                dmp += "<br>Web Service URL:" + ExchWebServiceURL;
                // A /1/EWS or /2/EWS segment is removed from the URL, and both branches install
                // the same certificate callback on ServicePointManager. That callback also accepts
                // certificates with policy errors when the request goes to this service's host.
                // For example, a Domain ending in /1 yields .../1/EWS/Exchange.asmx, which becomes
                // .../EWS/Exchange.asmx.
                if (ExchWebServiceURL.Contains ("/1/EWS"))
                {
                    ExchWebServiceURL =ExchWebServiceURL.Replace ("/1/EWS","/EWS");
                    // The delegate reads ExchService.Url when a certificate is checked, which is
                    // after the Url is assigned below, not at this point.
                    ServicePointManager.ServerCertificateValidationCallback = delegate(object o, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                                    {
                                        return (errors == SslPolicyErrors.None || (o is HttpWebRequest && ((HttpWebRequest)o).RequestUri.Host == ExchService.Url.Host)); // accept any certificate of this Exchange server only
                                    };
                }
                else if (ExchWebServiceURL.Contains ("/2/EWS"))
                {
                    ExchWebServiceURL =ExchWebServiceURL.Replace ("/2/EWS","/EWS");
                    ServicePointManager.ServerCertificateValidationCallback = delegate(object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                                    {
                                        return (errors == SslPolicyErrors.None || (obj is HttpWebRequest && ((HttpWebRequest)obj).RequestUri.Host == ExchService.Url.Host)); // accept any certificate of this Exchange server only
                                    };
                }
                ExchService.Url = new Uri(ExchWebServiceURL);

				step="Folder Cache";
				// Resolved folder IDs are cached for 1440 minutes (24 hours) under a key built
				// from the path, independent of CacheDuration. While the entry lives, the folder
				// walk and the class check are skipped.
				string key = "AECalendar"+ExchPubFPath;
				FolderId fid= (FolderId)HttpContext.Current.Cache[key];
				if (fid==null) 
				{
					step = "Public Folder Bind 1:"+ExchWebServiceURL; 
					Folder rootfolder= Folder.Bind (ExchService,WellKnownFolderName.PublicFoldersRoot);
					
					step = "Public Folder Bind 2"; 
					// Each backslash-separated segment is looked up under the previous one,
					// starting at the public folders root. For Team\Sales, the walk finds Team
					// under the root and then Sales under Team. It returns an error at the first
					// segment not found.
					string[] folderSections = ExchPubFPath.Split('\\');
					fid=rootfolder.Id;
					step = "Find Folder";
					foreach (string folderName in folderSections)
					{

						fid= FindPublicFolder(ExchService,fid,folderName);
						if (fid == null)
						{
							return(String.Format("ERROR: Can't find public folder {0}",ExchPubFPath));
						}
					}
					step = "Folder Bind"; 
					Folder folder = Microsoft.Exchange.WebServices.Data.Folder.Bind(ExchService,fid);
					// Only folders whose class is exactly IPF.Appointment are accepted. The check
					// runs before the ID is cached, so a non-calendar folder is walked again on
					// each call.
					if (String.Compare (folder.FolderClass,"IPF.Appointment", StringComparison.Ordinal) != 0)
					{
						return (String.Format("ERROR: Public folder {0} is not a Calendar",ExchPubFPath));
					}
					dmp+="<br>adding PFID "+fid+" to cache: "+key;
					// Cache.Add leaves an existing entry in place; absolute expiration with no
					// sliding window.
					HttpContext.Current.Cache.Add(key, fid, null,DateTime.Now.AddMinutes(1440.0), System.Web.Caching.Cache.NoSlidingExpiration,System.Web.Caching.CacheItemPriority.Normal, null);
				}
				else
				{
					dmp+="<br>fetching PFID "+fid+" from cache: "+key;
				}

				step="Appointment Cache";
			
				// see if we got the Appointment  cache item; if not get new from Exchange server

				string pfacachekey= "AECalendarAppts"+ExchPubFPath+TimeSlotStart.ToShortDateString()+TimeSlotEnd.ToShortDateString();
				FindItemsResults<Appointment> PFappointments;
				
				// The key combines the path with the start and end as short date strings, so each
				// display window per folder gets its own entry. With cacheDuration zero, the
				// server is queried every time and nothing is stored.
				if((HttpContext.Current.Cache[pfacachekey] == null) || (cacheDuration==0))
				{
					step = "CalendarFolder Bind"; 
					CalendarFolder calendarFolder = CalendarFolder.Bind(ExchService,fid, BasePropertySet.FirstClassProperties);

					step = "Find Appointments"; 
					PFappointments = calendarFolder.FindAppointments  (new Microsoft.Exchange.WebServices.Data.CalendarView(TimeSlotStart, TimeSlotEnd));
					
					// Stored with an absolute expiration of cacheDuration minutes and no sliding
					// expiration, replacing any earlier entry under the key.
					if (cacheDuration>0)
					{
						dmp+="<br>adding PF appointments to cache: "+ pfacachekey+";count="+PFappointments.Items.Count;
						HttpContext.Current.Cache.Insert(pfacachekey, PFappointments, null, DateTime.Now.AddMinutes (cacheDuration), TimeSpan.Zero);
					}
				}
				else
				{
					PFappointments = (FindItemsResults<Appointment>)HttpContext.Current.Cache[pfacachekey];
					dmp+="<br>fetched PF Appointments from cache: "+pfacachekey +";count="+PFappointments.Items.Count;
				}
				

				// match time zones 
				
				string[] MatchTZcandidate=new string[200];
				// For each appointment these arrays hold up to 200 candidate zone IDs and their
				// scores. NoOfMatchTZcandidate and BestScore are reset per appointment.
				int[] MatchTZscore=new int[200];
				int NoOfMatchTZcandidate;



                foreach (Appointment a in PFappointments)
                {
                    step = "Time Zone";
                    string TZmatched = "";
                    NoOfMatchTZcandidate = 0;
                    BestScore = 0;

                    // Time zone text from Exchange. It is normalised below into the form of a
                    // Windows zone display name with the (GMT or (UTC prefix removed.
                    string tzi = a.TimeZone ?? "";
						// An appointment titled AETZTest takes its zone string from the
						// AEEC_TZTest setting instead, so the matching can be tried with a chosen
						// string.
						if (a.Subject == "AETZTest")
						{
							tzi=System.Configuration.ConfigurationSettings.AppSettings["AEEC_TZTest"] ?? "";
						}

                    if (trace)
                    {
                        dmp += "<br>Appointment Timezone original=" + tzi;
                    }

                    // correct the Appointment given time zone to a standard format, if possible (360 chars max. length)
                    if (tzi.StartsWith("(GMT", StringComparison.Ordinal) ||
                        tzi.StartsWith("(UTC", StringComparison.Ordinal)) tzi = tzi.Substring(4);
                    dmp += "<br>Appointment Timezone (GMT or (UTC eliminated=" + tzi;
                    // Inserts a missing colon into an offset. +0100) Amsterdam becomes +01:00)
                    // Amsterdam, because its first five characters hold no colon and index 2 is a
                    // digit. +01:00) Amsterdam passes unchanged.
                    if (tzi.Length >= 5 && (!tzi.Substring(0, 5).Contains(":")) && (Char.IsNumber(tzi, 2)))
                    {
                        tzi = tzi.Insert(3, ":");
                        dmp += "<br>Appointment Timezone Fixed(:)=" + tzi;
                    }
                    // A zero offset is dropped in both signed and unsigned forms: +00:00) Dublin
                    // and 00:00) Dublin both end as ) Dublin. That matches how a system zone shown
                    // as (UTC) Dublin reads after its prefix is cut.
                    if (tzi.StartsWith("+00:00", StringComparison.Ordinal) ||
                        tzi.StartsWith("-00:00", StringComparison.Ordinal)) tzi = tzi.Substring(6);
                    if (tzi.StartsWith("00:00", StringComparison.Ordinal)) tzi = tzi.Substring(5);

                    // go thru system time zone list
                    foreach (TimeZoneInfo timeZone in timeZones)
                    {
                        if (trace)
                        {
                            dmp += "<br>try:" + timeZone.DisplayName + "/" + timeZone.Id;
                        }

                        step = "Find Time Zone Candidate:" + timeZone.DisplayName;
                        string stzi = "";

                        // Each system zone's display name gets the same prefix and zero-offset
                        // trimming as the appointment's zone, so both sides are compared in one
                        // form.
                        if (timeZone.DisplayName.Substring(0, 4) == "(GMT" ||
                            timeZone.DisplayName.Substring(0, 4) == "(UTC") stzi = timeZone.DisplayName.Substring(4);
                        else stzi = timeZone.DisplayName;

                        if (trace)
                            dmp += "<br>Timezone (GMT or (UTC eliminated=" + stzi;
                        if (stzi.Substring(0, 6) == "+00:00" ||
                            stzi.Substring(0, 6) == "-00:00") stzi = stzi.Substring(6);
                        if (stzi.Substring(0, 5) == "00:00") stzi = stzi.Substring(5);

                        // simple check 1: exact match
                        if (tzi == stzi || a.TimeZone == timeZone.Id)
                        {
                            // Besides equal trimmed text, a raw Exchange zone string equal to the
                            // system zone ID also counts as exact. Either one ends the search at
                            // once.
                            TZmatched = timeZone.Id;
                            if (!trace) break;
                            dmp += "<br>Exact match";
                            break;
                        }

                        // sophisticated match 2: try to match local system time zones suitable
                        Boolean csSubset = tzi.StartsWith(")", StringComparison.Ordinal);
                        // A zone becomes a candidate when its first six characters, the signed
                        // offset such as +01:00, open the appointment's zone text. It also
                        // qualifies when both texts start with ) because both had a zero offset.
                        if ((stzi.Length > 6 && tzi.StartsWith(stzi.Substring(0, 6))) ||
                            (csSubset && stzi.Substring(0, 1) == ")"))
                        {
                            step = "Matching Time Zone=" + timeZone.Id;

                            MatchTZcandidate[NoOfMatchTZcandidate] = timeZone.Id;
                            
                            //count character match hits..
                            sc_start=7;
                            // The score counts the appointment zone's characters that appear
                            // anywhere in the system zone's text. Counting starts at index 7, past
                            // +01:00) and the space, or at index 2 for the ) form. For example, )
                            // Dublin scored against ) Dublin, Edinburgh counts D, u, b, l, i, n,
                            // giving 6.
                            if (csSubset) sc_start=2;
                            csmatch = 0;
                            for (k = sc_start; k < tzi.Length; k++) if (stzi.IndexOf(tzi[k]) >= 0) csmatch++;
                            
                           MatchTZscore[NoOfMatchTZcandidate] =csmatch;
                            
                            if (trace)
                                dmp += "<br>candidate found:" + stzi + ", character match counter=" + csmatch;
                            if (csmatch > BestScore) BestScore = csmatch;
                            NoOfMatchTZcandidate += 1;
                        }
                    }
                    if (trace) dmp += "<br>select candidate";

                    step = "Select Time Zone candidate";
                    // Without an exact match, the first candidate that reached BestScore is taken,
                    // in the order of the system zone list. A BestScore of zero leaves TZmatched
                    // empty.
                    if (TZmatched == "" && BestScore > 0)
                    {
                        for (k = 0; k < NoOfMatchTZcandidate; k++)
                            if (MatchTZscore[k] == BestScore)
                            {
                                TZmatched = MatchTZcandidate[k];
                                dmp += "<br>best match:" + TZmatched;
                                break;
                            }
                    }
                    if (trace) dmp += "<br>Found time zone: " + TZmatched;

                    // use parsed time zone data or plain parsing

                    string stitle = "";
                    step = "Calendar Item";
                    SPCalendarItem calItem = new SPCalendarItem();
                    
                    // When no zone matched, the raw Exchange times are kept and the title is
                    // prefixed with the unknown-zone token.
                    if (TZmatched == "")
                    {
                        dmp +=
                            String.Format(
                                "<br>ERROR: Time Zone {0} not found on local server<br>", a.TimeZone);
                        stitle = UnknownTimeZoneToken;
                        calItem.StartDate = a.Start;
                        calItem.EndDate = a.End;
                    }
                    else
                    {
                        step = "Find Time Zone";
                        TimeZoneInfo destinationTimeZone =
                            TimeZoneInfo.FindSystemTimeZoneById
                            (TZmatched);

                        // http://msdn.microsoft.com/en-us/library/bb385401(v=EXCHG.80).aspx
                        DateTime sourceTime = DateTime.SpecifyKind(a.Start, DateTimeKind.Unspecified);
                        DateTime endTime = DateTime.SpecifyKind(a.End, DateTimeKind.Unspecified);

                        // Both times were marked Unspecified, so ConvertTime reads them as
                        // wall-clock times in the matched zone. That zone is passed as the source,
                        // and the times are converted into DestTimeZone; the caller passes the
                        // server's local zone.
                        calItem.StartDate = TimeZoneInfo.ConvertTime(sourceTime,
                            destinationTimeZone, DestTimeZone);
                        calItem.EndDate = TimeZoneInfo.ConvertTime(endTime,
                            destinationTimeZone, DestTimeZone);

                    }

                    calItem.hasEndDate = true;

                    // An item is all-day when both ends fall exactly on midnight of the original
                    // Exchange times. The check uses a.Start and a.End, not the converted dates.
                    if (a.Start == a.Start.Date && a.End == a.End.Date)
                    {
                        calItem.IsAllDayEvent = true;
                    }
                    else
                    {
                        calItem.IsAllDayEvent = false;
                    }

                    // Events of 30 minutes or less are stretched to end 45 minutes after their
                    // start; a 10:00 to 10:15 item then ends at 10:45.
                    TimeSpan tmn = calItem.EndDate - calItem.StartDate;
                    if (tmn.TotalMinutes <= 30)
                    {
                        calItem.EndDate = calItem.StartDate.AddMinutes(45);
                    }

                    // set defaults
                    calItem.CalendarType = Convert.ToInt32(SPCalendarType.Gregorian);
                    // [AEDUMMY] is a marker URL; RenderContents removes the item links built from
                    // it.
                    calItem.DisplayFormUrl = "[AEDUMMY]";
                    calItem.Location = a.Location;

                    // get title, location
                    stitle = stitle + (a.Subject ?? "");
                    // Subject and location may be null and fall back to empty strings. If the
                    // title is still empty, it becomes (private).
                    string sLoc = (a.Location ?? "");
                    
                    dmp += "<br>" + stitle;
                    dmp += ";Location=" + sLoc;

                    dmp += ";StartDate=" + calItem.StartDate;
                    dmp += ";EndDate=" + calItem.EndDate;
                    dmp += ";IsAllDayEvent: " + calItem.IsAllDayEvent;

                    if (string.IsNullOrEmpty(stitle)) stitle = "(private)";
                    string colr = "";
                    // Titles carry bracket tokens instead of HTML, and RenderContents replaces
                    // [bdiv], [bdex], [/bdiv] and [br] after the view has rendered. The optional
                    // folder color is inserted as a style fragment between [bdiv] and [bdex].
                    if (folderColor != "") colr = ";background-color:" + folderColor;
                    if (!String.IsNullOrEmpty(sLoc) && !suppressLocation) stitle = stitle + "[br](" + sLoc + ")";
                    // classic look and feel 
                    stitle = "[bdiv]" + colr + "[bdex]" + stitle + "[/bdiv]";

                    calItem.Title = stitle;

                    calItems.Add(calItem);

                }
            }
            catch (Exception e)
            {
                // Any failure returns the step name and the exception message instead of throwing;
                // items added before the failure stay in calItems.
                return (String.Format(
                        "<br>GetCallItems Error:{0}<br>Error={1}<br>",
                        step, e.Message));
            }
            return ("");
        }

        /// <summary>
        /// Create all the child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Everything shown is built here: the license check, resolving the user and folder
            // lists, fetching from Exchange, and binding the calendar view.
            base.CreateChildControls();

            // hack: check WebpartManager isInWebpartPage

            Boolean isInWebPartPage = false;
            try
            {
                // Outside a web part page there is no WebPartManager, and personalization is then
                // not marked dirty below.
                isInWebPartPage = WebPartManager.GetCurrentWebPartManager(this.Page) != null;
            }
            catch (Exception e)
            {
                lit += "Web Part Manager:" + e.Message;
            }

            // The first run stamps the install date, which starts the evaluation count.
            if (InstallDate == DateTime.MinValue)
            {
                this.InstallDate = DateTime.Now;
                if (isInWebPartPage) SetPersonalizationDirty();
            }

            // determine product key presence
            // (1) check in stored web part properties
            string ProductKey = _LicenseKey;

            // (2) check in standard .NET default.aspx web.config key AEEC or AEWB
            if (string.IsNullOrEmpty(ProductKey)) ProductKey = System.Configuration.ConfigurationSettings.AppSettings["AEEC"];
            // The first non-empty key wins, in the order: part property, AEEC setting, AEWB
            // setting, license file.
            if (string.IsNullOrEmpty(ProductKey)) ProductKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];

            // (3) check on standard OLS store File
            if (string.IsNullOrEmpty(ProductKey))
            {
                try
                {
                    // The license file is read from Features\BelsaNex beside the folder that
                    // ~\_layouts maps to. For a mapped path ending in \TEMPLATE\LAYOUTS, it is
                    // read from \TEMPLATE\Features\BelsaNex\License.txt. Any read error leaves the
                    // key empty.
                    string sFP = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
                    int p = sFP.LastIndexOf("\\");
                    string fnl = sFP.Substring(0, p) + "\\Features\\BelsaNex\\License.txt";
                    StreamReader tr = new StreamReader(fnl);

                    ProductKey = tr.ReadToEnd();
                    tr.Close();
                }
                catch { }
                }

            // check license
            if (string.IsNullOrEmpty(ProductKey))
            {
                // no license key- evaluation period

                TimeSpan age = DateTime.Now - _InstallDate;
                // Without a key, more than 30 whole days since InstallDate ends the evaluation.
                // Otherwise bit 4 is set and the remaining days are shown; an install 12 days old
                // gives 18 days left.
                if (age.Days > 30)
                {
                    lic = "30 day Evaluation period has expired!";
                }
                else
                {
                    Licensed |= 4;
                    lic = "30 day Evaluation period: " + (30 - age.Days) + " days left";
                }
            }
            else
            {
                try
                {
                    lic = "Invalid License Key";
                    // A key has dash-separated parts: a prefix of AEEC with a second part of 2, or
                    // AEWB, then a serial number, a count of valid days, a version flag and a
                    // checksum. Too few parts or non-numeric values land in the catch.
                    string[] kc = ProductKey.Split('-');
                    if ((kc[0] == "AEEC" && kc[1] == "2") || kc[0] == "AEWB")
                    {

                        int cc = int.Parse(kc[2]);		// serial id
                        int days = int.Parse(kc[3]);	// valid days

                        // checksum	
                        int ckc = (cc+days)%99;			// key checksum
                        int lvflag=int.Parse(kc[4]);	// license version flag

                        // The checksum must equal (serial + days) mod 99. For serial 1234 and 500
                        // days, that is 1734 mod 99 = 51.
                        if (ckc == int.Parse(kc[5]))
                        {
                            DateTime cd = new DateTime(1951,10,17);
                            TimeSpan cage = DateTime.Now-cd;
                            int dage = cage.Days;
                            // The key stays valid while the days elapsed since a fixed reference
                            // day are at most the key's day count. Version flag 11 keeps a
                            // remaining-days message, so the evaluation notice is still shown.
                            if  (dage<= days)
                            {
                                lic = "";
                                Licensed |=4;
                                if (lvflag==11) lic="Evaluation copy:" +  (days-dage) + " days left";
                            }
                            else 
                            lic = "Trial License has expired!";
                        }
                    }
                }
                catch
                {
                    lic = "License Key Error";
                }
            }
            // One collection gathers both the public folder appointments and the mailbox free/busy
            // events before binding.
            SPCalendarItemCollection calItems = new SPCalendarItemCollection();
            dmp += "<hr>";

            string iuser = _Users;
            DateTime calendarDate = DateTime.Now;

            bool filterIsDate = false;
            publicFolders = _PublicFolders;
            // The connected field value is used in one of three ways. It becomes the folder list
            // when PublicFolders is {filter}. Otherwise, if it parses as a date, it selects the
            // day view on that date; else it replaces the user list.
            if (publicFolders == "{filter}") publicFolders = this.myField;
            else
                if (!String.IsNullOrEmpty(myField))
                {
                    // evaluate field value
                    if (DateTime.TryParse(myField, out calendarDate))
                    {
                        dmp += "<br>FilterDate=" + myField;
                        filterIsDate = true;
                    }
                    else iuser = myField;
                }

            // {uid} becomes the page user's login name without its domain part.
            if (iuser.Contains("{uid}"))
            {
                // get page user and extract login ID
                string loginName = System.Web.HttpContext.Current.User.Identity.Name;
                if (loginName.Contains("\\")) loginName = loginName.Split('\\')[1];
                dmp += "<br>Current User=" + loginName;
                iuser = iuser.Replace("{uid}", loginName);
            }
            if (iuser.Contains("{usermail}"))
            {
                // get AD mail id of current user
                string usermail = Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.Email;
                dmp += "<br>Usermail1=" + usermail;
                // Only the part before @ replaces {usermail}; an address without @, or starting
                // with it, is used whole.
                int x = usermail.IndexOf("@");
                if (x > 0)
                {
                    usermail = usermail.Substring(0, x);
                }
                dmp += "<br>Usermail2=" + usermail;

                iuser = iuser.Replace("{usermail}", usermail);
            }

            // {accountname} comes from the accountname query string parameter with its domain
            // stripped. When the parameter is missing, the placeholder is replaced with an empty
            // string.
            if (iuser.Contains("{accountname}"))
            {
                string uid = System.Web.HttpContext.Current.Request.QueryString["accountname"];
                if ((!String.IsNullOrEmpty(uid)) && uid.Contains("\\"))
                {
                    uid = uid.Split('\\')[1];
                    dmp += "<br>Accountname=" + uid;
                }
                iuser = iuser.Replace("{accountname}", uid);
            }

            // A trailing ;trace turns on trace output and is cut off, six characters, before the
            // list is split.
            if (iuser.EndsWith(";trace"))
            {
                trace=true;
                iuser = iuser.Substring(0, iuser.Length - 6);
                dmp += "<br>Trace Mode: " + iuser + "<br>";
            }

            // Users may be separated by semicolons or commas. An entry such as user1:#FFCC00 gives
            // the user user1, the color #FFCC00, and the mailbox user1@ followed by MailDomain.
            char[] splitter = { ';', ',' };
            users = iuser.Split(splitter);
            string[] rmails = new string[users.Length];
            
            userColors = new string[users.Length];

            for (int k = 0; k < users.Length; k++)
            {
                userColors[k] = "";
                // x > 0 means a colon after at least one character; a leading colon stays part of
                // the name. Any color switches on the legend.
                int x = users[k].IndexOf(':');
                if (x > 0)
                {
                    userColors[k] = users[k].Substring(x + 1);
                    users[k] = users[k].Remove(x);
                    hasUserColors = true;
                }
                rmails[k] = users[k] + "@" + _MailDomain;
            }
            // An empty PublicFolders still yields one empty folder entry. The folder fetch and the
            // legend's folder cells are guarded by publicFolders being non-empty.
            folders = publicFolders.Split(';');
            folderColors = new string[folders.Length];

            for (int k = 0; k < folders.Length; k++)
            { 
                folderColors[k] = "";
                int x = folders[k].IndexOf(':');
                if (x > 0)
                {
                    folderColors[k] = folders[k].Substring(x + 1);
                    folders[k] = folders[k].Remove(x);
                    hasUserColors = true;
                }
            }




            showBusyInfo = true;
            if (string.IsNullOrEmpty(_BusyTypeColor)) showBusyInfo = false;
            // Nothing is fetched unless user ID, password, server address and mail domain are all
            // set; otherwise only a configuration prompt is shown.
            if (!(string.IsNullOrEmpty(_Username) ||
                string.IsNullOrEmpty(_Password) ||
                string.IsNullOrEmpty(_Domain) ||
                string.IsNullOrEmpty(_MailDomain)))
            {
                // On the first pass, the typed password moves to InnerPassword and Password
                // becomes ***. From then on Password equals *** while InnerPassword keeps the real
                // value, and personalization is saved only on a web part page.
                if (Password != "***")
                {
                    // sharepoint webpart bug: does only mask password properties to be displayed after first save
                    InnerPassword = _Password;
                    this._Password = "***";
                    if (isInWebPartPage) SetPersonalizationDirty();
                }
                dmp += "<br>Pass=" + (string.IsNullOrEmpty(_InnerPassword) ? "" : "***");
                try
                {
                    // The display month defaults to today's. A CalendarDate query string value or
                    // a date from the connected field overrides it. A value DateTime.Parse rejects
                    // throws into the outer catch, and no calendar is added.
                    DateTime dt = DateTime.Now;
                    int d = dt.Day;
                    int m = dt.Month;
                    int y = dt.Year;

                    // check the querystring for a CalendarDate parameter value.
                    string cdate = this.Page.Request.QueryString["CalendarDate"];

                    // Is cdate found? We expect only date portion, no time component
                    // change the SPCalendar SelectedDate to the passed value.
                    if (!String.IsNullOrEmpty(cdate) || filterIsDate)
	                {
		                if (!filterIsDate) calendarDate = DateTime.Parse(cdate);
                        dmp += "<br>Parsed CalendarDate="
                           + calendarDate.Day+"/"+calendarDate.Month+"/"+calendarDate.Year+"<br>";
                        d = calendarDate.Day;
                        m = calendarDate.Month;
                        y = calendarDate.Year;
                    }
                    // Both sources fetch from 5 days before the first of the month to 37 days
                    // after it, a 42-day window around the displayed month.
                    DateTime TimeSlotStart = new DateTime(y, m, 1);


                    dmp += "<br>Date= " + d + "." + m + "." + y + ";" + TimeSlotStart.ToString();

                    // get client timezone offset to UTC time by comparing UTC and local offsets
                    TimeZone CurrentTimeZone = TimeZone.CurrentTimeZone;
                    TimeSpan offset = CurrentTimeZone.GetUtcOffset(DateTime.Now);
                    // Server UTC offset in minutes plus TimeZoneOffset, passed negated to
                    // GetUserAvailability; a server at UTC+120 with a setting of 0 sends -120.
                    int UTC_offset = (int)offset.TotalMinutes + _TimeZoneOffset;

                    dmp += "<br>UTC offset=" + UTC_offset;

                    if (!String.IsNullOrEmpty(publicFolders))
                    {
                        try
                        {
                            ExchangeVersion ExchVersion;

                            // The version defaults to Exchange2007_SP1 unless AEEC_ExchangeVersion
                            // holds an integer, which is cast straight to the ExchangeVersion
                            // enum.
                            ExchVersion = ExchangeVersion.Exchange2007_SP1; // allow for Exchange 2007 with missing server time zone defs

                            // read exchange version override from web.config
                            string ev = System.Configuration.ConfigurationSettings.AppSettings["AEEC_ExchangeVersion"];
                            if (!string.IsNullOrEmpty(ev)) ExchVersion = (ExchangeVersion)Int32.Parse(ev);
                            dmp += "<br>Exchange Version=" + ExchVersion;

                            // get cache parameter
                            cacheDuration = _CacheDuration;
                            // cacheDuration must be set before this loop because GetCalItems reads
                            // the static field. Each folder is fetched separately, with forward
                            // slashes turned into backslashes for the path walk. A failing folder
                            // adds its message to lit without stopping the others.
                            for (int pphase = 0; pphase < folders.Length; pphase++)
                            {
                            	dmp+="<br><b>"+folders[pphase]+"</b>";
                                string pfmsg = GetCalItems(ExchVersion, _Username, _InnerPassword,
                                _Domain + @"/EWS/Exchange.asmx",
                                folders[pphase].Replace("/", "\\"),
                                TimeZoneInfo.Local, TimeSlotStart.AddDays(-5), TimeSlotStart.AddDays(37), calItems,
                                folderColors[pphase],
                                _SuppressLocation);
                                if (!String.IsNullOrEmpty(pfmsg))
                                {
                                    lit += "<br>" + folders[pphase] + ": GetCalItems Error=" + pfmsg;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            lit += "<br>Public Folder Error:" + e.Message + "<br>";
                            ;
                        }
                    }

                    // Free/busy is requested for all mailbox addresses in one call. avail[u] is
                    // taken to line up with users[u] and userColors[u] by position.
                    if (!String.IsNullOrEmpty(iuser))
                    {
                        // connect to exchange
                        ServiceSession myService
                            = new ServiceSession(_Username, _InnerPassword,
                                _Domain + @"/EWS/Exchange.asmx");
                        dmp += "<br>ServiceSession opened";

                        // get free/busy information for users
                        EWSProxies.EWS.FreeBusyResponseType[] avail =
                             myService.GetUserAvailability
                             (rmails, TimeSlotStart.AddDays(-5), 
                             TimeSlotStart.AddDays(37),-UTC_offset);

                        // loop thru user list
                        for (int u = 0; u < avail.Length; u++)
                        {
                            dmp += "Availability for " + users[u] + ":<br>";
                            try
                            {
                                EWSProxies.EWS.FreeBusyResponseType fb = avail[u];

                                // A missing event array is reported for that user as text, and no
                                // sample event is added for them.
                                if (fb.FreeBusyView.CalendarEventArray == null)
                                {
                                    lit += HttpUtility.HtmlEncode(users[u]) + ": No free/busy information available for this user.";
                                }
                                else
                                {
                                    foreach (EWSProxies.EWS.CalendarEvent calItem in
                                    fb.FreeBusyView.CalendarEventArray
                                    )
                                    {
                                        string msg = String.Format
                                            ("{0} from {1} to {2}",
                                            calItem.BusyType,
                                            calItem.StartTime,
                                            calItem.EndTime);

                                        SPCalendarItem spi = new SPCalendarItem();

                                        // revert EWS UTC conversion by specifying no time offset
                                        spi.StartDate = calItem.StartTime;
                                        spi.EndDate = calItem.EndTime;
                                        spi.hasEndDate = true;

                                        // A start at midnight marks the event all-day, whatever
                                        // its end.
                                        if (calItem.StartTime == calItem.StartTime.Date)
                                        {
                                            spi.IsAllDayEvent = true;
                                        }

                                        // Events that start and end in hour 23, 1 or 2 are treated
                                        // as all-day and moved onto midnight. 23:00 to 23:00 the
                                        // next day becomes 00:00 to 00:00; likewise 01:00 and
                                        // 02:00 shift back to 00:00. After one shift the start
                                        // hour is 0, so the later checks no longer fire.
                                        if (spi.StartDate.Hour == 23)
                                        {
                                            if (spi.EndDate.Hour == 23)
                                            {
                                                spi.IsAllDayEvent = true;
                                                spi.StartDate = spi.StartDate.AddHours(1);
                                                spi.EndDate = spi.EndDate.AddHours(1);
                                                
                                            }
                                        }

                                        if (spi.StartDate.Hour == 1)
                                        {
                                            if (spi.EndDate.Hour == 1)
                                            {
                                                spi.IsAllDayEvent = true;
                                                spi.StartDate = spi.StartDate.AddHours(-1);
                                                spi.EndDate = spi.EndDate.AddHours(-1);
                                            }
                                        }

                                        if (spi.StartDate.Hour == 2)
                                        {
                                            if (spi.EndDate.Hour == 2)
                                            {
                                                spi.IsAllDayEvent = true;
                                                spi.StartDate = spi.StartDate.AddHours(-2);
                                                spi.EndDate = spi.EndDate.AddHours(-2);
                                            }
                                        };

                                        // The same 45-minute stretch as for public folder items,
                                        // applied after the hour shifts.
                                        TimeSpan tmn = spi.EndDate - spi.StartDate;
                                        msg += ";" + tmn.TotalMinutes;
                                        if (tmn.TotalMinutes <= 30)
                                        {
                                            spi.EndDate = spi.StartDate.AddMinutes(45);
                                        };

                                        string title = "";
                                        string subject = "";
                                        string location = "";
                                        // Details exist only when the availability response
                                        // carries them. Without details, the title is (private)
                                        // and the subject and location stay empty. Recurring
                                        // events get the [[recurring]] token, which RenderContents
                                        // turns into an icon.
                                        if (calItem.CalendarEventDetails != null)
                                        {

                                            msg += String.Format(" ({0})", calItem.CalendarEventDetails.Subject);
                                            title = calItem.CalendarEventDetails.Subject;
                                            subject = title;
                                            if (calItem.CalendarEventDetails.IsRecurring)
                                                title = "[[recurring]]" + title;
                                            if (string.IsNullOrEmpty(title)) title = "(private)";
                                            location = calItem.CalendarEventDetails.Location;

                                            msg += location;
                                        }
                                        else
                                        {
                                            msg += " (Detail not available)";
                                            title = "(private)";
                                        }

                                        string colr = "";
                                        if (userColors[u] != "") colr = ";background-color:" + userColors[u];
                                        if (!String.IsNullOrEmpty(location) && !_SuppressLocation)
                                            title = title + "[br](" + location + ")";

                                        // The busy type picks a frame token that RenderContents
                                        // turns into a colored table: OOF, Busy, Tentative, or
                                        // Free when not all-day. Other busy types, and all-day
                                        // free events, keep the bare title. With busy info off,
                                        // the plain [bdiv] frame is used.
                                        if (showBusyInfo)
                                        {
                                            if (calItem.BusyType == EWSProxies.EWS.LegacyFreeBusyType.OOF)
                                            {
                                                title = "[ooff]" + colr + "[tdex]" + title + "[/btyp]";
                                            }
                                            if (calItem.BusyType == EWSProxies.EWS.LegacyFreeBusyType.Busy)
                                            {
                                                title = "[busy]"+ colr + "[tdex]" + title + "[/btyp]";
                                            }
                                            if (calItem.BusyType == EWSProxies.EWS.LegacyFreeBusyType.Tentative)
                                            {
                                                title = "[tent]" + colr + "[tdex]" + title + "[/btyp]";
                                            }
                                            if (calItem.BusyType == EWSProxies.EWS.LegacyFreeBusyType.Free
                                            && !spi.IsAllDayEvent)
                                            {
                                                title = "[free]" + colr + "[tdex]" + title + "[/btyp]";
                                            }

                                        }
                                        else
                                        {
                                            title = "[bdiv]"+colr+"[bdex]" + title + "[/bdiv]";
                                        }

                                        spi.Title = title;
                                        spi.CalendarType = Convert.ToInt32(SPCalendarType.Gregorian);
                                        spi.DisplayFormUrl = "[AEDUMMY]";

                                        calItems.Add(spi);

                                        dmp += msg + "<br>";
                                        // also store export item
										SPCalendarItem expitem = new SPCalendarItem();
										// The export copy keeps the shifted times but uses the
										// plain subject and location, without any tokens.
										expitem.StartDate = spi.StartDate;
										expitem.EndDate = spi.EndDate;
                                        expitem.Title=subject;
                                        expitem.Location = location;
										calExportItems.Add(expitem);

                                    }

                                    // Without a valid license or running evaluation, a two-day
                                    // all-day sample event starting today is added after each
                                    // user's events.
                                    if (Licensed < 4)
                                    {
                                        // add evaluation pseudo event
                                        SPCalendarItem spi = new SPCalendarItem();

                                        spi.StartDate = DateTime.Today;
                                        spi.EndDate = DateTime.Today.AddDays(2);

                                        spi.hasEndDate = true;
                                        spi.IsAllDayEvent = true;

                                        spi.Title = "Test TORVATEC ENGINEERING Exchange Calendar Web Part";
                                        spi.CalendarType = Convert.ToInt32(SPCalendarType.Gregorian);
                                        spi.DisplayFormUrl = "[AEDUMMY]";
                                        spi.Location = "Meeting Room 203";
                                        calItems.Add(spi);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                lit += "Error for user:" + HttpUtility.HtmlEncode(users[u]) + " (" + e.Message + ")<br>";
                            }
                        }
                    }

                    cv.DataSource = calItems;

                    // get current view type from querystring
                    string view = this.Page.Request.QueryString["CalendarPeriod"];

                    // set period
                    // map standard setting to SPCalendarView 
                    switch ((view == null) ? "" : view.ToLower())
                    {
                        // CalendarPeriod maps to the view type case-insensitively; any other value
                        // gives month.
                        case "day":
                            cv.ViewType = "day";
                            break;
                        case "week":
                            cv.ViewType = "week";
                            break;
                        case "timeline":
                            cv.ViewType = "timeline";
                            break;
                        default:
                            cv.ViewType = "month";
                            break;
                    }
                    // Only when the parameter is missing does DefaultView decide, overriding the
                    // month fallback above.
                    if (view == null)
                    {
                        switch (_DefaultView)
                        {
                            case Views.Month:
                                cv.ViewType = "month";
                                break;
                            case Views.Week:
                                cv.ViewType = "week";
                                break;
                            case Views.Day:
                                cv.ViewType = "day";
                                break;
                            default:
                                cv.ViewType = "month";
                                break;
                        }
                    }

                    // A date from the connected field always forces the day view on that date,
                    // written as month/day/year.
                    if (filterIsDate)
                    {
                        cv.ViewType = "day";
                        cv.SelectedDate=m+"/"+d+"/"+y;
                    }

                    // Binding happens before the control is added, and RenderContents later
                    // renders it into its own string writer.
                    cv.DataBind();

                    this.Controls.Add(cv);

                    // The button is created here so its Click event can fire on postback.
                    // RenderContents writes it out explicitly, either in the legend row or after
                    // the messages.
                    if (ExportEnabled)
                    {
                        lbexport.ID = "ExportButton";
                        lbexport.Text = "Export..&nbsp;&nbsp;";
                        lbexport.Click += new System.EventHandler(Export_Click);
                        this.Controls.Add(lbexport);

                    }

                }
                catch (Exception e)
                {
                    lit += "Error: " + e.Message + "<br>";
                }

            }
            else
            {
                // Missing settings replace anything already collected in lit with this prompt.
                lit = "Please configure the Exchange Calendar web part<br>";
            }
        }

        // Handle OnPreRender as it is too late to generate the export file
        // in Render mode.

        protected override void OnPreRender(EventArgs e)
        {
            // This runs after the click event, so ExportClicked and calExportItems are both set by
            // now. The page response is replaced by a CSV download.
            if (ExportClicked)
            {
                try
                {
                    string content = "";
                    string entry;
                    // One line per exported item: start, end, title, location. The separator is
                    // removed from title and location, and dates use the default DateTime format
                    // of the current culture.
                    foreach (SPCalendarItem ci in calExportItems )
                    {
                        entry = "";
                        entry += ci.StartDate + _CSVSeparator;
                        entry += ci.EndDate + _CSVSeparator;
                        entry += (ci.Title ?? "").Replace(_CSVSeparator,"") + _CSVSeparator;
                        if (ci.Location != null)
                        {
                            entry += ci.Location.Replace(_CSVSeparator, "");
                        }

                        dmp += "<br>exporting:" + entry;
                        content += entry + "\n";
                    }


                    this.Context.Response.ClearContent();
                    this.Context.Response.ClearHeaders();
                    // Send run-time data to browser
                    this.Context.Response.ContentType = "text/plain";
                    this.Context.Response.AddHeader(
                        "content-disposition", "attachment;filename=Export.csv");
                    // Written as Unicode (UTF-16), with a header row before the collected lines.
                    this.Context.Response.ContentEncoding = Encoding.Unicode;
                    this.Context.Response.Write("Start Date" + _CSVSeparator);
                    this.Context.Response.Write("End Date" + _CSVSeparator);
                    this.Context.Response.Write("Title" + _CSVSeparator);
                    this.Context.Response.Write("Location");
                    this.Context.Response.Write("\n");
                    this.Context.Response.Write(content);


                    // Response.End stops the page here with a ThreadAbortException, so no page
                    // HTML follows the file.
                    this.Context.Response.End();
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw; // Response.End's abort ends the page (Mono may not rethrow it by itself)
                }
                catch (Exception e1)
                {
                    dmp += "<br>Export Error: " + e1.Message;
                };
            }
        }


        /// <summary>
        /// Render this Web Part to the output parameter specified.
        /// </summary>
        /// <param name="writer">The HTML writer to write out to</param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Validate.
            EnsureChildControls();


            // The view renders into a string first, so its HTML can be rewritten before it reaches
            // the page.
            StringWriter oStringWriter = new StringWriter();

            // HtmlTextWriter
            HtmlTextWriter oNewHtmlTextWriter =
              new HtmlTextWriter(oStringWriter);

            // Render
            cv.RenderControl(oNewHtmlTextWriter);
            dmp += "<br>ViewType=" + cv.ViewType;
            if (cv.SelectedDate != null)
            {
                dmp += "<br>SelectedDate=" + cv.SelectedDate.ToString() + "<br>";
            }

            // fetch collected output
            string content = oNewHtmlTextWriter.InnerWriter.ToString();

            // Cuts the week tab link, from its opening tag through the next closing </a>, out of
            // the markup; a match at position 0 is not removed.
            if (_SuppressWeekView)
            {
                int st;
                st = content.IndexOf("<a id=\"weekTabLinkId\"");
                if (st > 0)
                {
                    int en = content.IndexOf("</a>", st + 1);
                    if (en > 0)
                    {
                        content = content.Substring(0, st) + content.Substring(en + 4);
                    }
                }
            }

            if (cv.ViewType != "xweek")
            {
                int st;
                // flatten anchor tags
                for (; ; )
                {
                    // Each item link opened with this onfocus attribute is unwrapped, keeping the
                    // inner text and dropping the opening tag and its </a>, until no such link
                    // remains.
                    st = content.IndexOf("<a onfocus=\"OnLink(this)\"");
                    if (st >= 0)
                    {

                        int en = content.IndexOf(">", st + 1);
                        if (en <= 0) break;

                        int sdet = content.IndexOf("</a>", en + 1);
                        if (sdet > 0)
                        {
                            content = content.Substring(0, st) + content.Substring(en + 1, sdet -en-1) +  content.Substring(sdet + 4);
                        }
                    }
                    else break;
                }

                // xstretch
                content = content.Replace("<table border=0 cellspacing=0 cellpadding=0 dir=\"\">", "<table border=0 cellspacing=0 cellpadding=0 dir=\"\" width=100% >");

                // replace flag tags with formatting
                content = content.Replace("[br]", "<br>");

                // Busy-type tokens become a one-row table with a 1-pixel border in a fixed color
                // per type. It holds an 8-pixel cell in the configured color and a cell for the
                // title. [tdex] closes the style quote of that cell, and [/btyp] closes the table.
                string tdr = "<table width=100% cellpadding=0 cellspacing=0 style='border:1px solid ";

                if (showBusyInfo)
                {
                    string s1 = "'><tr><td style='width:8px; background-color:";
                    string s2 = "'</td><td style='padding:1px";
                        // classic look and feel 
                    string[] cclr = (this._BusyTypeColor + ";;;").Split(';');
                            // Padding with ;;; keeps cclr[0] to cclr[3] in range: #F0F0F0 alone
                            // splits into #F0F0F0 followed by three empty colors.
                            content = content.Replace("[free]",tdr+ "#999999" + s1 + cclr[0] + s2);
                            content = content.Replace("[tent]",tdr+ "#50D0D0" + s1 + cclr[1] + s2);
                            content = content.Replace("[busy]",tdr+ "#0040D0" + s1 + cclr[2] + s2);
                            content = content.Replace("[ooff]", tdr + "purple" + s1 + cclr[3] + s2);
                            content = content.Replace("[tdex]", "'>");
                            content = content.Replace("[/btyp]", "</td></tr></table>");
				}

                // [bdiv] opens a gray-bordered div. The folder or user color fragment sits between
                // it and [bdex], which closes the style attribute.
                content = content.Replace("[bdiv]", "<div style='padding:1px;font-weight:normal;border:1px solid gray");
                content = content.Replace("[bdex]", "'>");
                content = content.Replace("[/bdiv]", "</div>");

                // Removes the href that the view builds from the [AEDUMMY] DisplayFormUrl and an
                // empty ID.
                content = content.Replace("href=\"[AEDUMMY]?ID=\"", "");
                // The recurring icon is an embedded resource of this assembly, served through a
                // web resource URL.
                content = content.Replace("[[recurring]]", "<img src='"+this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "BelsaNex.Icons.recurring.gif")+"'>");
                // check for time suppress
                if (_SuppressTime)
		    {
                    // Time labels in NOBR elements are removed: in week view, any NOBR block
                    // followed by a line break; elsewhere, only bold NOBR blocks followed by a
                    // break.
                    if (cv.ViewType == "week") 
                    {
                        content = System.Text.RegularExpressions.Regex.Replace(content, "<NOBR>.*?</NOBR>\\s*<br>", String.Empty); 
                    }
                    else
                    {
                        content = System.Text.RegularExpressions.Regex.Replace(content, "<NOBR><b>.*?</b></NOBR><br>", String.Empty); 
                    }
                }
            }

            // Output to ASP.NET viewer.
            writer.Write(content);

            // render user usage colors, if set
            if (hasUserColors == true)
            {
                // The legend of user and folder colors appears only when some entry had a color. A
                // new row starts after index 8, 16 and so on, so the first row holds nine entries;
                // the folder loop counts from zero again.
                writer.Write("<table cellpadding=0 cellspacing=2><tr>");
                for (int k = 0; k < users.Length; k++)
                {
                    writer.Write("<td style='border:1px solid gray; background-color:" + HttpUtility.HtmlEncode(userColors[k]) + "'>&nbsp;&nbsp;&nbsp;</td><td>&nbsp;" + HttpUtility.HtmlEncode(users[k]) + "&nbsp;&nbsp;</td>");
                    if (k > 0 && k % 8 == 0) writer.Write("</tr><tr>");
                }
                if (!string.IsNullOrEmpty(publicFolders))
                    for (int k = 0; k < folders.Length; k++)
                    {
                        string foldname = folders[k];
                        // Only the part after the last slash of the folder path is shown.
                        int pos=foldname.LastIndexOf("/");
                        if (pos > 0) foldname = foldname.Substring(pos+1);

                        writer.Write("<td style='border:1px solid gray; background-color:" + folderColors[k] + "'>&nbsp;&nbsp;&nbsp;</td><td>&nbsp;" + foldname + "&nbsp;&nbsp;</td>");
                        if (k > 0 && k % 8 == 0) writer.Write("</tr><tr>");
                    }


                // With a legend, the export link sits in its last cell; without one, it is written
                // after the messages below.
                if (ExportEnabled)
                {
                    writer.Write("<td align=right>");
                    lbexport.RenderControl(writer);
                    writer.Write("</td>");
                }

                writer.Write("</tr></table>");
            }

            // A non-empty license message adds an evaluation notice with links after the collected
            // errors.
            if (lic != "")
            {
                lit = lit +lic + "<br><b><a href='http://www.torvatec.example/apps/page.asp?Q=5778'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2013 <a href='http://www.torvatec.example'>TORVATEC ENGINEERING AG</a>)";
            }
            writer.Write(lit);

            if (ExportEnabled && !hasUserColors)
            {
                lbexport.RenderControl(writer);
            }

            // Add trace to the end.
            if (trace) writer.Write(dmp);

        }
    }
}
