/*
 * Builds the sitemap file of a web portal from its page table, and masks the last part of the
 * visitor IPs stored in the portal log. Both methods read and write through the shared data layer
 * with parameterized queries. The sitemap path comes from the file import helper, so the file
 * lands under the client's document folder.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.AspGeneral.Tools
{
    /// <summary>Upkeep jobs of the web portals: sitemap file and IP anonymization of the visitor log (tdWPLog).</summary>
    public static class GeneralTools
    {
        /// <summary>
        /// Each element name is built from this namespace, so the written urlset carries the
        /// sitemap schema namespace as its default.
        /// </summary>
        private static readonly XNamespace mxNs = "http://www.sitemaps.org/schemas/sitemap/0.9";

        /// <summary>Writes sitemap.xml of all pages of the portal (canonical URL, else LinkURL?PageID=) to
        /// Documents\Sitemaps\&lt;PortalID&gt;\; sFile returns its path.</summary>
        public static bool gbBuildFullSitemap(ClientInfo oClientInfo, int lPortalID, out string sFile)
        {
            // The portal query and the page query both bind @ID, so one parameter set serves both.
            QueryParams oParams = new QueryParams("ID", lPortalID);
            // The trailing slash is cut so that a LinkURL ending in "/" still gets a single slash
            // before default.aspx.
            string sBase = DataMethods.gsGetDBValuePQ(oClientInfo, "LinkURL", "tdWPPortals", "PortalID=@ID", oParams).TrimEnd('/');
            // Redirect pages are left out, and a NULL RedirectPage counts as 0. Ordering by
            // PageIndex, then PageID, keeps the file order stable.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PageID, CanonicalURL", "tdWPPages", "PortalID=@ID AND COALESCE(RedirectPage,0)=0", oParams, "", "PageIndex, PageID");
            XElement oUrlSet = new XElement(mxNs + "urlset");
            // Every entry gets today's date as lastmod.
            string sNow = DateTime.Now.ToString("yyyy-MM-dd");
            while (!rs.EOF)
            {
                // A blank canonical URL falls back to the base link. For example, page 12 gives
                // base + "/default.aspx?PageID=12".
                string sLoc = string.IsNullOrWhiteSpace(rs[1].sValue) ? sBase + "/default.aspx?PageID=" + rs[0].lValue : rs[1].sValue;
                oUrlSet.Add(new XElement(mxNs + "url", new XElement(mxNs + "loc", sLoc), new XElement(mxNs + "lastmod", sNow)));
                rs.MoveNext();
            }
            sFile = FileImport.FileImportTools.gsGetDocumentFilePath(oClientInfo, "Sitemaps\\" + lPortalID + "\\sitemap.xml");
            // Only IOException becomes false. Other exceptions, such as missing access rights,
            // reach the caller, and sFile is already set either way.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sFile));
                File.WriteAllText(sFile, new XDocument(new XDeclaration("1.0", "utf-8", null), oUrlSet).ToString(), Encoding.UTF8);
                return true;
            }
            catch (IOException) { return false; }
        }

        /// <summary>Cuts the last part of RemoteIP (IPv4: last octet 0, IPv6: after the third group ::) of at most lMax
        /// log entries older than lDays days.</summary>
        public static bool gbAnonymizeLogIPs(ClientInfo oClientInfo, int lDays, int lMax)
        {
            // Entries already ending in ".0" or "::" are excluded, so repeated runs work through
            // the oldest remaining entries. Each call takes at most lMax of them.
            FastRecordset frs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "TOP " + lMax + " LogID, RemoteIP", "tdWPLog",
                "LogDate<@Date AND RemoteIP<>'' AND RemoteIP NOT LIKE '%.0' AND RemoteIP NOT LIKE '%::'", new QueryParams("Date", DateTime.Now.AddDays(-lDays)), "", "LogDate");
            while (!frs.EOF)
            {
                DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdWPLog SET RemoteIP=@IP WHERE LogID=@ID",
                    new QueryParams("ID", frs.Fields[0].lValue).AddParamString("IP", msAnonymizeIP(frs.Fields[1].sValue)));
                frs.MoveNext();
            }
            // The result is true whatever the number of rows updated.
            return true;
        }

        /// <summary>
        /// IPv4 keeps its first three octets, so "a.b.c.d" becomes "a.b.c.0". Any colon marks IPv6,
        /// which keeps its first three groups, so "a:b:c:d:e" becomes "a:b:c::".
        /// </summary>
        private static string msAnonymizeIP(string sIP)
        {
            if (sIP.Contains(":"))
            {
                string[] a = sIP.Split(':');
                // Math.Min keeps every part when there are fewer than three.
                return string.Join(":", a, 0, Math.Min(3, a.Length)) + "::";
            }
            int i = sIP.LastIndexOf('.');
            return i < 0 ? "0.0.0.0" : sIP.Substring(0, i) + ".0";
        }
    }
}
