/*
 * Static helpers for a web portal that read element and page texts with a language fallback, build
 * CSS, image and document URLs, decide read permissions, and fill placeholders in texts and SQL
 * clauses. They also store portal parameters, encrypt URL parameters, take form uploads and write
 * log rows. Most methods reach the database through DataMethods/DataMethods2 with the ClientInfo
 * carried inside PortalInfo. Portal parameters live in two stores, the session cache under
 * "WebPortal"/"PageParams" and client values prefixed "WebPortalParams_": setters write both, and
 * getters read the session cache first and refill it. Several methods raise before/after events
 * with a DynamicObject, so handlers can change inputs or set a "Result" that replaces the built-in
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Net;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.CMS.ASPCMS;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using System.Security.Cryptography;
using dorrador.Sys.Permissions;
using dorrador.Sys.Document;
using static dorrador.Sys.Permissions.Permissions;
using dorrador.Sys.Email;
using Newtonsoft.Json.Linq;

namespace dorrador.FrontendApp.WebPortal.Base
{
	public partial class Toolfunctions
	{

		/// <summary>
		/// Reads a named text of an element in the portal language, falling back to the default
		/// text language and finally to an empty string. bLong chooses the TextContentLong column
		/// instead of TextContent.
		/// </summary>
		public static string gsGetElementText(PortalInfo oPortalInfo, int lElementID, string sTextName, bool bLong = false)
		{
            // Only short texts go through the global cache, and only when the cache is on, the
            // portal allows it and edit mode is off. Long texts and every read in edit mode query
            // tdWPElementTexts directly.
            if(!bLong && oPortalInfo.oClientInfo.oGlobalMemoryCache.bUseCache() && oPortalInfo.bUseGlobalCache && !oPortalInfo.bInEditMode)
            {
                return CacheTools.gsGetElementShortTextCache(oPortalInfo, lElementID, sTextName);
            }

			string sWhere="ElementID="+lElementID.ToString()+ " AND TextName=" + DataTools.gsStr2Sql(sTextName);
			string sField;
			string sText;
			
			if(bLong)
				sField="TextContentLong";
			else
				sField="TextContent";

			// "$EMPTY$" is the default returned when no row matches, which tells a missing row
			// apart from a stored empty text. A row holding "" therefore stops the fallback. A
			// missing row in, say, language "F" leads to a second lookup in sDefaultTextLanguage.
			sText=DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, sField, "tdWPElementTexts", sWhere +" AND LanguageID="+DataTools.gsStr2Sql(oPortalInfo.sLanguage),  "$EMPTY$");

			if(sText=="$EMPTY$")
				sText=DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, sField, "tdWPElementTexts", sWhere +" AND LanguageID="+DataTools.gsStr2Sql(oPortalInfo.sDefaultTextLanguage),  "$EMPTY$");
				
			// When neither language has a row, the sentinel becomes an empty string so callers
			// never receive "$EMPTY$".
			if(sText=="$EMPTY$")
				sText=string.Empty;
			
			return sText;
		}

		/// <summary>
		/// Looks up one property of an element with a parameterised query and returns "" when the
		/// element has no row for that name.
		/// </summary>
		public static string gsGetElementProperty(ClientInfo oClientInfo, int lElementID, string sPropertyName)
		{
            QueryParams oQueryParams=new QueryParams();

            oQueryParams.AddParam("ElementID", lElementID);
            oQueryParams.AddParam("PropertyName", sPropertyName);

			return DataMethods.gsGetDBValuePQ(oClientInfo, "PropertyValue", "tdWPElementProperties", "ElementID=@ElementID AND PropertyName=@PropertyName", oQueryParams, "");
		}

		/// <summary>
		/// Prefers the "WPFormat{name}Ext" property and falls back to "Class{name}" when that one
		/// is blank or whitespace. For sFormatName "Title" it reads "WPFormatTitleExt" first, then
		/// "ClassTitle".
		/// </summary>
		public static string gsGetClassName(DynamicObject oProps, string sFormatName)
		{						
			string sClass=oProps.get_sProp("WPFormat"+sFormatName+"Ext", "");

			if(string.IsNullOrWhiteSpace(sClass))
				sClass=oProps.get_sProp("Class"+sFormatName, "");

			return sClass;
		}

		/// <summary>
		/// Same language fallback as gsGetElementText, but for page texts in tdWPPageTexts, with no
		/// cache path and the non-caching gsGetDBValue.
		/// </summary>
		public static string gsGetPageText(PortalInfo oPortalInfo, int lPageID, string sTextName, bool bLong = false)
		{		
			string sWhere="PageID="+lPageID.ToString()+ " AND TextName=" + DataTools.gsStr2Sql(sTextName);
			string sField;
			string sText;
			
			if(bLong)
				sField="TextContentLong";
			else
				sField="TextContent";


			sText=DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, sField, "tdWPPageTexts", sWhere +" AND LanguageID="+DataTools.gsStr2Sql(oPortalInfo.sLanguage),  "$EMPTY$");

			if(sText=="$EMPTY$")
				sText=DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, sField, "tdWPPageTexts", sWhere +" AND LanguageID="+DataTools.gsStr2Sql(oPortalInfo.sDefaultTextLanguage),  "$EMPTY$");
				
			if(sText=="$EMPTY$")
				sText="";
			
			return sText;
		}


		/// <summary>
		/// Takes two lookups: the element's ElementType, then that type's IsContainer flag. An
		/// unknown element yields type 0, and the result then depends on whether a type row 0
		/// exists; with no row the default false comes back.
		/// </summary>
		public static bool gbIsContainer(ClientInfo oClientInfo, int lElementID)
		{
			int lTypeID=DataMethods.glGetDBValue(oClientInfo, "ElementType", "tdWPElements", "ElementID="+lElementID.ToString(),  0);
			bool bIsContainer=DataMethods.gbGetDBValue(oClientInfo, "IsContainer", "tdWPElementTypes", "TypeID="+lTypeID.ToString(),  false);

			return bIsContainer;
		}

		/// <summary>
		/// True as soon as any element names this one as its ParentElement.
		/// </summary>
		public static bool gbHasChilds(ClientInfo oClientInfo, int lElementID)
		{
			return DataMethods.gbDBExists(oClientInfo, "ElementID", "tdWPElements", "ParentElement="+lElementID.ToString());
		}

		/// <summary>
		/// Returns 0 when the element row does not exist, the same value a top-level element would
		/// carry if it stores 0 as parent.
		/// </summary>
		public static int glGetParentElement(ClientInfo oClientInfo, int lElementID)
		{
			return DataMethods.glGetDBValue(oClientInfo, "ParentElement", "tdWPElements", "ElementID="+lElementID.ToString(),  0);
		}

		/// <summary>
		/// Highest ElementIndex among elements on the same page under the same parent, with 0 as
		/// the default when the query yields no value. Callers can add one to place a new element
		/// last.
		/// </summary>
		public static int glGetMaxElementIndex(ClientInfo oClientInfo, int lPageID, int lParentElementID)
		{
			return DataMethods.glGetDBValue(oClientInfo, "MAX(ElementIndex)", "tdWPElements", "PageID="+lPageID.ToString()+" AND ParentElement="+lParentElementID.ToString(), 0);
		}

		/// <summary>
		/// Creates the runtime element object for a type by reading its BusinessComponent and
		/// BusinessTaskFullName and passing both to BasicFunctions.CreateObject. On a missing type
		/// row or any creation failure it adds a translated error to oClientInfo.oErrors and
		/// returns null, so callers must test for null.
		/// </summary>
		public static WPElement goGetNewElementObject(ClientInfo oClientInfo, int lElementTypeID)
		{		
			FastRecordset rsTypeInfo=DataMethods.gfrsGetFastRecordset(oClientInfo, "BusinessComponent,BusinessTaskFullName", "tdWPElementTypes", "TypeID="+lElementTypeID.ToString(), "");
		
			if (rsTypeInfo.EOF)
			{
				// The German text is a dictionary key that Dictionary.gsTranslate turns into the
				// user's language. "$1" is then replaced by the type ID.
				string sError=Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Elementinformationen für Typ $1");
				sError=StringFunctions.Replace(sError, "$1", lElementTypeID, true);
				oClientInfo.oErrors.bAdd(sError);				
				return null;
			}
			else
			{
				WPElement oElement=null;
				try
				{
					// The cast to WPElement sits inside the try, so an object of another type is
					// reported through the same error path as a failed creation.
					oElement=(WPElement)BasicFunctions.CreateObject( rsTypeInfo[0].sValue, rsTypeInfo[1].sValue);
				}
				catch 
				{
					string sError=Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen des Elements vom Typ $1");
					sError=StringFunctions.Replace(sError, "$1", lElementTypeID, true);
					oClientInfo.oErrors.bAdd(sError);				
					return null;
				}
				return oElement;
			}		
		}

		/// <summary>
		/// Builds the URL of the portal's uploaded CSS folder. With absolute links or non-local
		/// mode the base is the configured link URL plus sWebPageRoot, or else the web root option.
		/// In local mode it is only sWebPageRoot, which gives a root-relative path.
		/// </summary>
		public static string gsGetCSSPath(PortalInfo oPortalInfo, bool bLocalMode, bool bSSL)
		{
			string sCSSPath;
			ClientInfo oClientInfo=oPortalInfo.oClientInfo;

			if(oPortalInfo.bUseAbsoluteLinks || !bLocalMode)
			{
				// SSL is chosen when either the portal or the caller asks for it. The SSL and
				// non-SSL branches read separate link URLs and pass true or false to
				// get_sWebRootName.
				if(oPortalInfo.bSSL|bSSL)
				{
					if(oPortalInfo.sLinkURLSSL.bIsNotNullOrEmpty())
						sCSSPath=oPortalInfo.sLinkURLSSL+oPortalInfo.oClientInfo.sWebPageRoot;
					else
						sCSSPath=SysOptions.get_sWebRootName(true, oPortalInfo.oClientInfo.sAppName);
				}
				else
				{
					if(oPortalInfo.sLinkURL.bIsNotNullOrEmpty())
						sCSSPath=oPortalInfo.sLinkURL+oPortalInfo.oClientInfo.sWebPageRoot;
					else
						sCSSPath=SysOptions.get_sWebRootName(false, oPortalInfo.oClientInfo.sAppName);
				}

				
			}
			else
				sCSSPath=oPortalInfo.oClientInfo.sWebPageRoot;			

			// Example in local mode: sWebPageRoot "/web", database "DB1" and portal "Main" give
			// "/web/CustomUpload/DB1/WebPortal/Main/css".
			sCSSPath=sCSSPath+"/CustomUpload/"+oClientInfo.oClientProperties.get_sCurrentDatabase(true)+"/WebPortal/"+oPortalInfo.sPortalName+"/css";

			return sCSSPath;
		}

		/// <summary>
		/// Writes a login cookie named "wfPortalLoginInfos" plus the portal ID, so each portal
		/// keeps its own cookie. It returns false when cookies are disabled for the portal, no
		/// response object exists, or anything throws.
		/// </summary>
		public static bool gbSaveLoginParamsCookie(PortalInfo oPortalInfo, string sLogin, string sPWD, int lElementID, int lCookieExpireDays = 0)
		{
			try
			{
				if(oPortalInfo.bUseCookies && oPortalInfo.oResponse!=null)
				{
					// Info1 to Info4 hold login, password, element ID and expiry days, each run
					// through ASPCMSFunctions.gsEncryptDirectCMSPassword, so a reader of this
					// cookie must decrypt every value the same way.
					HttpCookie oLoginCookie=new HttpCookie("wfPortalLoginInfos"+oPortalInfo.lPortalID.ToString());
					oLoginCookie["Info1"]=ASPCMSFunctions.gsEncryptDirectCMSPassword(sLogin);
					oLoginCookie["Info2"]=ASPCMSFunctions.gsEncryptDirectCMSPassword(sPWD);
					oLoginCookie["Info3"]=ASPCMSFunctions.gsEncryptDirectCMSPassword(lElementID.ToString());
					oLoginCookie["Info4"]=ASPCMSFunctions.gsEncryptDirectCMSPassword(lCookieExpireDays.ToString());

					// With 0 or fewer days no Expires is set, so the browser keeps the cookie only
					// for the session. HttpOnly keeps it out of reach of page scripts.
					if(lCookieExpireDays>0)
						oLoginCookie.Expires=DateTime.Now.AddDays(lCookieExpireDays);
					oLoginCookie.HttpOnly = true;

					oPortalInfo.oResponse.Cookies.Add(oLoginCookie);
				}
				else
					return false;
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Shortcut that passes the current client ID and no extra link text to the full overload.
		/// </summary>
		public static string gsGetDocumentPortalPath(PortalInfo oPortalInfo, bool bSSL, int lDocumentID, bool bWithTag, string sLinkDesc, ref string sTarget, string sAdditionTag, bool bLocalMode)
		{
			return gsGetDocumentPortalPath(oPortalInfo, bSSL, lDocumentID, bWithTag, sLinkDesc, ref sTarget, sAdditionTag, bLocalMode, oPortalInfo.oClientInfo.sClientID, string.Empty);
		}

		/// <summary>
		/// Gets the document link from DocDocumentsT.gsGetDocumentLink and, only for portals with
		/// absolute links and documents that are not themselves links, puts a base URL in front. In
		/// every other case sFullURL stays empty and the link is returned as produced.
		/// </summary>
		public static string gsGetDocumentPortalPath(PortalInfo oPortalInfo, bool bSSL, int lDocumentID, bool bWithTag, string sLinkDesc, ref string sTarget, string sAdditionTag, bool bLocalMode, string sClientID, string sLinkAdd)
		{
			bLocalMode = true;
			string sLinkURL = DocDocumentsT.gsGetDocumentLink(oPortalInfo.oClientInfo, bSSL, lDocumentID, bWithTag, sLinkDesc, ref sTarget, sAdditionTag, bLocalMode, sClientID, sLinkAdd);
			string sFullURL="";
			
			if(oPortalInfo.bUseAbsoluteLinks && !DocDocumentsT.gbCheckDocIsLink(oPortalInfo.oClientInfo, lDocumentID))
				{
				
					if (bSSL==false)
					{
						//Check if global option ForceDocumentsSSL is true, so we must force SSL
						if (StringFunctions.LCase(SysOptions.get_sOption("ForceDocumentsSSL", oPortalInfo.oClientInfo.sAppName))=="true")
							bSSL=true;
					}

					if(bSSL)
					{
						// A configured SSL link URL of the portal is used as it stands when
						// present.
						if(!string.IsNullOrEmpty(oPortalInfo.sLinkURLSSL))
							sFullURL=oPortalInfo.sLinkURLSSL;
						else
						{
							sFullURL=SysOptions.get_sWebRootName(false, oPortalInfo.oClientInfo.sAppName);
							string SSLSetting=SysOptions.get_sOption("WebRootNameSSL", oPortalInfo.oClientInfo.sAppName);
							if(!string.IsNullOrEmpty(SSLSetting))
								sFullURL=StringFunctions.Replace(sFullURL, "http://", "https://", true);						
							else
								sFullURL=SSLSetting;

						}
					}
					else
					{
						if(!string.IsNullOrEmpty(oPortalInfo.sLinkURL))
							sFullURL=oPortalInfo.sLinkURL;
						else
							sFullURL=SysOptions.get_sWebRootName(false, oPortalInfo.oClientInfo.sAppName);
					}

					// The application name with its slashes removed is cut from the end of the
					// base URL, after trailing slashes are trimmed. A base ending in "/app/" with
					// sAppName "/app" first becomes ".../app" and then ends in "/".
					string sAppName=oPortalInfo.oClientInfo.sAppName.Replace("/", "");

					sFullURL=sFullURL.TrimEnd('/');

					if(sFullURL.EndsWith(sAppName)) 
						sFullURL = sFullURL.Substring(0, sFullURL.LastIndexOf(sAppName));

					// A separator is added only when the base does not end with a slash and the
					// link does not start with one.
					if(!sFullURL.EndsWith("/") && !sLinkURL.StartsWith("/"))
						sFullURL+="/";
				}

			sLinkURL=sFullURL+sLinkURL;
			
			return sLinkURL;
		}


		/// <summary>
		/// Same base URL rules as gsGetCSSPath, but ends in the portal's "/img" folder. bSSL
		/// defaults to false, so the portal's own bSSL alone decides when the caller omits it.
		/// </summary>
		public static string gsGetImagePath(PortalInfo oPortalInfo, bool bLocalMode, bool bSSL = false)
		{
			string sImagePath;
			ClientInfo oClientInfo=oPortalInfo.oClientInfo;

			if(oPortalInfo.bUseAbsoluteLinks || !bLocalMode)
			{
                if (oPortalInfo.bSSL | bSSL )
                {
					if(oPortalInfo.sLinkURLSSL.bIsNotNullOrEmpty())
						sImagePath=oPortalInfo.sLinkURLSSL+oPortalInfo.oClientInfo.sWebPageRoot;
					else
						sImagePath=SysOptions.get_sWebRootName(true, oPortalInfo.oClientInfo.sAppName);
                }
				else
				{
					if(oPortalInfo.sLinkURL.bIsNotNullOrEmpty())
						sImagePath=oPortalInfo.sLinkURL+oPortalInfo.oClientInfo.sWebPageRoot;
					else
						sImagePath=SysOptions.get_sWebRootName(false, oPortalInfo.oClientInfo.sAppName);
				}
			}
			else
				sImagePath=oPortalInfo.oClientInfo.sWebPageRoot;			

			sImagePath=sImagePath+"/CustomUpload/"+oClientInfo.oClientProperties.get_sCurrentDatabase(true)+"/WebPortal/"+oPortalInfo.sPortalName+"/img";

			return sImagePath;
		}

		
		/// <summary>
		/// Checks rights for the logged-in portal user by passing the login's permission groups,
		/// address ID and contact ID to the full overload.
		/// </summary>
		public static bool gbCheckRights(PortalInfo oPortalInfo, int lRecordID, wfEnumRecordEntityIDs lRecordEntityID)
		{
				
			string sPermissionGroups=oPortalInfo.oLogInInfo.sPermissionGroups;

			return gbCheckRights(oPortalInfo.oClientInfo, sPermissionGroups, lRecordID, lRecordEntityID, oPortalInfo.oLogInInfo.lAddressID, oPortalInfo.oLogInInfo.lContactID);
		}

		/// <summary>
		/// Overload without a portal login: address and contact 0 skip the document owner check.
		/// </summary>
		public static bool gbCheckRights(ClientInfo oClientInfo, string sPermissionGroups, int lRecordID, wfEnumRecordEntityIDs lRecordEntityID)
		{		
			return gbCheckRights(oClientInfo, sPermissionGroups, lRecordID,  lRecordEntityID, 0, 0);
		}

		/// <summary>
		/// Passes bShowUserHasRights false, so the document owner check stays active when an
		/// address ID is given.
		/// </summary>
		public static bool gbCheckRights(ClientInfo oClientInfo, string sPermissionGroups, int lRecordID, wfEnumRecordEntityIDs lRecordEntityID, int lAddressID, int lContactID)
    {
        return gbCheckRights(oClientInfo, sPermissionGroups, lRecordID, lRecordEntityID, lAddressID, lContactID, false);
    }

        /// <summary>
        /// Decides read access for one record in three stages. First comes the document owner
        /// check, then the Webportal/CheckPermission event, then the rule rows in tdCMSUserRights.
        /// An earlier stage can end the decision.
        /// </summary>
        public static bool gbCheckRights(ClientInfo oClientInfo, string sPermissionGroups, int lRecordID, wfEnumRecordEntityIDs lRecordEntityID, int lAddressID, int lContactID, bool bShowUserHasRights)
        {
            // Portal Sonderregel: Wird eine lRecordID von Adresse X gesucht entspricht der Zugriff verweigert, wenn 
            //----- bDocumentAddressCheck = TRUE und: 
            // - Die lAddressID 0 ist (PortalGast )
            // - Die DokAdresse aber nicht 
            //ODER----- bDocumentAddressCheck = FALSE und: 
            // - Die lAddressID ungleich 0 ist 
            // - Die DokAdresse dann ungleich ist

            // Portal Sonderregel: Wird eine lRecordID von Ansprechpartner Y gesucht entspricht der Zugriff verweigert, wenn 
            // - Die lContactID nicht gefüllt ist 
            // - und diese von der DokContactID Abweicht

            if (lRecordEntityID == wfEnumRecordEntityIDs.wfDocuments && lAddressID > 0 && !bShowUserHasRights)
            {
                FastRecordset frsPortalAddress;
                // Only document records, a positive address ID and bShowUserHasRights false reach
                // this query. The row gives the owning portal address (column 0) and portal
                // contact (column 1).
                frsPortalAddress=DataMethods.gfrsGetFastRecordset(oClientInfo, "PortalAdressID, PortalContactID", "tdDocuments", "DocumentID=" + lRecordID.ToString(), "");

                // Documents without an owning portal address (0 or no row) skip this check and go
                // on to the group rules.
                if (!frsPortalAddress.EOF && frsPortalAddress[0].lValue>0) 
                {
                    if (frsPortalAddress[0].lValue != lAddressID)
                        return false;

                    // Zusatzabfrage check ContactID
                    bool bDontCheckContact = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebPortalDontCheckDocumentContactPermissions", false, 0, 0);
                    // A stored contact of 0 matches every contact of the owning address. The
                    // general property "WebPortalDontCheckDocumentContactPermissions" turns the
                    // contact comparison off.
                    if (!bDontCheckContact && frsPortalAddress[1].lValue != 0 && frsPortalAddress[1].lValue != lContactID)
                        return false;
                }                    
            }

            // The event receives the groups, record ID and entity ID. A handler that sets "Result"
            // decides alone, and without it the table rules below apply.
            DynamicObject oDyn = new DynamicObject();
            oDyn.set_Prop("sPermissionGroup", sPermissionGroups);
            oDyn.set_Prop("RecordID", lRecordID);
            oDyn.set_Prop("RecordEntityID", (int)lRecordEntityID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Webportal", "CheckPermission", string.Empty, oDyn);

            if (oDyn.bPropExists("Result"))
                return oDyn.get_bProp("Result", false);
            else
            {
                string sSQL;
                List<DynamicObject> listUserRights;

                // Only rows that grant read (-1) or deny (-1) are loaded, so rows with neither
                // flag play no part.
                sSQL = "RecordEntityID=" + ((int)lRecordEntityID).ToString() + " AND RecordID=" + lRecordID.ToString() + " AND (PermRead=-1 OR PermDenied=-1) ";
                // Without any such row the record is open to everyone. Without permission groups,
                // any read grant means the record is restricted and access is refused, while rows
                // that only deny other groups still allow it.
                listUserRights = DataMethods.grsGetDBRecordsetCache(oClientInfo, "GroupID,PermDenied,PermRead", "tdCMSUserRights", sSQL, "").goDynObjectList();

                // Wenn es keine Berechtigung gibt finden kann geben wird erlaubt
                if (listUserRights.Count == 0)
                    return true;

                // wenn keine Userberechtigungen vorhanden sind, dann denied
                if (sPermissionGroups.bIsNullOrEmpty())
                {
                    // Groups are matched with Contains on ";{GroupID};", so sPermissionGroups must
                    // be ";"-separated with a leading and trailing ";". For example ";5;12;"
                    // matches group 12 but not group 1. A deny for any of the user's groups wins
                    // over a grant.
                    if (listUserRights.Exists(x => x.get_bProp("PermRead", false)))
                        return false;
                    else
                        return true;
                }
                else
                {
                    // check user
                    if (listUserRights.Exists(x => x.get_bProp("PermDenied", false) && sPermissionGroups.Contains($";{x.get_sProp("GroupID", "")};")))
                        return false;

                    // check group
                    if (listUserRights.Exists(x => x.get_bProp("PermRead", false) && sPermissionGroups.Contains($";{x.get_sProp("GroupID", "")};")))
                        return true;

                    // Reached when none of the user's groups is denied or granted. If read grants
                    // exist for other groups the record is restricted and access is refused. With
                    // rows {group 5 read} and groups ";7;" the result is false.
                    if (listUserRights.Exists(x => x.get_bProp("PermRead", false)))
                        return false;
                    else
                        return true;
                }

            }            
        }

        /// <summary>
        /// Returns a display name for the logged-in user, or "" when nobody is logged in. Only the
        /// user "Shop" is resolved here, through contact then address; other users go to
        /// User.gsGetUserDesc.
        /// </summary>
        public static string gsGetUserDesc(PortalInfo oPortalInfo)
		{
			if (!oPortalInfo.oLogInInfo.bLoggedIn) { return "";}
			
			if (oPortalInfo.oClientInfo.oClientProperties.sCurrentUser!="Shop") return User.gsGetUserDesc(oPortalInfo.oClientInfo);

			int lEmployeeID=oPortalInfo.oLogInInfo.lContactID;
			if (lEmployeeID!=0)
			{
				FastRecordset rs;
				string sUserDesc;

				// The contact is tried first and gives "FirstName LastName", with the space only
				// when a first name exists. If the row is missing, the code falls through to the
				// address.
				rs=DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "FirstName, LastName", "tdContacts", "ContactID="+lEmployeeID.ToString(), "");
				if(!rs.EOF)
				{
					sUserDesc	=rs[0].sValue;
					if(sUserDesc.bIsNotNullOrEmpty()) sUserDesc+=" ";
					sUserDesc+=rs[1].sValue;
					return sUserDesc;
				}
			}

			
			int lUserAddressID=oPortalInfo.oLogInInfo.lAddressID;
			if (lUserAddressID!=0)
			{
				FastRecordset rs;
				string sUserDesc;

				// For a private address (IsPrivateAddress true) the result is "Name2 Name1". For
				// others it is "AddrTitle Name1", with the title left out when blank.
				rs=DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "IsPrivateAddress, AddrTitle, Name1, Name2", "tdAddresses", "AddressID="+lUserAddressID.ToString(), "");
				if(!rs.EOF)
				{
					if(rs[0].bValue)
					{
						sUserDesc	=rs[3].sValue;
						if(!string.IsNullOrWhiteSpace(sUserDesc)) sUserDesc+=" ";
						sUserDesc+=rs[2].sValue;
					}
					else
					{
						string sAddrTitel=rs[1].sValue;
						sUserDesc	=rs[2].sValue;
						if (!string.IsNullOrWhiteSpace(sAddrTitel)) { sUserDesc=sAddrTitel+" "+sUserDesc;}						
					}
					return sUserDesc;
				}
			}

			// Neither a contact nor an address row found gives an empty description.
			return "";
		}

		/// <summary>
		/// Replaces "$PageLink,PageName$" tokens with the URL of the page of that name. Each call
		/// handles one page name, replacing all of its occurrences, and then recurses for the next
		/// name.
		/// </summary>
		public static string gsReplacePageLinks(PortalInfo oPortalInfo, string sText)
		{
			//Replace $PageLink Commands

			int i;
			int lPos;
			int lEndPos;
			string sDummy="";
			string sCh;
			int lLenSuch;
			string sLinkURL="";
			
			// StringFunctions.InStr is 1-based and returns 0 when the token is absent, so text
			// without tokens comes back unchanged.
			lPos=StringFunctions.InStr(-1, sText, "$PageLink,", false);

			if(lPos==0) return sText;

			// The scan starts at the 10 characters of "$PageLink,", so Mid reads the first
			// character after the comma. In "See $PageLink,Contact$" the token starts at 5 and the
			// scan begins at 15 with "C".
			lLenSuch=10;
				
			lEndPos=StringFunctions.Len(sText);

			while(true)
			{			
				// Characters are collected into sDummy until the closing "$"; "Contact" in the
				// example above.
				sCh=StringFunctions.Mid(sText, lPos+lLenSuch, 1);

				if(sCh=="$")
				{
					break;
				}

				lLenSuch=lLenSuch+1;
				// Bounds the scan by the text length, so a token with no closing "$" cannot loop
				// forever.
				if(lLenSuch>lEndPos)
				{
					break;
				}
				
				sDummy=sDummy+sCh;
			}

			// An empty page name leaves sLinkURL empty, so the token is simply removed.
			if(sDummy.bIsNotNullOrEmpty())
			{
				// An unknown page name yields PageID 0, and that 0 is what Links.gsGetPageLink
				// receives.
				int lPageID=DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PageID", "tdWPPageNames", "PageName="+DataTools.gsStr2Sql(sDummy),  0);
				sLinkURL=Links.gsGetPageLink(oPortalInfo, lPageID);					
			}

			sText=StringFunctions.Replace(sText, "http://$PageLink,"+sDummy+"$", sLinkURL);
			sText=StringFunctions.Replace(sText, "$PageLink,"+sDummy+"$", sLinkURL);


			// Recurses only when another token is found after the position of the one just
			// handled.
			i=StringFunctions.InStr(-1, sText, "$PageLink,", false);

			if(i>lPos)
				return gsReplacePageLinks(oPortalInfo, sText);
			else
				return sText;
		}

		/// <summary>
		/// Delegates document link placeholders to DocDocumentsT.gsFillDocuments with fixed flags.
		/// </summary>
		public static string gsReplaceDocLinks(PortalInfo oPortalInfo, string sText)
		{
			return DocDocumentsT.gsFillDocuments(oPortalInfo.oClientInfo, sText, false, true, "", true);
		}

		/// <summary>
		/// Fills login and portal-parameter placeholders in an SQL clause. Language and $WPParam
		/// values are formatted as SQL literals, while $Login_EMail$ is inserted as plain text, so
		/// the clause must quote it.
		/// </summary>
		public static string gsReplaceWPParams(PortalInfo oPortalInfo, string sClause)
		{
			// The language ID is quoted via gsStr2Sql, so "$LanguageID$" must stand unquoted in
			// the clause.
			sClause=StringFunctions.Replace(sClause, "$LanguageID$", DataTools.gsStr2Sql(oPortalInfo.sLanguage));

			// A representative or customer ID of 0 is written as -1. Address, contact, supplier
			// and employee IDs are written as they are, 0 included.
			int lValue=oPortalInfo.oLogInInfo.lRepresentativeID;
			if(lValue==0) lValue=-1;
			sClause=StringFunctions.Replace(sClause, "$Login_RepresentativeID$", lValue);

			lValue=oPortalInfo.oLogInInfo.lCustomerID;
			if(lValue==0) lValue=-1;
			sClause=StringFunctions.Replace(sClause, "$Login_CustomerID$", lValue);

			lValue=oPortalInfo.oLogInInfo.lAddressID;
			sClause=StringFunctions.Replace(sClause, "$Login_AddressID$", lValue);

			lValue=oPortalInfo.oLogInInfo.lContactID;
			sClause=StringFunctions.Replace(sClause, "$Login_ContactID$", lValue);

			lValue=oPortalInfo.oLogInInfo.lSupplierID;
			sClause=StringFunctions.Replace(sClause, "$Login_SupplierID$", lValue);

			lValue=oPortalInfo.oLogInInfo.lEmployeeID;
			sClause=StringFunctions.Replace(sClause, "$Login_EmployeeID$", lValue);

            // The e-mail is looked up only when the placeholder occurs. The contact's address
            // comes first, then the address record's, and a guest or a user with neither gets "".
            if (StringFunctions.InStr(-1, sClause, "$Login_EMail$", false) > 0)
            {
                string sEMailAddress = "";

                if (oPortalInfo.oLogInInfo.bLoggedIn)
                {
                    if (oPortalInfo.oLogInInfo.lContactID != 0)
                        sEMailAddress = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "EMail", "tdContacts", "ContactID=" + oPortalInfo.oLogInInfo.lContactID.ToString(), "");

                    if (sEMailAddress.bIsNullOrEmpty() && oPortalInfo.oLogInInfo.lAddressID != 0)
                        sEMailAddress = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "EMail", "tdAddresses", "AddressID=" + oPortalInfo.oLogInInfo.lAddressID.ToString(), "");
                }

                sClause = StringFunctions.Replace(sClause, "$Login_EMail$", sEMailAddress);
            }

			int i;
			int lPos;
			int lEndPos;
			string sDummy="";
			string sCh;
			int lLenSuch;
			string sParam="";

			// "$WPParam,Name$" tokens are parsed the same way as page links, with the 9-character
			// prefix as starting offset.
			lPos=StringFunctions.InStr(-1, sClause, "$WPParam,", false);

			if(lPos==0) return sClause;

			lLenSuch=9;			
			lEndPos=StringFunctions.Len(sClause);

			while(true)
			{			
				sCh=StringFunctions.Mid(sClause, lPos+lLenSuch, 1);

				if(sCh=="$")
				{
					break;
				}

				lLenSuch=lLenSuch+1;
				if(lLenSuch>lEndPos)
				{
					break;
				}
				
				sDummy=sDummy+sCh;
			}

			if(sDummy.bIsNotNullOrEmpty())
			{						
				
				// The value comes from gsGetWebPortalParam, that is session cache, login value or
				// client value. ParamDataType in tdWPParams decides how it is written, with "-1"
				// when the parameter has no row.
				sParam=gsGetWebPortalParam(oPortalInfo, sDummy);	

				int lParamType=DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "ParamDataType", "tdWPParams", "ParamName="+sDummy.gs2Sql(),  "-1"));

				switch (lParamType)
				{
					// No type info: the raw value goes in unquoted, and an empty value becomes "0"
					// so a comparison such as "ID=$WPParam,X$" stays valid SQL.
					case -1:	//no info		
						if(sParam.bIsNullOrEmpty())						
							sParam="0";
						break;
					// Integer: the value is passed through glCInt and written as a number.
					case 0: //Integer					
						sParam=Convert.ToString(DataTypeFunctions.glCInt(sParam));
						break;
					// Text: quoted as an SQL string literal.
					case 1: //Text					
						sParam=DataTools.gsStr2Sql(sParam);
						break;
					// Date and DateTime: a parseable value becomes an SQL date literal, and
					// anything else becomes a quoted empty string. Type numbers outside 0 to 3
					// leave the raw value.
					case 2: //Date					
						if(DataTypeFunctions.gbDate(sParam))
							sParam=DataTools.gsDate2Sql(DataTypeFunctions.gdtCDate(sParam));
						else
							sParam=DataTools.gsStr2Sql("");
						break;
					case 3: //DateTime					
						if(DataTypeFunctions.gbDate(sParam))
							sParam=DataTools.gsDateTime2Sql(DataTypeFunctions.gdtCDate(sParam));
						else
							sParam=DataTools.gsStr2Sql("");
						break;
				}
			}

			// All occurrences of this parameter name are replaced at once. The recursion below
			// then moves on to the next name.
			sClause=StringFunctions.Replace(sClause, "$WPParam,"+sDummy+"$", sParam);
			

			i=StringFunctions.InStr(-1, sClause, "$WPParam,", false);
			if(i>lPos)
				return gsReplaceWPParams(oPortalInfo, sClause);
			else
				return sClause;
		}

		/// <summary>
		/// Encrypts a parameter string with the "WebPortalParams" key and strips the
		/// "&lt;wfXML&gt;" wrapper so the result can travel as a bare value. gsGetDecryptedParams
		/// and gReadEncryptedParams add the wrapper back before decrypting.
		/// </summary>
		public static string gsGetEncryptedParams(PortalInfo oPortalInfo, string sParams)
		{
			string sCryptParams=XmlFunctions.gsXMLEncrypt(sParams, "WebPortalParams");
			sCryptParams=StringFunctions.Replace(sCryptParams, "<wfXML>", "", true);
			sCryptParams=StringFunctions.Replace(sCryptParams, "</wfXML>", "", true);
			
			return sCryptParams;


		}

		/// <summary>
		/// Inverse of gsGetEncryptedParams: the wrapper is added again because gsXMLDecrypt expects
		/// it.
		/// </summary>
		public static string gsGetDecryptedParams(PortalInfo oPortalInfo, string sParams)
		{			
			string sEncryptedParams=XmlFunctions.gsXMLDecrypt("<wfXML>"+sParams+"</wfXML>", "WebPortalParams");			
			return sEncryptedParams;
		}

        /// <summary>
        /// Decrypts order preview parameters with their own key string. The wrapper handling
        /// matches the other decrypt helpers.
        /// </summary>
        public static string gsDecryptOrderPreviewParams(string sParams)
        {
            string sEncryptedParams = XmlFunctions.gsXMLDecrypt("<wfXML>" + sParams + "</wfXML>", "<ORDER_PREVIEW_PARAMS_KEY>");
            return sEncryptedParams;
        }

        /// <summary>
        /// Uses the same key string as gsGetURLLoginParam, which makes this the reader for the
        /// tokens that method produces.
        /// </summary>
        public static string gsDecryptURLLoginParams(string sParams)
        {
            string sEncryptedParams = XmlFunctions.gsXMLDecrypt("<wfXML>" + sParams + "</wfXML>", "<URL_LOGIN_PARAMS_KEY>");
            return sEncryptedParams;
        }       

        /// <summary>
        /// Builds a random string of the given length from the character set below, using a
        /// cryptographic RandomNumberGenerator. Length 0 gives an empty string, and a negative
        /// length makes the array allocation throw.
        /// </summary>
        public static string gsGetRandomPasswordString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijaklmoopqrstuvw0123456789!_-;:.,'#*+§$%&/()=?";

            char[] arrChars = new char[length];
            using (RandomNumberGenerator oRandom = RandomNumberGenerator.Create())
            {
                byte[] arrBytes = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    oRandom.GetBytes(arrBytes);
                    // Each character takes 4 fresh random bytes read as an unsigned 32-bit number;
                    // that number modulo the set length picks the index.
                    arrChars[i] = chars[(int)(BitConverter.ToUInt32(arrBytes, 0) % (uint)chars.Length)];
                }
            }
            return new string(arrChars);
        }

		/// <summary>
		/// Returns the stored URL login hash of a contact, or of the address when no contact ID is
		/// given, and creates and stores one on first use.
		/// </summary>
		public static string gsGetOrCreateURLLoginHash(ClientInfo oClientInfo, int lAddressID, int lContactID)
        {
            string sPortalURLLoginHash = string.Empty;
            string sTableName=string.Empty;
            string sWhere=string.Empty;

            // A positive contact ID selects the tdContacts row and ignores the address ID.
            if (lContactID > 0)
            {
                sTableName = "tdContacts";
                sWhere = "ContactID="+lContactID.ToString();
            }
            else
            {
                sTableName = "tdAddresses";
                sWhere = "AddressID=" + lAddressID.ToString();
            }

            sPortalURLLoginHash = DataMethods.gsGetDBValue(oClientInfo, "PortalURLLoginHash", sTableName, sWhere, "");

            if (string.IsNullOrWhiteSpace(sPortalURLLoginHash))
            {
				HashAlgorithm oAlg = new SHA256Managed();
                // The hash input is a 20-character random string from gsGetRandomPasswordString,
                // so every new hash differs.
                byte[] oHash = System.Text.Encoding.UTF8.GetBytes(gsGetRandomPasswordString(20));

				byte[] hash = oAlg.ComputeHash(oHash);
				// A SHA-256 digest is 32 bytes, which Base64 writes as 44 characters, well inside
				// the 128 kept by Left below.
				sPortalURLLoginHash = Convert.ToBase64String(hash);

                //So werden durch das speichern mit " die Semikolons ersetzt.
                sPortalURLLoginHash = sPortalURLLoginHash.Replace(';', ',');

				// Only a blank stored hash leads to this update, so an existing hash is never
				// replaced here.
				DataMethods2.glDBUpdate(oClientInfo, sTableName, "PortalURLLoginHash="+StringFunctions.Left(sPortalURLLoginHash, 128).gs2Sql(), sWhere);
            }

            return sPortalURLLoginHash;
        }

        /// <summary>
        /// Builds an encrypted URL login token holding portal ID, creation ticks, expiry ticks, a
        /// fixed marker, address ID, contact ID, login hash, CMS login and CMS password, all joined
        /// by ";".
        /// </summary>
        public static string gsGetURLLoginParam(ClientInfo oClientInfo, int lAddressID, int lContactID, int lPortalID, string sCMSLogin = "", string sCMSPassword = "")
        {
            //Erklärung der Werte
            //lPortalID;TimeStampToNow;ExpireTimestamp;AddressID;ContactID;HashValue
            string sParam = string.Empty;
            string sEncryptedParams = string.Empty;

            //Flag setzen für automatische Anmeldung für Link-Login hier nur notwendig wenn kein Login-Usertype eingetragen ist
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SetPortalLoginByURLFlag", false, 0, 0))
            {
                // With the general property "SetPortalLoginByURLFlag" set, the contact (or else
                // the address) is flagged with AllowPortalURLLogin=-1 before the token is built.
                if (lContactID > 0)
                    DataMethods2.glDBUpdate(oClientInfo, "tdContacts", "AllowPortalURLLogin=-1", "ContactID=" + lContactID.ToString());
                else if (lAddressID > 0)
                    DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "AllowPortalURLLogin=-1", "AddressID=" + lAddressID.ToString());
            }

            //Wenn kein unbegrenzter Login
            string sHashValue = string.Empty;

            // The hash is fetched or created only when no CMS login is passed; with a CMS login
            // that field stays empty.
            if (string.IsNullOrEmpty(sCMSLogin))
                sHashValue = gsGetOrCreateURLLoginHash(oClientInfo, lAddressID, lContactID);

            string sTicks = string.Empty;
            // The expiry field is always 100 years from now, written as DateTime ticks like the
            // creation field.
            sTicks = (DateTime.Now.AddYears(100).Ticks).ToString();

            //Kann beliebig verändert werden, solange der Trenner passt
            sParam = lPortalID.ToString()
                + ";"
                + DateTime.Now.Ticks.ToString() //Ticks jetzt
                + ";"
                + sTicks //Ablaufdatum
                + ";a1f!a12_;" //Trenner mind. 6 Zeichen
                + lAddressID.ToString()
                + ";"
                + lContactID.ToString()
                + ";"
                + sHashValue
                + ";"
                + sCMSLogin
                + ";"
                + sCMSPassword;

            // Encrypted with the same key string that gsDecryptURLLoginParams uses, then stripped
            // of the wrapper tags.
            sEncryptedParams = XmlFunctions.gsXMLEncrypt(sParam, "<URL_LOGIN_PARAMS_KEY>");
            sEncryptedParams = sEncryptedParams.Replace("<wfXML>", string.Empty).Replace("</wfXML>", string.Empty);

            return sEncryptedParams;
		}

		/// <summary>
		/// Maps the portal language ID to a two-letter code. "D", "E" and "F" are fixed; other IDs
		/// take the first two letters of CultureName in tdUserLanguages, e.g. "it-IT" gives "it".
		/// An ID without a culture name comes back unchanged.
		/// </summary>
		public static string gsGetPortalLanguageAlpha2(PortalInfo oPortalInfo)
		{
			//Alpha 2 Sprachenformat holen (z.B. "de", "fr")

			string sPortalLangID = oPortalInfo.sLanguage;
			string sLangAlpha2 = sPortalLangID;

			//Beispielhaft Basissprachen 
			if (sLangAlpha2 == "D")
				sLangAlpha2 = "de";
			else if (sLangAlpha2 == "E")
				sLangAlpha2 = "en";
			else if (sLangAlpha2 == "F")
				sLangAlpha2 = "fr";
			else
			{
				string sCultureName = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo,"CultureName","tdUserLanguages","LanguageID=" + sPortalLangID.gs2Sql());

				if (sCultureName.bIsNotNullOrEmpty())	
					sLangAlpha2 = sCultureName.Left(2);
			}

			return sLangAlpha2;
		}

		/// <summary>
		/// Returns the value of one name in an "a=1&amp;b=2" string, or "" when absent. Names match
		/// exactly and case-sensitively, and for "a=b=c" the value is "b", the part up to the next
		/// "=".
		/// </summary>
		public static string gsGetParamValue(PortalInfo oPortalInfo, string sParams, string sParam)
		{
			string sRetval="";

			//ArrParams sind separiert mit &
			string[] arrParams = StringFunctions.Split(sParams, "&");
			string[] arrParam;
			int lBoundParams = BasicFunctions.UBound(arrParams);
			for (int i = 0; i <= lBoundParams; i++)
			{
				arrParam = StringFunctions.Split(arrParams[i], "=");
				// Pairs without "=" have only one element and are skipped.
				if (BasicFunctions.UBound(arrParam) > 0)
				{
					if (sParam == arrParam[0])
						return arrParam[1];
				}
			}

			return sRetval;
		}



		/// <summary>
		/// Decrypts portal parameters and stores each name/value pair in both parameter stores, so
		/// later gsGetWebPortalParam and glGetWebPortalParam calls see them.
		/// </summary>
		public static void gReadEncryptedParams(PortalInfo oPortalInfo, string sParams)
		{
			string sEncryptedParams=XmlFunctions.gsXMLDecrypt("<wfXML>"+sParams+"</wfXML>", "WebPortalParams");
			
			
			string[] arrParams = StringFunctions.Split(sEncryptedParams, "&");
			string[] arrParam;
			string sParam;
			string sValue;
			int lBoundParams = BasicFunctions.UBound(arrParams);
			for (int i = 0; i <= lBoundParams; i++)
			{
				// Names and values are trimmed, and entries without "=" are ignored.
				arrParam = StringFunctions.Split(arrParams[i], "=");
				if (BasicFunctions.UBound(arrParam) > 0)
				{
					sParam = StringFunctions.Trim(arrParam[0]);
					sValue = StringFunctions.Trim(arrParam[1]);

					//Ab in den Cache
					DynamicObject oDyn=new DynamicObject();
					oDyn.set_Prop("PortalInfo", oPortalInfo);
					oDyn.set_Prop("Param", sParam);
					oDyn.set_Prop("Value", sValue);

					// Handlers of Webportal/ReadEncryptedParams may rewrite "Param" and "Value".
					// The values read back afterwards are the ones stored.
					SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "Webportal", "ReadEncryptedParams", string.Empty, oDyn);
					//Values die nicht verändert werden wie Normal
					sParam=oDyn.get_sProp("Param", "");
					sValue=oDyn.get_sProp("Value", "");

					// Writes the session cache and client values directly, the same two stores
					// gbSetWebPortalParam writes.
					oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", sParam, sValue);
					ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_" + sParam, sValue);

					//Upsell Hack
					//Wenn es hier einen Value für TEXTID gibt diesen in der aktuellen DetailLogZeile speichern
					//für LatestAccess
					if (sParam == "TextID")
					{
						// A non-zero TextID is also written into the current tdWPLogPos row
						// identified by oPortalInfo.lLogPosID.
						int lTextID = DataTypeFunctions.glCInt(sValue);
						if (lTextID != 0)
						{
							DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLogPos",
								"TextID="+lTextID,
								"LogPosID="+oPortalInfo.lLogPosID);
						}
					}
				}
			}
		}


		/// <summary>
		/// Returns HTML attributes that make an element text editable in place, with leading and
		/// trailing spaces for splicing into a tag. Element 0 or an empty text name returns "",
		/// which leaves the markup unchanged.
		/// </summary>
		public static string gsGetEditorialEditorCmd(PortalInfo moPortalInfo, int lElementID, string sTextName,bool bLongText) 
		{
			if (lElementID == 0||string.IsNullOrEmpty(sTextName))
				return "";

			// IsTextLong carries "-1" for true and "0" for false, and TextLanguageID is the
			// current portal language.
			string EditorCmd = " contenteditable=true WPElementID=\"" + lElementID.ToString() +
					"\" TextdName=\"" + sTextName +
					"\" IsTextLong=\"" + (bLongText ? "-1" : "0") +
					"\" TextLanguageID=\"" + moPortalInfo.sLanguage +
					"\" ";
			
			return EditorCmd;
		}

		//Für Wenn Content aus Portalbeiträgen kommt
		public static string gsGetEditorialEditorCmd(PortalInfo moPortalInfo, int lTextID, string sWPTextField) 
		{
			// Text ID 0 falls back to the "TextID" portal parameter, which gReadEncryptedParams
			// fills from URL parameters.
			if (lTextID == 0) 				
				lTextID = glGetWebPortalParam(moPortalInfo, "TextID");				
				
			// The field name is lowercased and looked up in the string "textshort textlong
			// textheader textauthor"; with no match or no text ID the result is "".
			if(lTextID==0 || !"textshort textlong textheader textauthor".Contains(sWPTextField.ToLower()))
				return "";

			string EditorCmd = " contenteditable=\"true\" WPTextID=\"" + lTextID.ToString() +
					"\" WPTextFieldName=\"" + sWPTextField +
					"\" WPTextLanguageID=\"" + moPortalInfo.sLanguage +
					"\" ";
			
			return EditorCmd;
		}

		/// <summary>
		/// Reads an integer portal parameter: session cache first, then a login-derived value, then
		/// the stored client value. Whatever was found, 0 included, is written back to the session
		/// cache.
		/// </summary>
		public static int glGetWebPortalParam(PortalInfo oPortalInfo, string sParam)
		{		

			int nVal = oPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "PageParams", sParam, 0);			

			// 0 counts as missing, so a parameter whose value really is 0 goes through the slower
			// lookups on every call.
			if(nVal==0)
			{
				// When the session cache has no value for a login name, the login info wins over a
				// stored client value; null means no such name or not logged in.
				string sSpecialVal=Toolfunctions.msGetSpecialWebPortalParam(oPortalInfo, sParam);
				if(sSpecialVal!=null)
					nVal=DataTypeFunctions.glCInt(sSpecialVal);
				else
					nVal = ClientValues.glGetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_" + sParam, 0);

				oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", sParam, nVal);
			}

			return nVal;
		}

		/// <summary>
		/// String counterpart of glGetWebPortalParam; an empty string counts as missing.
		/// </summary>
		public static string gsGetWebPortalParam(PortalInfo oPortalInfo, string sParam)
		{		
			string sVal=			
				oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "PageParams", sParam, "");

			if(sVal.bIsNullOrEmpty())
			{
				sVal=Toolfunctions.msGetSpecialWebPortalParam(oPortalInfo, sParam);

				if(sVal==null)
					sVal=ClientValues.gsGetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_" + sParam, "");

				oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", sParam, sVal);
			}
			return sVal;
		}

		/// <summary>
		/// Maps the "Login_*" names to fields of the login info. It returns null for any other name
		/// and for guests, and callers treat null as "look further".
		/// </summary>
		private static string msGetSpecialWebPortalParam(PortalInfo oPortalInfo, string sParam)
		{		
			switch(sParam)
			{
				case "Login_AddressID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lAddressID.ToString();
					break;
				case "Login_ContactID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lContactID.ToString();
					break;		
				case "Login_CustomerID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lCustomerID.ToString();
					break;
				case "Login_EmployeeID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lEmployeeID.ToString();
					break;
				case "Login_ProspectID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lProspectID.ToString();
					break;
				case "Login_RepresentativeID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lRepresentativeID.ToString();
					break;
				case "Login_SupplierID":
					if(oPortalInfo.oLogInInfo.bLoggedIn) return oPortalInfo.oLogInInfo.lSupplierID.ToString();
					break;
			}
			return null;
		}

		/// <summary>
		/// Writes the value to both the session cache and the client values, which keeps the two
		/// stores in step.
		/// </summary>
		public static bool gbSetWebPortalParam(PortalInfo oPortalInfo, string sParam, int lValue)
		{
			oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", sParam, lValue);

			ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_" + sParam,  lValue);
			return true;
		}

		public static bool gbSetWebPortalParam(PortalInfo oPortalInfo, string sParam, string sValue)
		{
			oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", sParam, sValue);

			ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_" + sParam,  sValue);
			return true;
		}
		

		/// <summary>
		/// Shortcut with page 0 for conditions that do not depend on a page.
		/// </summary>
		public static bool gbCheckShowCondition(PortalInfo oPortalInfo, int lConditionID, int lElementID)
		{
			return Toolfunctions.gbCheckShowCondition(oPortalInfo, lConditionID, lElementID, 0);
		}

		/// <summary>
		/// Shortcut with a new, empty event object.
		/// </summary>
		public static bool gbCheckShowCondition(PortalInfo oPortalInfo, int lConditionID, int lElementID, int lPageID)
		{
			return Toolfunctions.gbCheckShowCondition(oPortalInfo, lConditionID, lElementID, lPageID,new DynamicObject());
		}


		/// <summary>
		/// Evaluates a show condition for an element. Built-in IDs are 3 (logged in), 4 (not logged
		/// in), 29 (logged in with contact) and 30 (logged in without contact); every other ID
		/// starts as false.
		/// </summary>
		public static bool gbCheckShowCondition(PortalInfo oPortalInfo, int lConditionID, int lElementID, int lPageID, DynamicObject oDyn)
		{
			bool bShow = false;
			
			switch (lConditionID)
			{
				case 3:		//Condition1Logged
					bShow = oPortalInfo.oLogInInfo.bLoggedIn;
					break;
				case 4:		//Condition1NotLogged
					bShow = !oPortalInfo.oLogInInfo.bLoggedIn;
					break;
				case 29:		// Condition1ContactLogged
					if (oPortalInfo.oLogInInfo.bLoggedIn && oPortalInfo.oLogInInfo.lContactID != 0)
						bShow = true;
					break;
                case 30:        // Condition1NoContactLogged
                    if (oPortalInfo.oLogInInfo.bLoggedIn && oPortalInfo.oLogInInfo.lContactID == 0)
                        bShow = true;
                    break;
			}

			// The caller's oDyn is reused, so its own properties reach the handlers along with
			// portal info, condition, element, page and the default result.
			oDyn.set_Prop("PortalInfo", oPortalInfo);
			oDyn.set_Prop("ConditionID", lConditionID);
			oDyn.set_Prop("ElementID", lElementID);
			oDyn.set_Prop("PageID", lPageID);
			oDyn.set_Prop("Show", bShow);

			// Handlers of WebPortal/CheckShowCondition can overwrite "Show", and their value is
			// returned.
			SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "CheckShowCondition", "", oDyn);   

			return oDyn.get_bProp("Show", false);	
		}

		/// <summary>
		/// Turns the header include list into script and stylesheet tags, one per line. A null list
		/// gives "".
		/// </summary>
		public static string gsWPPortalHeaderIncludes(PortalInfo oPortalInfo)
		{
			if(oPortalInfo.mColHeaderScriptIncludes==null)
				return "";
			else
			{									
				FastString sIncludes = new FastString();

				foreach(string sInclude in oPortalInfo.mColHeaderScriptIncludes)
				{
					// Empty entries are skipped. An entry starting with "/web/" in any case gets
					// sWebPageRoot in front.
					if(sInclude.bIsNotNullOrEmpty())
					{
						string sInc=sInclude;
						//Relative Pfade mit WebServerRoot
						if(StringFunctions.LCase(sInclude.Left(5))=="/web/") sInc=oPortalInfo.oClientInfo.sWebPageRoot+sInc;
						
						// The type is judged by Contains, ".js" first, so a path containing both
						// ".js" and ".css" becomes a script tag. Paths with neither are dropped.
						if(sInc.Contains(".js"))
							sIncludes.bAppend("<script type=\"text/javascript\" src=\""+sInc+"\" ></script>" + StringFunctions.vbCrLf());
						else if(sInc.Contains(".css"))
							sIncludes.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\""+sInc+"\" />" + StringFunctions.vbCrLf());
					}
				}

				return sIncludes.sString;
			}
		}

		
		/// <summary>
		/// Same tag building as gsWPPortalHeaderIncludes, for the includes placed at the end of the
		/// body.
		/// </summary>
		public static string gsWPPortalBodyEndIncludes(PortalInfo oPortalInfo)
		{
			if(oPortalInfo.mColBodyEndScriptIncudes==null)
				return "";
			else
			{									
				FastString sIncludes = new FastString();

				foreach(string sInclude in oPortalInfo.mColBodyEndScriptIncudes)
				{
					if(sInclude.bIsNotNullOrEmpty())
					{
						string sInc=sInclude;
						//Relative Pfade mit WebServerRoot
						if(StringFunctions.LCase(sInclude.Left(5))=="/web/") sInc=oPortalInfo.oClientInfo.sWebPageRoot+sInc;

						if(sInc.Contains(".js"))
							sIncludes.bAppend("<script type=\"text/javascript\" src=\""+sInc+"\" ></script>" + StringFunctions.vbCrLf());
						else if(sInc.Contains(".css"))
							sIncludes.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\""+sInc+"\" />" + StringFunctions.vbCrLf());
					}
				}

				return sIncludes.sString;
			}
		}

		/// <summary>
		/// The info text is kept as the portal parameter "GeneralInfoText" in both stores;
		/// gsGetInfoText reads it back.
		/// </summary>
		public static bool gbSetInfoText(PortalInfo oPortalInfo, string sText)
		{
			gbSetWebPortalParam(oPortalInfo, "GeneralInfoText", sText);
			return true;
		}
		
		public static string gsGetInfoText(PortalInfo oPortalInfo)
		{
			return gsGetWebPortalParam(oPortalInfo, "GeneralInfoText");
		}

		/// <summary>
		/// Adds a result row to tdWPLogResults for the current log. It returns false without a log
		/// (lLogID 0), without a description, or when the insert reports 0 affected rows.
		/// </summary>
		public static bool gbSaveLogResult(PortalInfo oPortalInfo, string sResultDesc, int lEntityID=0, int lRecordID=0, string sResultInfoText="")
		{
			//Wenn kein Log vorhanden => nicht weitermachen
			if(oPortalInfo.lLogID==0)
				return false;

			//Wenn kein Resultat vorhanden => nicht weitermachen
			if(string.IsNullOrEmpty(sResultDesc))
				return false;


			string sFields;
			string sData;
			// EntryID comes from RecordID.glGetNextRecordID for this table.
			int lEntryID=RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdWPLogResults");

			sFields="EntryID, LogID, ResultDate, ResultDesc, RecordID, EntityID, ResultInfoText";			
			sData=lEntryID.ToString()+",";
            sData=sData+oPortalInfo.lLogID.ToString()+",";
			sData=sData+DataTools.gsDateTime2Sql(DateTime.Now)+",";
			sData=sData+sResultDesc.gs2Sql()+",";
			sData=sData+lRecordID.ToString()+",";
			sData=sData+lEntityID.ToString()+",";
			sData=sData+sResultInfoText.gs2Sql();

			// String values go through gs2Sql and the date through gsDateTime2Sql, so every value
			// is already an SQL literal.
			if(DataMethods2.glDBExecute(oPortalInfo.oClientInfo, "INSERT INTO tdWPLogResults ("+sFields+") VALUES ("+sData+")")==0)
				return false;
            else
				return true;

		}

		/// <summary>
		/// Logs a search with portal, language, login address, contact and log ID. The text is cut
		/// to 255 characters first, and the return value reports whether the insert affected a row.
		/// </summary>
		public static bool gbCreateSearchLog(PortalInfo oPortalInfo, string sSearchText, wfEnumPortalSearchType lSearchType)
		{
            sSearchText = StringFunctions.Left(sSearchText, 255);

			string sFields;
			string sData;

			sFields="EntryID, PortalID, SearchDate, SearchText, SearchType, LanguageID, AddressID, ContactID, LogID";
			sData=RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdWPSearchLog") +",";
			sData=sData+oPortalInfo.lPortalID.ToString()+",";
            sData=sData + DateTime.Now.gs2Sql(true) + ",";
			sData=sData+sSearchText.gs2Sql()+",";
			sData=sData+((int)lSearchType)+",";
			sData=sData+oPortalInfo.sLanguage.gs2Sql()+",";
			sData=sData+oPortalInfo.oLogInInfo.lAddressID+",";
			sData=sData+oPortalInfo.oLogInInfo.lContactID+",";
			sData=sData+oPortalInfo.lLogID;

			if(DataMethods2.glDBExecute(oPortalInfo.oClientInfo, "INSERT INTO tdWPSearchLog ("+sFields+") VALUES ("+sData+")")==0)
				return false;
			else
				return true;


		}

		/// <summary>
		/// Builds a key "{DataSourceName}_{item parameter value}", e.g. "Products_17". A data
		/// source without an item parameter name gives "Products_".
		/// </summary>
		public static string gsGetCurrentDataSourceAndRecordID(PortalInfo oPortalInfo, string sParentListDataSourceName)
		{
			string sRetval;			
			string sWebPortalParam="0";

			sRetval=sParentListDataSourceName;
			sWebPortalParam=DataSourceFunctions.gsGetItemParamName(oPortalInfo, sParentListDataSourceName);
			
			if(sWebPortalParam.bIsNotNullOrEmpty()) sWebPortalParam=Toolfunctions.gsGetWebPortalParam(oPortalInfo, sWebPortalParam);

			return sRetval+"_"+sWebPortalParam;
		}

		/// <summary>
		/// Returns the data source name of a list's parent list, or "" without a parent.
		/// ParentListID comes from the cached element properties when caching is on, and from
		/// tdWPElementProperties otherwise.
		/// </summary>
		public static string gsGetParentListDataSourceName(PortalInfo oPortalInfo, int lListID)
		{			
			//ID der Parentliste holen
			int lParentListID=0;

			if(oPortalInfo.oClientInfo.oGlobalMemoryCache.bUseCache() && oPortalInfo.bUseGlobalCache && !oPortalInfo.bInEditMode)
			{
				DynamicObject oProps = CacheTools.goGetElementProprtiesCache(oPortalInfo, lListID);
				lParentListID=oProps.get_lProp("ParentListID");
			}
			else			
				lParentListID=DataMethods.glGetDBValueCache(oPortalInfo.oClientInfo, "PropertyValue", "tdWPElementProperties", "ElementID="+lListID.ToString()+" AND PropertyName='ParentListID'", 0);

			// Only the parent lookup goes through this table; the parent's DatasourceName is
			// always read here.
			if(lParentListID>0)
				return  DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "PropertyValue", "tdWPElementProperties", "ElementID="+lParentListID.ToString()+" AND PropertyName='DatasourceName'", "");
			else
				return string.Empty;			
		}

		/// <summary>
		/// Uses the current portal language.
		/// </summary>
		public static string gsGetDocumentAltText(PortalInfo oPortalInfo, int lDocumentID)
		{
			return Toolfunctions.gsGetDocumentAltText( oPortalInfo,  lDocumentID, oPortalInfo.sLanguage);
		}

		/// <summary>
		/// Does not force an alt text, so "" may be returned.
		/// </summary>
		public static string gsGetDocumentAltText(PortalInfo oPortalInfo, int lDocumentID, string sLanguageID)
		{
			return Toolfunctions.gsGetDocumentAltText( oPortalInfo,  lDocumentID, sLanguageID, false);
		}

		public static string gsGetDocumentAltText(PortalInfo oPortalInfo, int lDocumentID, string sLanguageID, bool bFoceAltText)
		{
			return Toolfunctions.gsGetDocumentAltText( oPortalInfo,  lDocumentID, sLanguageID, bFoceAltText, string.Empty);
		}

		/// <summary>
		/// Reads the document's alt text for the language. When it is empty and bFoceAltText is
		/// set, sDocumentDesc is used, or else DocumentDesc from tdDocuments. The result is
		/// HTML-encoded for use in an attribute.
		/// </summary>
		public static string gsGetDocumentAltText(PortalInfo oPortalInfo, int lDocumentID, string sLanguageID, bool bFoceAltText, string sDocumentDesc)
		{
			string sAltText = string.Empty;	

			QueryParams oParams = new QueryParams();
			oParams.AddParam("DocumentID", lDocumentID);
			oParams.AddParam("LanguageID", sLanguageID);

			// oParams carries both DocumentID and LanguageID; the DocumentDesc query below reuses
			// it and only refers to @DocumentID.
			sAltText = DataMethods.gsGetDBValuePQ(oPortalInfo.oClientInfo, "AltText", "tdWPDocumentAltTexts", "LanguageID=@LanguageID AND DocumentID=@DocumentID", oParams);

			if(string.IsNullOrEmpty(sAltText) & bFoceAltText)
			{	
				if(string.IsNullOrEmpty(sDocumentDesc))
					sDocumentDesc = DataMethods.gsGetDBValuePQ(oPortalInfo.oClientInfo, "DocumentDesc", "tdDocuments", "DocumentID=@DocumentID", oParams);

                sAltText = sDocumentDesc;
            }
            return HttpUtility.HtmlEncode(sAltText);
		}

		/// <summary>
		/// Stores every uploaded file of the request as a document and returns the new document IDs
		/// joined by ",", or "" when none was stored. Files that fail a check are skipped without
		/// an error.
		/// </summary>
		public static string gsUploadFormularDocuments(PortalInfo oPortalInfo, int lReferenceType = 0, int lReferenceID = 0)
		{
			string sDocIDs=string.Empty;

			if(oPortalInfo.oRequest.Files.Count>0)
			{	
                byte[] arrDocumentBuffer=null;
					
				int lDocLen;
				int lPrivateDocumentID=0;
				string sDocPath;
				int lDocumentID;
				int lDocType;
				string sDocTypeIIS;
				int lTopicID=0;
				string sGroup=string.Empty;
				string sPermissionGroup=string.Empty;

				// The caller's reference values are kept so each file starts from them again after
				// a "CartPos" field has changed them for an earlier file.
				int lReferenceTypeTemp=lReferenceType;
				int lReferenceIDTemp=lReferenceID;

				for(int i=0; i<=oPortalInfo.oRequest.Files.Count-1;i++)
				{
					string sFileName=oPortalInfo.oRequest.Files[i].FileName;
					sDocPath=sFileName;

					string sContentType=oPortalInfo.oRequest.Files[i].ContentType;
					lDocLen=DataTypeFunctions.glCInt(oPortalInfo.oRequest.Files[i].InputStream.Length);

                    // File inputs left empty (no name and no content) are skipped.
                    if (string.IsNullOrEmpty(sFileName) && lDocLen==0)
						continue;

					string sTypeField=oPortalInfo.oRequest.Files.GetKey(i);

					// The form field name is split on "_": part 1 is the form element whose
					// properties apply, part 2 the document group, parts 3 and 4 an optional
					// "CartPos" reference. "Upload_42_Invoices_CartPos_7" gives element 42, group
					// "Invoices", reference type 50 and ID 7.
					string[] sTypeFieldItems=sTypeField.Split('_');		
					//ElementID
					if(sTypeFieldItems.Length>1)
						lTopicID=DataTypeFunctions.glCInt(sTypeFieldItems[1]);

					//Gruppe
					if(sTypeFieldItems.Length>2)
						sGroup=sTypeFieldItems[2];
					else
						sGroup=string.Empty;

					// Group names cannot contain "_" in the field name, so "$wfUnderscore$" stands
					// for it and is turned back here.
					if(!string.IsNullOrEmpty(sGroup))
					{
						if(sGroup.Contains("$wfUnderscore$"))
							sGroup=sGroup.Replace("$wfUnderscore$", "_");
					}

					//#BP-194
					//Weitere Übergabewert für ein Dokument "Einkaufswagenposition" für die Zuordnung eines Dokuments zu einer Einkaufswagenposition
					//Aktuell wird dies für das HTML-Formular-Element DokUploudSuffix_ unterstützt
					if (sTypeFieldItems.Length > 4)
					{
						if (sTypeFieldItems[3] == "CartPos")
						{
							lReferenceType = 50;
							lReferenceID = DataTypeFunctions.glCInt(sTypeFieldItems[4]);
						}
						else
						{
							lReferenceID = lReferenceIDTemp;
							lReferenceType = lReferenceTypeTemp;
						}
					}
					else
					{
						lReferenceID = lReferenceIDTemp;
						lReferenceType = lReferenceTypeTemp;
					}


					
					lDocType=DocDocumentsT.glGetDocType(oPortalInfo.oClientInfo, sContentType, sFileName);

					sDocTypeIIS=DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DocumentTypeDescIIS", "tsDocumentTypes", "DocumentTypeID="+lDocType.ToString());

					// Unknown document types (0 or below) are kept as -1 only when the element's
					// "AcceptUnknown" property is true; otherwise the file is skipped.
					if(lDocType<=0)
					{
						if(DataTypeFunctions.gbCBool(gsGetElementProperty(oPortalInfo.oClientInfo, lTopicID, "AcceptUnknown")))						
							lDocType=-1;
						else
							continue;
					}
					

					//Die Akzeptierten Dateiendungen prüfen
					string sAccept = gsGetElementProperty(oPortalInfo.oClientInfo, lTopicID, "Accept").ToLower();
					// The "Accept" property lists extensions separated by commas or spaces and is
					// padded with spaces. ".pdf,.docx" becomes " .pdf .docx ", and "scan.PDF"
					// passes because both sides are lowercased. With an Accept list, files without
					// an extension are skipped.
					if(!string.IsNullOrWhiteSpace(sAccept))
					{
						//Akzeptierte Dateiendungen anhängen für Checks
						sAccept=$" {sAccept.Replace(",", " ")} ";
						
						string[] sFile=sFileName.Split('.');
						//Keine Dateiendung vorhanden ignoriren
						if(sFile.Length<2)
							continue;

						string sFileExtension=$".{sFile[sFile.Length-1]}";						
						
						if(!sAccept.Contains(sFileExtension.ToLower()))						
							continue;
					}


					bool bPublicDocument = DataTypeFunctions.gbCBool(gsGetElementProperty(oPortalInfo.oClientInfo, lTopicID, "PublicDocument"));

					arrDocumentBuffer=new Byte[lDocLen-1+1];
					// The whole stream is read into a buffer of the stream's length, which private
					// storage needs as bytes.
					oPortalInfo.oRequest.Files[i].InputStream.Read(arrDocumentBuffer, 0, lDocLen);

					// Private documents are stored as binary through DocStorage; public ones are
					// written as files into the database's document folder.
					if(!bPublicDocument)
					{
						//Private Dokumente
						DynamicObject oProps;
						oProps=new DynamicObject();
						oProps.set_Prop("oBuffer", arrDocumentBuffer);
						oProps.set_Prop("sFileName", sFileName);
						oProps.set_Prop("lDocumentReferenceTypes", lReferenceType);
						oProps.set_Prop("lDocumentReferenceID", lReferenceID);
						oProps.set_Prop("sDocumentGroup", sGroup);
						
						//Den Dokumenteninhalt aus dem Property-Bag holen, da das
						//vor dem Speichern in der Datenbank vorgenommene Anpassungen landen
						SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "Webportal", "UploadPrivatDocument", string.Empty, oProps);
						
						// Handlers of Webportal/UploadPrivatDocument may replace buffer, file
						// name, group and reference, and these read-back values are the ones used
						// from here on.
						arrDocumentBuffer=(byte[])oProps.get_oProp("oBuffer");
						sFileName=oProps.get_sProp("sFileName");
						sGroup=oProps.get_sProp("sDocumentGroup");
						lReferenceType=oProps.get_lProp("lDocumentReferenceTypes");
						lReferenceID=oProps.get_lProp("lDocumentReferenceID");

						lPrivateDocumentID=DocStorage.glStoreBinary(oPortalInfo.oClientInfo, arrDocumentBuffer, "");

						// A storage ID of 0 or less means the binary was not stored, and the file
						// is skipped.
						if(lPrivateDocumentID<=0)
							continue;
					}
					else
					{			
						// Path.GetFileName drops any directory part the browser sent with the
						// name.
						sFileName=Path.GetFileName(sFileName);
						if(string.IsNullOrEmpty(sFileName))
							continue;

						string sDocFolder=oPortalInfo.oClientInfo.sDocPath+"\\"+oPortalInfo.oClientInfo.oClientProperties.get_sCurrentDatabase(true);
						sDocPath=sDocFolder+"\\"+sFileName;

						FileInfo oFile=new FileInfo(sDocPath);
						int i2=1;
						string sNewFileName=string.Empty;
						// Name clashes get a counter before the extension: "report.pdf" becomes
						// "report (2).pdf", then "report (3).pdf", up to " (500)". If that name is
						// still taken, the file is skipped.
						while(oFile.Exists && i2 < 500) //Sicherer Abbruch zur Sicherheit gegen Endlosschleife
						{
							i2++;
							sNewFileName=sFileName.Substring(0,sFileName.Length-oFile.Extension.Length)+" ("+i2+")"+oFile.Extension;
							sDocPath=oPortalInfo.oClientInfo.sDocPath+"\\"+oPortalInfo.oClientInfo.oClientProperties.get_sCurrentDatabase(true)+"\\"+sNewFileName;
							oFile=new FileInfo(sDocPath);
						}

						if(oFile.Exists)
							continue;

						// The final path must resolve inside the document folder; otherwise the
						// file is skipped.
						if(!mbIsInsideFolder(sDocFolder, sDocPath))
							continue;

						if(!string.IsNullOrEmpty(sNewFileName))
							sFileName=sNewFileName;

						oPortalInfo.oRequest.Files[i].SaveAs(sDocPath);
					
					}			
					
					// lPrivateDocumentID is 0 for public files and the DocStorage ID for private
					// ones. A result of 0 or less skips the rest for this file.
					lDocumentID=DocDocumentsT.glAddDocument(oPortalInfo.oClientInfo, sFileName, sFileName, sDocTypeIIS, ref lDocType,lReferenceType,lReferenceID, true, lPrivateDocumentID, false, 0);


					if (lDocumentID <= 0)
						continue;

					if (string.IsNullOrEmpty(sDocIDs))
						sDocIDs = lDocumentID.ToString();
					else
						sDocIDs = sDocIDs + "," + lDocumentID.ToString();

					string sRelationSQL=string.Empty;

					// Private documents are tied to the uploader's address and contact, which the
					// owner check in gbCheckRights reads, unless the element sets
					// "NoUserRelation". A group is set for both kinds.
					if(!bPublicDocument)
					{
						if(!DataTypeFunctions.gbCBool(gsGetElementProperty(oPortalInfo.oClientInfo, lTopicID, "NoUserRelation")))
						{
							sRelationSQL="PortalAdressID = "+oPortalInfo.oLogInInfo.lAddressID.ToString()+", PortalContactID = "+oPortalInfo.oLogInInfo.lContactID.ToString();
						}
					}

					if(!string.IsNullOrEmpty(sGroup))
					{	
						if(!string.IsNullOrEmpty(sRelationSQL))
							sRelationSQL+=", ";
						
						sRelationSQL=sRelationSQL+"DocumentGroup = "+DataTools.gsStr2Sql(sGroup);
					}

					if(!string.IsNullOrWhiteSpace(sRelationSQL)) DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdDocuments", sRelationSQL, "DocumentID="+lDocumentID.ToString());

					// Read approvals for entity 6000 come from "DocPermissionUser" with flag 0 and
					// "DocPermissionGroup" with flag -1. Public documents get none.
					if(!bPublicDocument)
					{
						//DocPermission Properties holen
						sPermissionGroup=gsGetElementProperty(oPortalInfo.oClientInfo, lTopicID, "DocPermissionUser");
						if(!string.IsNullOrEmpty(sPermissionGroup))
							ItemApprovals.gbSetItemApproval(oPortalInfo.oClientInfo, 6000, lDocumentID, wfEnumPermissions.wfPermissionRead, sPermissionGroup, 0);

						sPermissionGroup=gsGetElementProperty(oPortalInfo.oClientInfo, lTopicID, "DocPermissionGroup");							
						if(!string.IsNullOrEmpty(sPermissionGroup))
							ItemApprovals.gbSetItemApproval(oPortalInfo.oClientInfo, 6000, lDocumentID, wfEnumPermissions.wfPermissionRead, sPermissionGroup, -1);
					}

					//Upload Eventhandler
					DynamicObject oEventObj=new DynamicObject();

					oEventObj.set_Prop("DocumentID", lDocumentID);
					oEventObj.set_Prop("PublicDocument", bPublicDocument);
					oEventObj.set_Prop("PrivateDocumentID", lPrivateDocumentID);
					oEventObj.set_Prop("FormUploadElementID", lTopicID);
					oEventObj.set_Prop("PortalInfo", oPortalInfo);

					// The after event gets the document, whether it is public, the private storage
					// ID, the form element and the portal info.
					SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo,   "WebPortalToolFunctions", "UploadFormularDocument", "", oEventObj);
				}
			}

			return sDocIDs;
		}

		/// <summary>
		/// True when sPath resolves inside sFolder. GetFullPath resolves "..", so
		/// "C:\Docs\DB1\..\x.pdf" against "C:\Docs\DB1" gives false. The appended separator keeps
		/// "C:\Docs\DB10\x" from matching "C:\Docs\DB1". The comparison ignores case.
		/// </summary>
		private static bool mbIsInsideFolder(string sFolder, string sPath)
		{
			string sBase=Path.GetFullPath(sFolder).TrimEnd('\\', '/')+Path.DirectorySeparatorChar;
			return Path.GetFullPath(sPath).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Builds an iCalendar REQUEST for a CRM event, stores it as a private document
		/// "calendar.ics", converts that to a system document and returns its ID. It returns 0 when
		/// the event does not exist.
		/// </summary>
		public static int glGetCRMEventICSDocument(PortalInfo oPortalInfo, int lCRMEventID, string sEMailTo, string sOrganizerName, string sOrganizerEMail)
		{
			int lRetval=0;

			Recordset rsEvent=DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*","tdCRMEvents", "CRMEventID="+lCRMEventID.ToString(), "");

			if(rsEvent.EOF) return lRetval;

			// The UID is derived from the event ID, so repeated invitations for one event share
			// it.
			string sUID="crmeventid_"+lCRMEventID.ToString();

			// Start and end are converted to UTC. The event name is passed twice and the city
			// once, and the organizer is then set explicitly on the first calendar event.
			VCalendar oVCal=new VCalendar(oPortalInfo.oClientInfo, sUID, sOrganizerName, sEMailTo,  rsEvent["CRMEventDate"].dtValue.ToUniversalTime(), rsEvent["CRMEventDateTo"].dtValue.ToUniversalTime(),
				rsEvent["CRMEventNAme"].sValue, rsEvent["CRMEventNAme"].sValue, rsEvent["CRMEventCity"].sValue);
		
			oVCal.CalendarEvents[0].Organizer.FullName=sOrganizerName;
			oVCal.CalendarEvents[0].Organizer.Email=sOrganizerEMail;

			FastString sContent=new FastString();
		
			sContent.bAppend(oVCal.ToString(VCalendarHelper.wfMethod.REQUEST));						

			lRetval=DocumentTools.glStr2PrivateDocument(oPortalInfo.oClientInfo, "calendar.ics", sContent, "calendar.ics");				

			DocDocumentsT.gbConvert2SysDoc(oPortalInfo.oClientInfo, lRetval);

			return lRetval;
		}

		/// <summary>
		/// Returns the portal language from the client value "WP_Language", else
		/// "WP_DefaultLanguage", else "".
		/// </summary>
		public static string gsGetPortalInfoLanguage(ClientInfo oClientInfo)
		{
			string sLanguageID= ClientValues.gsGetClientValue(oClientInfo, "WP_Language", "");

			if (sLanguageID.bIsNotNullOrEmpty())
				return sLanguageID;

			//Portal hat keine Sprache eingestellt (Desktop Portaleinstellungen, general)
			//Es gibt noch eine rudimentäre Einstellung der Sprache über die OriJumpBack-Items
			sLanguageID = ClientValues.gsGetClientValue(oClientInfo, "WP_DefaultLanguage", "");

			return sLanguageID;
		}

		/// <summary>
		/// Checks a reCAPTCHA v2 answer. A handler of WebPortal/gbValidateReCaptchaV2 may decide
		/// through "Result"; otherwise a configured key requires a response that the verify service
		/// accepts.
		/// </summary>
		public static bool gbValidateReCaptchaV2(PortalInfo oPortalInfo, string sAPIKey,  string sCaptchaResponse)
		{
			//Benutzerdefinierte Prüfung
			DynamicObject oDyn = new DynamicObject();
			oDyn.set_Prop("PortalInfo", oPortalInfo);

			SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "gbValidateReCaptchaV2", string.Empty, oDyn);

			if (oDyn.bPropExists("Result"))
				return oDyn.get_bProp("Result", false);
			else  //Standardlogik
			{
				if (!string.IsNullOrWhiteSpace(sAPIKey))
				{
					bool bError = false;

					if (string.IsNullOrWhiteSpace(sCaptchaResponse))
						bError = true;
					else
						bError = !gbValidateReCaptchaV2Response(sAPIKey, sCaptchaResponse, oPortalInfo);

					// An empty response or a rejected one adds a translated error in the portal
					// language and returns false.
					if (bError)
					{
						oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Die Prüfung des Captchas ist leider fehlgeschlagen. Bitte versuchen Sie es erneut!", oPortalInfo.sLanguage));
						return false;
					}
				}
				else if (!string.IsNullOrWhiteSpace(sCaptchaResponse))
				{
					//API Key im Element Fehlt											
					if (oPortalInfo.bInEditMode)
					{
						//Kein API Key => Fehlermeldung in Debug
						oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "{Es wurde ein google reCaptcha V2 Value-String gefunden aber im Formular-Element wurde kein reCaptcha-API-Key angegeben.}"));
						return false;
					}
				}

				// Reached without a key: an answer without a key fails only in edit mode, and a
				// form without both key and answer passes.
				return true;
			}		
		}

		/// <summary>
		/// Overload without portal info, so a final failure is not logged.
		/// </summary>
		public static bool gbValidateReCaptchaV2Response(string sAPIKey, string sCaptchaResponse)
        {
			return gbValidateReCaptchaV2Response(sAPIKey, sCaptchaResponse, null);
        }

		public static bool gbValidateReCaptchaV2Response(string sAPIKey, string sCaptchaResponse, PortalInfo oPortalInfo)
		{
			return gbValidateReCaptchaV2Response(sAPIKey, sCaptchaResponse, oPortalInfo, 0);
		}

		/// <summary>
		/// Sends secret and response to the reCAPTCHA verify endpoint as query parameters and reads
		/// "success" from the JSON reply. Only the string "false" (any case) rejects the answer.
		/// </summary>
		public static bool gbValidateReCaptchaV2Response(string sAPIKey, string sCaptchaResponse, PortalInfo oPortalInfo, int lRetryCount)
		{
			try
			{
				// SecurityProtocol is process-wide, so this assignment affects every later request
				// made through ServicePointManager in the process.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				
				System.Net.WebRequest request = System.Net.WebRequest.Create("https://www.google.com/recaptcha/api/siteverify?secret="+sAPIKey+"&response=" + sCaptchaResponse);

				System.Net.WebResponse response = request.GetResponse();

				using (Stream stream = response.GetResponseStream())
				{
					System.IO.StreamReader reader = new System.IO.StreamReader(stream);
					string sResponseContent = reader.ReadToEnd();

					JObject googleReply = JObject.Parse(sResponseContent);
					// A reply without "success" gives null, and ToLower then throws, which leads
					// into the retry path below.
					string success = (string) googleReply["success"];

					//Mehr infos zu den Rückgabewerte 
					//https://developers.google.com/recaptcha/docs/verify
					//bsp. { "success" : false, "error-codes" : [ "invalid-input-response", "invalid-input-secret" ]}
					if (success.ToLower() == "false")
						return false;
				}
			}
			catch (Exception ex)
			{
				//3 Versuche beim Google-Server ein ReCaptcha zu prüfen
                if (lRetryCount < 2)
                {
					// Any exception retries with lRetryCount raised by one, so at most three
					// attempts are made in all; the last failure is logged when portal info exists
					// and returns false.
					lRetryCount += 1;
					return gbValidateReCaptchaV2Response(sAPIKey, sCaptchaResponse, oPortalInfo, lRetryCount);
                }

				//InternalServer-Error !!!
				if (oPortalInfo != null)
				{
					oPortalInfo.oClientInfo.LogSysEvent("Webportal: Server Fehler beim Validieren der Google ReCaptcha V2 Response: " + StringFunctions.vbCrLf() + ex.Message);
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// Records a sales contact for an address and contact. The text defaults to the translated
		/// newsletter-unsubscribe text, "$1" in it becomes sEMail, and it is cut to 100 characters.
		/// </summary>
		public static bool gbCreateSalesContact(PortalInfo oPortalInfo, int lAddressID, int lContactID, string sEMail, string sContactDesc, int lSalesContactType, int lSalesContactTopic, int lSalesContactResult)
        {
            if (sContactDesc.bIsNullOrEmpty())
                sContactDesc = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo,  "Newsletter-Abmeldung", oPortalInfo.sLanguage);

            sContactDesc =  StringFunctions.Left(StringFunctions.Replace(sContactDesc, "$1", sEMail, true), 100);

            string sSQL;

            int lNewContactID = RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdSalesContacts");

            sSQL = "INSERT INTO tdSalesContacts(ContactID, AddressID, ContactDate, ContactType, ContactTopic, ContactDesc, UserName, ContactPartner, ContactResult, CreationDate, CreationUser) " +
				" VALUES (" + lNewContactID.ToString() + ", " + lAddressID.ToString() + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + lSalesContactType.ToString() + ", " + lSalesContactTopic.ToString() + ", " + DataTools.gsStr2Sql(sContactDesc) + ", " + DataTools.gsStr2Sql(oPortalInfo.oClientInfo.oClientProperties.sCurrentUser) + ", " + lContactID.ToString() + ", " + lSalesContactResult.ToString() + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + DataTools.gsStr2Sql(oPortalInfo.oClientInfo.oClientProperties.sCurrentUser) + ")";
           
            // The result of the insert is not checked, so true is returned even when no row was
            // written.
            DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL);
            return true;
        }
	
		/// <summary>
		/// Returns one page setting as a string. With caching on it comes from the cached page
		/// parameters when present there; otherwise it is the column of that name in the page's
		/// tdWPPages row, or "" when the page does not exist.
		/// </summary>
		public static string gsGetPageSetting(PortalInfo oPortalInfo, int lPageID, string sSettingName)
		{
			Recordset rsPageSettings;

			if (oPortalInfo.oClientInfo.oGlobalMemoryCache.bUseCache() && oPortalInfo.bUseGlobalCache && !oPortalInfo.bInEditMode)
			{
				DynamicObject oParams = CacheTools.goGetPageParamsCache(oPortalInfo, lPageID);
				if (oParams.bPropExists(sSettingName))
					return oParams.get_sProp(sSettingName);
			}


			rsPageSettings=DataMethods.grsGetDBRecordsetCachePQ(oPortalInfo.oClientInfo, "*","tdWPPages", "PageID=@PageID", new QueryParams("PageID", lPageID) , "");					
			

			if (!rsPageSettings.EOF)
				return Convert.ToString(rsPageSettings[sSettingName].sValue);
			else
				return string.Empty;
		}

		/// <summary>
		/// Integer form of gsGetPageSetting via glCInt.
		/// </summary>
		public static int glGetPageSetting(PortalInfo oPortalInfo, int lPageID, string sSettingName)
		{
			return DataTypeFunctions.glCInt(gsGetPageSetting(oPortalInfo, lPageID, sSettingName));
		}

		public static bool gbGetPageSetting(PortalInfo oPortalInfo, int lPageID, string sSettingName)
		{
			return DataTypeFunctions.gbCBool(gsGetPageSetting(oPortalInfo, lPageID, sSettingName));
		}

		public static decimal gcGetPageSetting(PortalInfo oPortalInfo, int lPageID, string sSettingName)
		{
			return DataTypeFunctions.gcCCur(gsGetPageSetting(oPortalInfo, lPageID, sSettingName));
		}

		/// <summary>
		/// Overload without cookie categories.
		/// </summary>
		public static bool gbSaveCookiePolicy(PortalInfo oPortalInfo, int lCookiePolicy)
		{
			return Toolfunctions.gbSaveCookiePolicy(oPortalInfo, lCookiePolicy, string.Empty);
		}

		/// <summary>
		/// Stores the visitor's cookie choice in a one-year HttpOnly cookie per portal, logs it
		/// with remote address and a new GUID, and updates the portal info. It does nothing and
		/// returns true when the portal uses no cookies.
		/// </summary>
		public static bool gbSaveCookiePolicy(PortalInfo oPortalInfo, int lCookiePolicy, string sCookieCategories)
		{
			//wenn kein Cookie verwendet wird nicht weitermachen
			if (oPortalInfo.bUseCookies == false)
				return true;

			// The remote address is cut to 128 characters before going into the log row.
			string sRemoteIP = StringFunctions.Left(oPortalInfo.oRequest.ServerVariables["REMOTE_ADDR"],128);

			//Eindeutige Referenz des Browsers für diese Webportal-Version erstellen
			string sCookieGUID = Guid.NewGuid().ToString();

			// The cookie name includes the portal ID, so each portal keeps its own choice; the
			// GUID ties the cookie to its log row.
			HttpCookie oCookieMainBan=new HttpCookie("wfPortalCookiePolicy_"+oPortalInfo.lPortalID.ToString());
			oCookieMainBan["wfID"] = sCookieGUID;
			oCookieMainBan["wfPolicy"] = lCookiePolicy.ToString();
			oCookieMainBan["wfPolicyDetails"] = sCookieCategories;
			oCookieMainBan["wfSetDate"] = System.DateTime.Now.ToString("G");

			oCookieMainBan.Expires=DateTime.Now.AddYears(1);
			oCookieMainBan.HttpOnly = true;

			oPortalInfo.oResponse.Cookies.Add(oCookieMainBan);

			//Eintrag in Logtabelle machen
			string sSQL = "INSERT INTO tdWPCookiePolicies (RemoteIP, CookieGUID, PortalID, CookieSetDate, CookiePolicy, CookiePolicyDetails) " +
				"VALUES (" +
				sRemoteIP.gs2Sql() + "," +
				sCookieGUID.gs2Sql() + "," +
				oPortalInfo.lPortalID.ToString() + ", " +
                DateTime.Now.gs2Sql(true)+ "," +
				lCookiePolicy.ToString() + "," +
				sCookieCategories.gs2Sql() + ")";
                
			// A failed log insert is swallowed, so the cookie is still set and the portal info
			// updated.
			try
			{
				DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL);
			} 
			catch {}

			// The portal info is updated at once, so code running later in the same request sees
			// the new policy without reading the cookie.
			oPortalInfo.lCookiePolicy = (wfCookiePolicy)lCookiePolicy;
			oPortalInfo.sCookiePolicyDetails = sCookieCategories;

			return true;
		}
	
	}
}
