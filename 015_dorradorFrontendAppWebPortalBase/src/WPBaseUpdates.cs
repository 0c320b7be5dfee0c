/*
 * Applies web portal page updates and provides database lookups for portal pages, texts, elements
 * and folders. WPPages.gbBaseUpdate checks that the original and new XML values both parse. It
 * then compares the new page title and body tag with the stored page texts and writes only the
 * values that differ. UpdateTools keys each page text by page, text name and language; when no
 * language is given, it finds the portal's default language by looking up page, then portal, then
 * default language. The path helpers build file system paths and web URLs from the client's
 * document path or web root, the current database and the portal name, and the integer overloads
 * look up that name first.
 */
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using wfIBaseUpdate = dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
	public class WPPages : wfIBaseUpdate.IBaseUpdate
	{
		/// <summary>
		/// Returns false, after logging the parse reason and adding a translated user error, if
		/// either XML document fails to load; otherwise it returns true whatever the writes do.
		/// </summary>
		public bool gbBaseUpdate(ClientInfo oClientInfo, wfIBaseUpdate.BaseUpdateInfo oUpdate)
		{
			Sys.Xml.XmlDocument	oNode					= new Sys.Xml.XmlDocument();
			Sys.Xml.XmlDocument	oNodeData				= new Sys.Xml.XmlDocument();
			string				sValue;
			string				sActValue;

			if (oNode.loadXML(oUpdate.sXmlOrigValues) == false) 
			{
				oClientInfo.LogSysEvent("Error reading OrigValues:"+oNode.parseError.reason);
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Werte"));
				return false;
			}
			if (oNodeData.loadXML(oUpdate.sXmlNewValues) == false) 
			{
				oClientInfo.LogSysEvent("Error reading NewValues:"+oNodeData.parseError.reason);
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der neuen Werte"));
				return false;
			}

			// check if PageText update
			sValue		= Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNodeData.documentElement, "txtPageTitle", "");
			// sRecordID is converted and used as the page ID, and the empty language argument
			// makes gsGetPageText use the portal's default language, so reads and writes address
			// the same row.
			sActValue	= UpdateTools.gsGetPageText(oClientInfo, DataTypeFunctions.glCInt(oUpdate.sRecordID), "PageTitle", false, "");
			// Writing only on a difference means an unchanged value causes neither an insert nor
			// an update in gbSetPageText.
			if (sValue != sActValue)
				UpdateTools.gbSetPageText(oClientInfo, DataTypeFunctions.glCInt(oUpdate.sRecordID), "PageTitle", false, "", sValue);
			// The body tag is handled exactly like the title, under the text name "BodyTag" and
			// with a short (non-memo) text.
			sValue		= Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNodeData.documentElement, "txtBodyTag", "");
			sActValue	= UpdateTools.gsGetPageText(oClientInfo, DataTypeFunctions.glCInt(oUpdate.sRecordID), "BodyTag", false, "");
			if (sValue != sActValue)
				UpdateTools.gbSetPageText(oClientInfo, DataTypeFunctions.glCInt(oUpdate.sRecordID), "BodyTag", false, "", sValue);

			return true;
		}
	}

	public enum wfEnumWPImportIDTypes
	{
		wfImportIDPage		= 0,
		wfImportIDElement	= 1,
		wfImportIDFormat	= 2,
		wfImportIDText		= 3
	}

	/// <summary>
	/// Selects which special element glGetPortalOfferElementID looks up for a portal.
	/// </summary>
	public enum OpenOfferPortalElements {
		OrderPreview,
		FormOrderResponse,
		OrderInfoText,
		ImpressumText,
		PortalDeactivatedText
	}

	public class UpdateTools
	{
		/// <summary>
		/// Joins elements to their pages so only elements of the given portal match. OrderPreview
		/// and FormOrderResponse are found by element type, and the three text members by a LIKE
		/// prefix on ElementName, such as 'htmlOrderInfoText%'. The default of 0 passed to
		/// glGetDBValue is the result when nothing matches.
		/// </summary>
		public static int glGetPortalOfferElementID(ClientInfo oClientInfo, int lPortalID, OpenOfferPortalElements oElement) {
			int lValue = 0;
			switch(oElement) {
				case OpenOfferPortalElements.FormOrderResponse:
					lValue = DataMethods.glGetDBValue(oClientInfo, "E.ElementID", "tdWPElements E INNER JOIN tdWPPages P ON P.PageID=E.PageID", "E.ElementType=247 AND P.PortalID="+lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;
				case OpenOfferPortalElements.ImpressumText:
					lValue = DataMethods.glGetDBValue(oClientInfo, "E.ElementID", "tdWPElements E INNER JOIN tdWPPages P ON P.PageID=E.PageID", "E.ElementName like 'txtImpressumLongText%' AND P.PortalID="+lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;
				case OpenOfferPortalElements.OrderInfoText:
					lValue = DataMethods.glGetDBValue(oClientInfo, "E.ElementID", "tdWPElements E INNER JOIN tdWPPages P ON P.PageID=E.PageID", "E.ElementName like 'htmlOrderInfoText%' AND P.PortalID="+lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;
				case OpenOfferPortalElements.OrderPreview:
					lValue = DataMethods.glGetDBValue(oClientInfo, "E.ElementID", "tdWPElements E INNER JOIN tdWPPages P ON P.PageID=E.PageID", "E.ElementType=246 AND P.PortalID="+lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;
				case OpenOfferPortalElements.PortalDeactivatedText:
					lValue = DataMethods.glGetDBValue(oClientInfo, "E.ElementID", "tdWPElements E INNER JOIN tdWPPages P ON P.PageID=E.PageID", "E.ElementName like 'txtPortalDeactivated%' AND P.PortalID="+lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;
				default:
					// Reached only for a value outside the five declared members, for example an
					// integer cast to the enum.
					return 0;
			}

			return lValue;

		}

		#region SetPageText
		//---------------------------------------------------------------------
		//	Diese Funktion schreibt einen Text in einen Seitentext-Objekt.
		//
		//	Argumente: oClientInfo	...	ClientInfo-Objekt mit Infos zum Aufrufer
		//			   lPageID		...	ID der zu bearbeitenden Seite
		//			   sTextName	...	Name des zu bearbeitenden Textes
		//			   bLong		...	Flagge, ob es sich um Langtext handelt
		//			   sLanguageID	...	Sprache (optional)
		//			   sText		...	Der zu setztende Text
		//
		//	Bemerkung: Existiert das Objekt noch nicht, dann wird es angelegt
		//---------------------------------------------------------------------

		public static bool gbSetPageText(
			ClientInfo oClientInfo,
			int        lPageID,
			string     sTextName,
			bool       bLong,
			string     sLanguageID,
			string     sText
		)
		{
			// Makes sure the keyed row exists, then writes the text into it. The same WHERE clause
			// is used for the existence check and for the update, so both touch one row. The
			// method returns true on every path.
			string sClause;
			string sStatement;

			// Defaultsprache des Portals holen
			if (sLanguageID.bIsNullOrEmpty())
			{
				// With no language given, the page's portal is looked up and its DefaultLanguage
				// is used; an unknown page gives PortalID 0 for that lookup.
				int lPortalID = UpdateTools.glGetPortalID(oClientInfo, lPageID);
				sLanguageID = UpdateTools.gsGetPortalDefaultLanguage(oClientInfo, lPortalID);
			}

			// Test, ob das Text-Objekt schon existiert
			sClause	= "PageID="		+ lPageID.ToString() +
					  " AND "		+ "TextName=" +
					  DataTools.gsStr2Sql(sTextName) +
					  " AND "		+ "LanguageID=" +
					  DataTools.gsStr2Sql(sLanguageID);
			// The INSERT fills only the key columns, so the update below always has a row to write
			// into, whether or not the row existed before.
			if (!DataMethods.gbDBExists(oClientInfo, "PageID", "tdWPPageTexts", sClause,
										PublicEnums.wfEnumDataSources.wfDataSourceClient))
			{
				sStatement = "INSERT tdWPPageTexts" +
							 "(" + "PageID"		 + ","
							 +		"TextName"	 + ","
							 +		"LanguageID" + ")"
							 + " VALUES" +
							 "(" + lPageID.ToString()		+ ", " +
							 DataTools.gsStr2Sql(sTextName) + ", " +
							 DataTools.gsStr2Sql(sLanguageID) + ")";
				
				DataMethods2.glDBExecute(oClientInfo, sStatement);
			}
			
			// Den Text des Text-Objektes updaten
			if (bLong)
				DataMethods2.gbUpdateMemo(oClientInfo, "tdWPPageTexts",
										  "TextContentLong", sText, sClause);
			else
			{
				// The text is quoted with gsStr2Sql, like the key values in sClause.
				sStatement = "TextContent=" + DataTools.gsStr2Sql(sText);

				DataMethods2.glDBUpdate(oClientInfo, "tdWPPageTexts", sStatement, sClause);
			}

			return true;
		}
		#endregion

		#region GetPageText
		//---------------------------------------------------------------------
		//	Diese Funktion liest einen Text aus einem Seitentext-Objekt.
		//
		//	Argumente: oClientInfo	...	ClientInfo-Objekt mit Infos zum Aufrufer
		//			   lPageID		...	ID der zu bearbeitenden Seite
		//			   sTextName	...	Name des zu bearbeitenden Textes
		//			   bLong		...	Flagge, ob es sich um Langtext handelt
		//			   sLanguageID	...	Sprache (optional)
		//---------------------------------------------------------------------
		public static string gsGetPageText(
			ClientInfo oClientInfo,
			int        lPageID,
			string     sTextName,
			bool       bLong,
			string     sLanguageID
		)
		{
			// Resolves the language and builds the key clause in the same way as gbSetPageText, so
			// a value written there can be read back here with the same arguments.
			string sClause;
			string sField;
			string sValue;

			// Defaultsprache des Portals holen
			if (sLanguageID.bIsNullOrEmpty())
			{
				int lPortalID = UpdateTools.glGetPortalID(oClientInfo, lPageID);
				sLanguageID = UpdateTools.gsGetPortalDefaultLanguage(oClientInfo, lPortalID);
			}

			// Den Text des Text-Objektes holen
			sClause	= "PageID="		+ lPageID.ToString() +
					  " AND "		+ "TextName=" +
					  DataTools.gsStr2Sql(sTextName) +
					  " AND "		+ "LanguageID=" +
					  DataTools.gsStr2Sql(sLanguageID);
			// Short and long texts live in separate columns, so bLong must match the flag used
			// when the text was written.
			if (bLong)
				sField		= "TextContentLong";
			else
				sField		= "TextContent";
			// The empty-string default is what the caller receives when no matching row is found.
			sValue			= DataMethods.gsGetDBValue(oClientInfo, sField, "tdWPPageTexts", sClause,
													   "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return sValue;
		}
		#endregion

		//---------------------------------------------------------------------

		public static int	glGetPortalID(ClientInfo oClientInfo, int lPageID)
		{
			// The default of 0 is the result when the page ID is not found.
			return DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lPageID.ToString(),
											0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}

		//---------------------------------------------------------------------
		//  stellt die ID des Portals fest, zu dem der angegebene Content gehört
		public static int glGetElementPortalID(ClientInfo oClientInfo, int lElementID)
		{

			// Works in two steps, element to page and then page to portal; an unknown element
			// gives PageID 0, which is then used for the portal lookup.
			int lPageID		= dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPElements",
				"ElementID=" + lElementID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

			int lPortalID	= dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages",
				"PageID=" + lPageID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return lPortalID;
    
		}

		//------------------------------------------------------------------------------

		public static string gsGetPortalDefaultLanguage(ClientInfo oClientInfo, int lPortalID)
		{
			// The empty-string default is the result when the portal has no row.
			return DataMethods.gsGetDBValue(oClientInfo, "DefaultLanguage", "tdWPPortals", "PortalID=" + lPortalID.ToString(),
											"", PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}

		//------------------------------------------------------------------------------
		// Gibt den Pfad zum CSS-Ordner des angegebenen Portals zurück
		public static string gsGetCSSFilePath(ClientInfo oClientInfo, string sPortalName)
		{

			// Returns "" when either part is empty, so no path without a root or portal folder is
			// built. For example, sDocPath "D:\Docs", database "Db1" and portal "Shop" give
			// "D:\Docs\Db1\WebPortal\Shop\css".
			if (sPortalName.bIsNullOrEmpty() || oClientInfo.sDocPath.bIsNullOrEmpty())
				return "";

			return oClientInfo.sDocPath + "\\" + oClientInfo.oClientProperties.sCurrentDatabase
				+ "\\WebPortal\\" + sPortalName + "\\css";
	
		}

		public static string gsGetCSSFilePath(ClientInfo oClientInfo, int lPortalID)
		{
			// An unknown portal ID yields an empty name, which the string overload turns into "".
			string sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWPPortals", "PortalID=" + lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return gsGetCSSFilePath(oClientInfo, sPortalName);
		}

		public static string gsGetImageHTMLPath(ClientInfo oClientInfo, string sPortalName)
		{

			// Only the portal name is checked here, not sWebPageRoot. The result is a URL with
			// forward slashes under CustomUpload, e.g. root "/app", database "Db1", portal "Shop"
			// gives "/app/CustomUpload/Db1/WebPortal/Shop/img".
			if (sPortalName.bIsNullOrEmpty())
				return "";

			return oClientInfo.sWebPageRoot + "/CustomUpload/" + oClientInfo.oClientProperties.sCurrentDatabase + "/WebPortal/" + sPortalName + "/img";
		}

		public static string gsGetImageHTMLPath(ClientInfo oClientInfo, int lPortalID)
		{
			// Looks up the portal name first, so an unknown ID returns "".
			string sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWPPortals", "PortalID=" + lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return gsGetImageHTMLPath(oClientInfo, sPortalName);
		}

		//------------------------------------------------------------------------------
		// Gibt den Pfad zu den Portal-Bildern zurück
		public static string gsGetImgFilePath(ClientInfo oClientInfo, string sPortalName)
		{

			// Follows the same folder layout and empty-input rule as the CSS path, but ends in the
			// img folder.
			if (sPortalName.bIsNullOrEmpty() || oClientInfo.sDocPath.bIsNullOrEmpty()) 
				return "";

			return oClientInfo.sDocPath + "\\" + oClientInfo.oClientProperties.sCurrentDatabase
				+ "\\WebPortal\\" + sPortalName + "\\img";
		
		}


		public static string gsGetImgFilePath(ClientInfo oClientInfo, int lPortalID)
		{
			// Looks up the portal name first, so an unknown ID returns "".
			string sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWPPortals", "PortalID=" + lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return gsGetImgFilePath(oClientInfo, sPortalName);
		}
	}
}
