using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BelsaNex.Tests
{
	// A copy of example/ started by example/start.sh on free ports, with the tests' own Exchange store,
	// and an HTTPS front of the Exchange stand-in, with a self-signed certificate, on the port Https.
	public class Site : IDisposable
	{
		/// <summary>
		/// The start script's process; its output is read for the readiness line.
		/// </summary>
		private readonly Process host;
		/// <summary>
		/// nginx serving HTTPS on the port Https.
		/// </summary>
		private readonly Process front;
		/// <summary>
		/// Temporary directory holding the copied site, store, certificate and settings; removed in
		/// Dispose.
		/// </summary>
		private readonly string site;
		private readonly int ews;
		public readonly string Address;
		public readonly int Https;

		/// <summary>
		/// EXAMPLE\alice is the value web.config already holds, so the replace leaves the file
		/// unchanged.
		/// </summary>
		public Site() : this(@"EXAMPLE\alice")
		{
		}

		// the example, its Windows sign-in naming the login given
		protected Site(string signedInUser)
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "BelsaNex.sln"))) root = Path.GetDirectoryName(root);
			site = Path.Combine(Path.GetTempPath(), "belsanex-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(site);
			foreach (string name in new[] { "Default.aspx", "Global.asax", "web.config" })
				File.Copy(Path.Combine(root, "example", name), Path.Combine(site, name));
			File.WriteAllText(Path.Combine(site, "store.xml"), Store);
			string config = Path.Combine(site, "web.config");
			// Only the literal value="EXAMPLE\alice" is replaced, with the sign-in login given.
			File.WriteAllText(config, File.ReadAllText(config).Replace(@"value=""EXAMPLE\alice""", "value=\"" + signedInUser + "\""));

			ews = FreePort();
			int web = FreePort();
			Address = "http://127.0.0.1:" + web + "/Default.aspx";
			ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root, "example", "start.sh"));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["NO_BUILD"] = "1";
			// The script gets the copied site, the store and three ports from the environment; TZ
			// keeps the server at UTC, which the tests' expected times assume.
			start.EnvironmentVariables["SITE"] = site;
			start.EnvironmentVariables["STORE"] = Path.Combine(site, "store.xml");
			start.EnvironmentVariables["WEB_PORT"] = web.ToString();
			start.EnvironmentVariables["EWS_PORT"] = ews.ToString();
			start.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
			start.EnvironmentVariables["TZ"] = "Etc/UTC";
			host = Process.Start(start);
			string tls = Path.Combine(site, "App_Data");
			Directory.CreateDirectory(tls);
			// Waits for openssl so cert.pem and key.pem exist before nginx reads them; the
			// certificate names exchange.test and lasts one day.
			Process.Start("bash", "-c 'cd " + tls + " && openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=exchange.test -keyout key.pem -out cert.pem 2>/dev/null'").WaitForExit();
			Https = FreePort();
			// Relative paths resolve against the -p prefix App_Data; daemon off keeps nginx in the
			// foreground as the started process; TLS ends here and requests go on as plain HTTP to
			// ews.
			File.WriteAllText(Path.Combine(tls, "nginx.conf"), "daemon off; pid nginx.pid; error_log error.log; events {} http { access_log off; client_body_temp_path body; proxy_temp_path proxy; "
				+ "server { listen 127.0.0.1:" + Https + " ssl; ssl_certificate cert.pem; ssl_certificate_key key.pem; location / { proxy_pass http://127.0.0.1:" + ews + "; } } }");
			front = Process.Start("nginx", "-c nginx.conf -p " + tls);
			// Blocks until the script prints a line starting with Open; if the output ends first,
			// ReadLine gives null and this throws.
			while (!host.StandardOutput.ReadLine().StartsWith("Open ")) { }
			// Keeps reading the rest so the script does not stall on a full pipe.
			host.StandardOutput.ReadToEndAsync();
			// the first request compiles the page
			for (int tries = 0; ; tries++)
			{
				try
				{
					// Fetched with default settings; a WebException retries once a second, up to
					// 61 tries in all, then the last error is rethrown.
					Page("");
					break;
				}
				catch (WebException)
				{
					if (tries == 60) throw;
					System.Threading.Thread.Sleep(1000);
				}
			}
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick a free loopback port, which is read back and released
			// for the caller.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// the tests' Exchange store: March 2026; the folder Team/Archive stands past the first page of ten
		private static readonly string Store = @"<Store user='svc' password='secret'>
  <Mailbox address='alice@example.com'>
    <Item subject='Design review' location='Room 7' start='2026-03-10T09:00:00Z' end='2026-03-10T10:00:00Z' busy='Busy' recurring='true' />
    <Item subject='Secret' start='2026-03-11T14:00:00Z' end='2026-03-11T15:00:00Z' busy='OOF' private='true' />
  </Mailbox>
  <Mailbox address='bob@example.com'>
    <Item subject='Vendor call' start='2026-03-12T13:00:00Z' end='2026-03-12T14:00:00Z' busy='Tentative' />
  </Mailbox>
  <Folder name='Sales' class='IPF.Note' />
  <Folder name='Team' class='IPF.Note'>
    <Folder name='Holidays' class='IPF.Appointment'>
      <Appointment subject='Quiz night' start='2026-03-12T18:00:00Z' end='2026-03-12T20:00:00Z' timezone='' />
      <Appointment subject='Spring party' start='2026-03-13T17:00:00Z' end='2026-03-13T19:00:00Z' timezone='(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna' />
      <Appointment subject='Call with Darwin' start='2026-03-16T08:00:00Z' end='2026-03-16T09:00:00Z' timezone='(UTC+09:30) Darwin' />
    </Folder>"
			+ String.Concat(Enumerable.Range(1, 10).Select(i => "<Folder name='Project " + i + "' class='IPF.Note' />")) + @"
    <Folder name='Archive' class='IPF.Appointment'>
      <Appointment subject='Old kickoff' start='2026-03-17T10:00:00Z' end='2026-03-17T11:00:00Z' timezone='(UTC) Coordinated Universal Time' />
    </Folder>
  </Folder>
