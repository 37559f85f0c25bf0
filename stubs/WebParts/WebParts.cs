// Stand-in for the ASP.NET Web Parts members that Mono's System.Web lacks (WebPart.CreateEditorParts,
// WebPartManager, ConnectionConsumerAttribute). Compiled into BelsaNex; on SharePoint, System.Web supplies them.
// The manager keeps the [Personalizable] properties in ~/App_Data/Personalization.xml, as SharePoint's store does.
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts
{
	public class WebPart : Panel, INamingContainer
	{
		public virtual EditorPartCollection CreateEditorParts()
		{
			return EditorPartCollection.Empty;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(Page);
			if (wpm != null) wpm.Apply(this);
		}

		protected void SetPersonalizationDirty()
		{
			WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(Page);
			// Writes the store at once, whereas ASP.NET's SetPersonalizationDirty only marks the
			// part dirty and the manager saves it at the end of the request.
			if (wpm != null) wpm.Save(this);
		}
	}

	public class WebPartManager : Control
	{
		private static readonly object storeLock = new object();

		public static WebPartManager GetCurrentWebPartManager(Page page)
		{
			return page == null ? null : page.Items[typeof(WebPartManager)] as WebPartManager;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Page.Items[typeof(WebPartManager)] = this;
		}

		private string StorePath
		{
			get { return Page.Server.MapPath("~/App_Data/Personalization.xml"); }
		}

		private static PropertyInfo[] Personalizable(WebPart part)
		{
			return Array.FindAll(part.GetType().GetProperties(),
				p => p.IsDefined(typeof(PersonalizableAttribute), true) && p.CanRead && p.CanWrite);
		}

		// applies the saved values of the part's properties over those of the markup
		internal void Apply(WebPart part)
		{
			lock (storeLock)
			{
				if (!File.Exists(StorePath)) return;
				XElement saved = XDocument.Load(StorePath).Root.Element(part.ID);
				if (saved == null) return;
				foreach (PropertyInfo p in Personalizable(part))
				{
					XElement value = saved.Element(p.Name);
					if (value != null)
						p.SetValue(part, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(value.Value), null);
				}
			}
		}

		internal void Save(WebPart part)
		{
			lock (storeLock)
			{
				XDocument doc = File.Exists(StorePath) ? XDocument.Load(StorePath) : new XDocument(new XElement("Personalization"));
				XElement saved = new XElement(part.ID);
				foreach (PropertyInfo p in Personalizable(part))
				{
					object v = p.GetValue(part, null);
					if (v != null) saved.Add(new XElement(p.Name, TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(v)));
				}
				XElement old = doc.Root.Element(part.ID);
				if (old != null) old.ReplaceWith(saved); else doc.Root.Add(saved);
				Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
				doc.Save(StorePath);
			}
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ConnectionConsumerAttribute : Attribute
	{
		/// <summary>
		/// displayName is ignored here, whereas the ASP.NET attribute keeps it as DisplayName.
		/// </summary>
		public ConnectionConsumerAttribute(string displayName)
		{
		}
	}
}
