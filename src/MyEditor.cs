/*
 * Supplies a Web Parts editor part that only shows fixed HTML text and edits no properties, so
 * neither syncing nor applying has values to move between this part and the web part it edits.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Resources;

namespace BelsaNex
{
    public class MyEditor : EditorPart
    {
        /// <summary>
        /// Writes the markup as raw HTML with no encoding: a credit line, then a gray version label
        /// on a new line and a link that opens in a new window.
        /// </summary>
        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            writer.Write("&nbsp;&copy; 2013 <a href='http://www.vendor.example/sharepoint' title='Example Vendor Sharepoint Homepage'>EXAMPLE VENDOR AG</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;&nbsp;Version 1.2.20</span>");
            writer.Write("&nbsp;&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5778' target=_blank>(Details..)</a>");
        }

        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Reports success every time, since this part has no edited values to check or store.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }
}