</Store>";

		// gives the web part its settings as the tool pane saves them, then requests the page
		public string Page(string query, params string[] settings)
		{
			Dictionary<string, string> values = new Dictionary<string, string>
			{
				{ "Username", @"EXAMPLE\svc" }, { "Password", "secret" }, { "Domain", "http://127.0.0.1:" + ews },
				{ "MailDomain", "example.com" }, { "Users", "" }, { "PublicFolders", "" }, { "CacheDuration", "0" },
				{ "InstallDate", DateTime.Now.ToString(CultureInfo.InvariantCulture) }
			};
			foreach (string setting in settings)
				values[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
			Directory.CreateDirectory(Path.Combine(site, "App_Data"));
			// The whole file is rewritten as Personalization/Calendar/key elements, so nothing
			// from an earlier call survives.
			new XDocument(new XElement("Personalization", new XElement("Calendar", values.Select(v => new XElement(v.Key, v.Value)))))
				.Save(Path.Combine(site, "App_Data", "Personalization.xml"));
			return Get(query);
		}

		private string Get(string query)
		{
			using (WebClient client = new WebClient())
				return client.DownloadString(Address + query);
		}

		// posts the page back as a click on the web part's Export link does
		public string Export(string query)
		{
			string page = Get(query);
			NameValueCollection form = new NameValueCollection();
			// Collects the ASP.NET hidden fields (names starting with __) whose name, id and value
			// appear in that order; values are HTML-decoded as the browser would send them.
			foreach (Match field in Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
				form[field.Groups[1].Value] = WebUtility.HtmlDecode(field.Groups[2].Value);
			// Names the export button as the postback target.
			form["__EVENTTARGET"] = "Calendar$ExportButton";
			using (WebClient client = new WebClient())
				return Encoding.Unicode.GetString(client.UploadValues(Address + query, form));
		}

		public void Dispose()
		{
			// kill sends both processes its default signal; each then gets up to ten seconds
			// before the directory is removed.
			Process.Start("kill", host.Id + " " + front.Id).WaitForExit();
			host.WaitForExit(10000);
			front.WaitForExit(10000);
			Directory.Delete(site, true);
		}
	}

	// the example whose Windows sign-in gives a login without a domain
	public class SiteWithoutDomain : Site
	{
		/// <summary>
		/// A login without a domain part.
		/// </summary>
		public SiteWithoutDomain() : base("alice")
		{
		}
	}
}
