/*
 * Registers demo and cloud customers from form data and drives everything that follows from one
 * registration. A DemoUser is filled from a DlgParams XML block by gbInitFromXML, which keeps
 * unknown elements in the oMember bag, and gsXml serializes it back for table inserts,
 * required-field checks and event handlers. gsAddNewDemoUser validates the data, writes the system
 * account tables, mails credentials and an admin summary, and may create and transfer a prospect
 * and lead on the hosting client. The cloud path (gbStartCloudReg, gbProcessCloudReg) mails
 * orders, calls a registration web service and builds a customer database on a background thread
 * from oMember's package counts.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
namespace dorrador.FrontendApp.ASPRegistration
{
	
	/// <summary>
	/// Holds one registrant's form data in private fields exposed through prefixed properties. The
	/// methods read the fields directly, so a value set through a property and one loaded by
	/// gbInitFromXML behave the same way. String fields start as null until a caller sets or loads
	/// them.
	/// </summary>
	public class DemoUser
	{
		
		/// <summary>
		/// Login name. gsAddNewDemoUser rejects it when empty or shorter than two characters and
		/// checks that it is unused. In SaaS mode it is replaced with the name returned by
		/// Hosting.sCreateUser. gbInitFromXML fills it from the UserLogIn element.
		/// </summary>
		public string sUserID {
			get { return msUserID; }
			set { msUserID = value; }
		}
		private string msUserID;
		
		/// <summary>
		/// Plain-text password. gsAddNewDemoUser generates one when it is empty and stores only a
		/// hash computed together with the user initials in the tables. The plain value goes into
		/// the credential mail and into the gsXml output.
		/// </summary>
		public string sPWD {
			get { return msPWD; }
			set { msPWD = value; }
		}
		private string msPWD;
		
		public string sEmail {
			get { return msEmail; }
			set { msEmail = value; }
		}
		private string msEmail;
		
		public string sFirstName {
			get { return msFirstName; }
			set { msFirstName = value; }
		}
		private string msFirstName;
		
		public string sLastName {
			get { return msLastName; }
			set { msLastName = value; }
		}
		private string msLastName;
		
		public string sStreet {
			get { return msStreet; }
			set { msStreet = value; }
		}
		private string msStreet;
		
		public string sPostalCode {
			get { return msPostalCode; }
			set { msPostalCode = value; }
		}
		private string msPostalCode;
		
		public string sCity {
			get { return msCity; }
			set { msCity = value; }
		}
		private string msCity;
		
		public string sCountry {
			get { return msCountry; }
			set { msCountry = value; }
		}
		private string msCountry;
		
		public bool bNewsletter {
			get { return mbNewsletter; }
			set { mbNewsletter = value; }
		}
		private bool mbNewsletter;
		
		public bool bNewsHTMLFormat {
			get { return mbNewsHTMLFormat; }
			set { mbNewsHTMLFormat = value; }
		}
		private bool mbNewsHTMLFormat;
		
		/// <summary>
		/// Has no property: it is filled only from the SystemPartner element in gbInitFromXML and
		/// written back under the same element name by gsXml.
		/// </summary>
		private string msPartnerInfo;
		
		/// <summary>
		/// gbInitFromXML casts the element's integer text to this enum, so any integer is accepted
		/// even if it matches neither member; gsCreateBody later labels the stored database values
		/// 1 and 2.
		/// </summary>
		public UserInterestTypes lUserInterestType {
			get { return mlUserInterestType; }
			set { mlUserInterestType = value; }
		}
		private UserInterestTypes mlUserInterestType;
		
		private string msUserLanguage;
		
		private string msUserPhone;
		
		private string msWebsite;
		
		/// <summary>
		/// Computed by gsAddNewDemoUser through gsCalcInitials, so any value set beforehand is
		/// overwritten. It is the key for the tsUserDatabases and tsUserEditions rows and an input
		/// to the password hash.
		/// </summary>
		private string msUserInitials;
		
		private string msCompany;
		
		private string msPosition;
		
		private string msWhoPointedTo;
		
		public int lUserIndustrySectorID {
			get { return mlUserIndustrySectorID; }
			set { mlUserIndustrySectorID = value; }
		}
		private int mlUserIndustrySectorID;
		
		public string sUserTitle {
			get { return msUserTitle; }
			set { msUserTitle = value; }
		}
		private string msUserTitle;
		
		public string sUserProfession {
			get { return msUserProfession; }
			set { msUserProfession = value; }
		}
		private string msUserProfession;
		
		/// <summary>
		/// Filled from the PortalID element and used only as the PortalID column of the new
		/// tdAddresses row in mlCreateProspect.
		/// </summary>
		private string msPortalID;
		
		/// <summary>
		/// Client context of the hosting system. gsAddNewDemoUser needs it non-null to create the
		/// prospect, lead and transfer when SaaSDemoUserTransferBusinessLink is -1; when it is
		/// null, the method only logs that it could not switch.
		/// </summary>
		public ClientInfo oClientInfoHosting {
			get { return moClientInfoHosting; }
			set { moClientInfoHosting = value; }
		}
		private ClientInfo moClientInfoHosting;
		
		/// <summary>
		/// Public field, separate from the oClientInfo parameters the methods take. msGetEdition
		/// reads it, and _mRunCreateDB sets it to the cloud client context before calling that
		/// method.
		/// </summary>
		public ClientInfo oClientInfo;
		
		/// <summary>
		/// The numeric values match the UserInterestType codes that gsCreateBody translates into
		/// labels (1 and 2); -1 there means no value was stored.
		/// </summary>
		public enum UserInterestTypes
		{
			mlUser = 1,
			mlPartner = 2
        }

		public string sWhoPointedTo {
			get { return msWhoPointedTo; }
			set { msWhoPointedTo = value; }
		}
		
		public string sPosition {
			get { return msPosition; }
			set { msPosition = value; }
		}
		
		public string sCompany {
			get { return msCompany; }
			set { msCompany = value; }
		}
		
		/// <summary>
		/// Property bag created on first access. It collects DlgParams elements that have no
		/// dedicated field and is appended to the gsXml output. It also carries the cloud order
		/// data used by the cloud methods: Count21 to Count27, UserAbo, UserCount, UserReferrer and
		/// the bank fields.
		/// </summary>
		public DynamicObject oMember {
			get {
				if (moDynamic == null) {
					moDynamic = new DynamicObject();
				}
				return moDynamic;
			}
		}
		private DynamicObject moDynamic;
		
		public string sUserInitials {
			get { return msUserInitials; }
			set { msUserInitials = value; }
		}
		
		public string sUserLanguage {
			get { return msUserLanguage; }
			set { msUserLanguage = value; }
		}
		
		public string sWebsite {
			get { return msWebsite; }
			set { msWebsite = value; }
		}
		
		public string sUserPhone {
			get { return msUserPhone; }
			set { msUserPhone = value; }
		}
		/// <summary>
		/// Convenience overloads: the lead description override defaults to empty, and e-mail
		/// addresses are not allowed as user names.
		/// </summary>
		public string gsAddNewDemoUser(ClientInfo oClientInfo, bool bSendConfirmationEmail)
		{
			return gsAddNewDemoUser(oClientInfo, bSendConfirmationEmail, "");
		}
		public string gsAddNewDemoUser(ClientInfo oClientInfo, bool bSendConfirmationEmail, string sLeadDescOverride)
		{
			return gsAddNewDemoUser(oClientInfo, bSendConfirmationEmail, sLeadDescOverride, false);
		}
		/// <summary>
		/// Returns "OK" on success. Otherwise it returns a translated validation message, an event
		/// error ID, an insert-expression error, a hosting result starting with ERROR, or an
		/// exception message, so callers must compare against "OK". Writes happen in the order
		/// tsUsers, tsUserDatabases, tsUserAccountData, tsUserEditions, and this method does not
		/// delete rows it already wrote when it returns early.
		/// </summary>
		public string gsAddNewDemoUser(ClientInfo oClientInfo, bool bSendConfirmationEmail, string sLeadDescOverride, bool bAllowEMailAsUsername)
		{
			string sDatabase;
			string sErp;
			string sQuery;
			string sBody;
			string sSubject;
			// Fixed at 1 in this method. The credential mail therefore uses the test wording, and
			// the tsUserEditions insert branch below always runs when no row exists.
			int lUserType = 1;
			string sInsertError = "";
			// Program based events
			string sErrorID = "";
			try {
				DynamicObject oDyn = new DynamicObject();
				oDyn.set_Prop("DemoUser", this);
				// The password is generated before the before-event so that handlers receiving
				// this object through the DemoUser property see the final value. An empty sPWD is
				// replaced by the result of BasicFunctions.gsCreatePassword(6).
				if (msPWD.bIsNullOrEmpty())
					msPWD = BasicFunctions.gsCreatePassword(6);
				// A handler can veto the registration. Its error ID is recorded in
				// oClientInfo.oErrors and returned before any validation or database write.
				if (!(SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DemoUser", "AddNewDemoUser", "", oDyn, ref sErrorID))) {
					oClientInfo.oErrors.bAdd(0, sErrorID, "", wfEnumErrorTypes.wfErrorTypeError, 0);
					return sErrorID;
				}
				// Validation failures return the translated message instead of throwing, and
				// nothing has been written yet at this point.
				if (msUserID.bIsNullOrEmpty())
					return Dictionary.gsTranslate(oClientInfo, "Sie haben keinen Benutzernamen angeben!");
				if (msUserID.Length < 2)
					return Dictionary.gsTranslate(oClientInfo, "Der Benutzernamen muss mindestens 2 Zeichen lang sein!");
				// Bei der SaaS-Lösung werden auch E-Mail Adressen als Benutzername unterstützt - daher nicht die normale Check-Funktion verwenden
				if (!(bAllowEMailAsUsername)) {
					if (BasicFunctions.gbCheckFormat("KEY", msUserID) == false)
						return Dictionary.gsTranslate(oClientInfo, "Bitte verwenden Sie im Benutzernamen keine Sonderzeichen");
				}
				bool bSaaS;
				// The SaaSStoreUserInside setting decides where uniqueness is checked: on the
				// hosting side via Hosting.bCheckUserName, or in the local tsUsers table. The same
				// flag later makes the method pass the new tsUsers row to Hosting.sCreateUser.
				bSaaS = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSStoreUserInside'", false, wfEnumDataSources.wfDataSourceSystem);
				if (bSaaS) {
					if (Hosting.bCheckUserName(oClientInfo, msUserID) == false)
						return Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie einen anderen Benutzernamen!");
				}
				else {
					if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsUsers", "UserName=" + DataTools.gsStr2Sql(msUserID), wfEnumDataSources.wfDataSourceSystem) == true)
						return Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie einen anderen Benutzernamen!");
				}
				if (msUserLanguage.bIsNullOrEmpty())
					return Dictionary.gsTranslate(oClientInfo, "Sie müssen eine Sprache auswählen!");
				if (msEmail.bIsNullOrEmpty())
					return Dictionary.gsTranslate(oClientInfo, "Sie haben keine E-Mailadresse angegeben!");
				if (BasicFunctions.gbCheckEmailAdress(msEmail) == false)
					return Dictionary.gsTranslate(oClientInfo, "Sie haben keine gültige E-Mailadresse angegeben!");
				// With both names given, the initials come from their first letters; otherwise
				// they come from the first two characters of the login. For example, first name
				// "anna" and last name "berg" give "AB" plus the next free three-digit number,
				// such as AB001.
				if (msFirstName.bIsNotNullOrEmpty() && msLastName.bIsNotNullOrEmpty()) {
					msUserInitials = gsCalcInitials(oClientInfo, msFirstName, msLastName);
				}
				else {
					msUserInitials = gsCalcInitials(oClientInfo, StringFunctions.Mid(msUserID, 1, 1), StringFunctions.Mid(msUserID, 2, 1));
				}
				sErp = "UserName,UserPWD,UserDesc,UserInitials,UserEMail,UserLanguage,UserNewsletter,UserAddrTitle";
				// The initials must be computed before this line because the password hash is
				// derived from them. The description is cut to 50, the e-mail to 100 and the title
				// to 6 characters, and the newsletter flag is written as an integer.
				sBody = DataTools.gsStr2Sql(msUserID) + "," + DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo, msUserInitials, msPWD)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msFirstName + " " + msLastName, 50)) + "," + DataTools.gsStr2Sql(msUserInitials) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msEmail, 100)) + "," + DataTools.gsStr2Sql(msUserLanguage) + "," + DataTypeFunctions.glCInt(mbNewsletter).ToString() + "," + DataTools.gsStr2Sql(StringFunctions.Left(msUserTitle, 6));
				sQuery = "INSERT INTO tsUsers (" + sErp + ") VALUES (" + sBody + ")";
				DataMethods2.glDBExecute(oClientInfo, sQuery, wfEnumDataSources.wfDataSourceSystem);
				string sNewUserInitials = msUserInitials;
				// The DemoDB_UserAccounts setting names the database the new user is linked to;
				// wfData is used when the setting is absent.
				sDatabase = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='DemoDB_UserAccounts'", "wfData", wfEnumDataSources.wfDataSourceSystem);
				string sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='Email_UserAccounts'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceSystem);
				string sNewEditions = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='UsrAccntDemoEdition'", "CRM511,WWS8191,ECO511,CMS511,MIS511,PPS511,HRM511,POS511,FMS511", wfEnumDataSources.wfDataSourceSystem);
				// The database link is keyed by the generated initials, not by the login name.
				DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsUserDatabases (UserID,DatabaseName) VALUES (" + DataTools.gsStr2Sql(sNewUserInitials) + "," + DataTools.gsStr2Sql(sDatabase) + ")", wfEnumDataSources.wfDataSourceSystem);
				// Company and phone are cut through their properties before gsXml runs, so the
				// tsUserAccountData insert built from that XML gets the shortened values. For
				// example, a 60-character company becomes 50 characters.
				if (StringFunctions.Len(msCompany) > 50)
					sCompany = StringFunctions.Left(sCompany, 50);
				if (StringFunctions.Len(msUserPhone) > 20)
					sUserPhone = StringFunctions.Left(sUserPhone, 20);
				int lUserID;
				// Maps the gsXml elements to columns using the tableUserAccountData.xml definition
				// under the application path. sErp and sBody are passed by reference to receive
				// the column list and values. A non-empty sInsertError aborts with that text,
				// after the tsUsers and tsUserDatabases rows were already written.
				DataTools.gbBuildInsertExpression(gsXml(), oClientInfo.sAppPath + @"\ie50\useraccounts\tableUserAccountData.xml", ref sErp, ref sBody, ref sInsertError, false, -1);
				if (sInsertError.bIsNotNullOrEmpty()) {
					return sInsertError;
				}
				// The new ID is one above the current maximum ID, so an empty table (default 0)
				// yields ID 1.
				lUserID = DataMethods.glGetDBValue(oClientInfo, "MAX(ID)", "tsUserAccountData", "", 0, wfEnumDataSources.wfDataSourceSystem) + 1;
				sQuery = "INSERT INTO tsUserAccountData(ID," + sErp + ") VALUES(" + lUserID + "," + sBody + ")";
				// The following steps run only when the insert returned a positive count: marking
				// the account created, storing the password hash, composing the credential mail
				// and writing the editions row. The admin notification below is sent either way.
				if ((DataMethods2.glDBExecute(oClientInfo, sQuery, wfEnumDataSources.wfDataSourceSystem) > 0)) {
					DataMethods2.glDBUpdate(oClientInfo, "tsUserAccountData", "UserAccountCreated=1", "ID=" + lUserID, wfEnumDataSources.wfDataSourceSystem);
					// Stores the same initials-based hash as in tsUsers. gsCreateBody's admin
					// table looks rows up with UserAccountCreated=1, so the flag set on the line
					// above matters for it.
					DataMethods2.glDBUpdate(oClientInfo, "tsUserAccountData", "UserPwd=" + DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo, msUserInitials, msPWD)), "ID=" + lUserID, wfEnumDataSources.wfDataSourceSystem);
					sSubject = "Ihre Zugangsdaten zur dorrador Demo";
					// The oMember bag and the title field both get a neutral default when empty.
					// The salutation switch and the later mlCreateProspect therefore see a
					// non-empty title.
					if (oMember.get_sProp("UserTitle", "").bIsNullOrEmpty())
						oMember.set_Prop("UserTitle", "Herr/Frau");
					if (msUserTitle.bIsNullOrEmpty())
						msUserTitle = "Herr/Frau";
					// Chooses the greeting by exact title match: "Frau" and "Herr" get gendered
					// forms, and anything else, including the default, gets the neutral form. For
					// example, title "Herr" and last name "Berg" give the translated greeting
					// followed by "Herr Berg".
					switch (msUserTitle) {
						case "Frau":
							sBody = "Sehr geehrte";
							break;
						case "Herr":
							sBody = "Sehr geehrter";
							break;
						default:
							sBody = "Sehr geehrte(r)";
							break;
					}
					sBody = Dictionary.gsTranslate(oClientInfo, sBody) + " " + msUserTitle + " " + sLastName;
					sSubject = Dictionary.gsTranslate(oClientInfo, sSubject);
					if (mbNewsHTMLFormat)
						sBody = sBody + ",<BR>";
					string sDirect;
					// Builds the customer body with mail type 0 and user type 1, with the plain
					// password in it. The mail is sent only when bSendConfirmationEmail is true.
					sDirect = gsCreateBody(oClientInfo, sBody, msUserID, msPWD, lUserType, 0, mbNewsHTMLFormat, "dorrador");
					if (bSendConfirmationEmail)
						gSendMail(oClientInfo, msEmail, sSubject, sDirect, mbNewsHTMLFormat, 0);
					// If no tsUserEditions row exists for the initials, one is inserted with
					// UserType 0 and the edition list from the UsrAccntDemoEdition setting.
					// Otherwise the existing row is updated to the same values.
					if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsUserEditions", "UserName=" + msUserInitials.gs2Sql(), wfEnumDataSources.wfDataSourceSystem) == false) {
						if (lUserType == 1) {
							sErp = "UserName,UserType,Edition";
							sBody = msUserInitials.gs2Sql() + ",0," + sNewEditions.gs2Sql();
							sQuery = "INSERT INTO tsUserEditions (" + sErp + ") VALUES (" + sBody + ")";
							DataMethods2.glDBExecute(oClientInfo, sQuery, wfEnumDataSources.wfDataSourceSystem);
						}
					}
					else {
						sQuery = "UserType=0,Edition=" + sNewEditions.gs2Sql();
						DataMethods2.glDBUpdate(oClientInfo, "tsUserEditions", sQuery, "UserName=" + msUserInitials.gs2Sql(), wfEnumDataSources.wfDataSourceSystem);
					}
				}

				//the same for the admin
				sBody = "Neuer Demo-Benutzer " + sCompany;
				// The admin notification goes out regardless of the tsUserAccountData insert
				// result. With mail type 1, gSendMail uses the registrant's address as sender and
				// the configured account mailbox as recipient, and gsCreateBody produces the HTML
				// data table instead of a greeting.
				sSubject = "Neuer Demo-Benutzer " + sCompany;
				sBody = Dictionary.gsTranslate(oClientInfo, sBody);
				sSubject = Dictionary.gsTranslate(oClientInfo, sSubject);
				string sAdmin;
				sAdmin = gsCreateBody(oClientInfo, sBody, msUserID, msPWD, lUserType, 1, true, "dorrador");
				gSendMail(oClientInfo, msEmail, sSubject, sAdmin, true, 1);
				// Only the exact value -1 triggers prospect, lead and transfer creation here,
				// while bTransferLead accepts any non-zero value of the same setting.
				int lTransferBLink = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSDemoUserTransferBusinessLink"), 0, wfEnumDataSources.wfDataSourceSystem);
				if (lTransferBLink == -1) {
					if (oClientInfoHosting != null) {
						// Runs against the hosting context: the prospect's address ID feeds
						// lCreateLead, whose lead ID feeds bTransferLead. lCreateLead returns 0
						// when a setting is missing, and that 0 is passed on.
						int lAddressID = mlCreateProspect(oClientInfoHosting);
						int lLeadID = lCreateLead(oClientInfoHosting, lAddressID, sLeadDescOverride);
						bTransferLead(oClientInfoHosting, lLeadID);
					} else
						oClientInfo.LogSysEvent("ASPRegistration.gsAddNewDemoUser: can't change to oClientInfoHosting");
				}
				// In SaaS mode the freshly inserted tsUsers row is serialized and handed to
				// Hosting.sCreateUser, and the returned name replaces msUserID. A result starting
				// with ERROR is returned as is, after all local writes and mails.
				if (bSaaS) {
					Recordset rsUser = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUsers", "UserName=" + DataTools.gsStr2Sql(msUserID), "", "", wfEnumDataSources.wfDataSourceSystem);
					string sXmlRecord = "<tsUsers>" + DataTools.gsRecord2Xml(rsUser) + "</tsUsers>";
					msUserID = Hosting.sCreateUser(oClientInfo, sXmlRecord);
					if (StringFunctions.Left(msUserID, 5) == "ERROR")
						return msUserID;
				}
				// The after-event receives the serialized user, not the object. A veto returns its
				// error ID even though all writes and mails are already done.
				oDyn = new DynamicObject();
				oDyn.set_Prop("DemoUserXML", gsXml());
				if (!(SysEvents.gbRaiseAfterEventObject(oClientInfo, "DemoUser", "AddNewDemoUser", "", oDyn, ref sErrorID))) {
					oClientInfo.oErrors.bAdd(0, sErrorID, "", wfEnumErrorTypes.wfErrorTypeError, 0);
					return sErrorID;
				}
				return "OK";
			}
			catch (Exception exc) {
				// Any exception is logged and its message returned as the result string, so
				// callers see it the same way as a validation message.
				oClientInfo.LogSysEvent("ASPRegistration.gsAddNewDemoUser:"+exc.Message);
				return exc.Message;
			}
		}
		
		/// <summary>
		/// Returns false only when the XML does not parse, and the parse error reason is logged.
		/// The document must contain a DlgParams element, whose child elements are walked directly.
		/// A later element with the same name overwrites the value of an earlier one.
		/// </summary>
		public bool gbInitFromXML(ClientInfo oClientInfo, string sXmlValues)
		{
			XmlDocument oDocumentTemplate = new XmlDocument();
			if (oDocumentTemplate.loadXML(sXmlValues) == false) {
				oClientInfo.LogSysEvent(StringFunctions.vbCrLf() + "Demouser:gbInitFromXml " + oDocumentTemplate.parseError.reason + StringFunctions.vbCrLf());
				return false;
			}
			XmlNode oItem;
			oItem = oDocumentTemplate.documentElement.selectSingleNode("//DlgParams");
			string sKey;
			// Each child's element name selects the target field, matched case-sensitively by the
			// switch.
			foreach (XmlNode oNode in oItem.childNodes()) {
				sKey = oNode.nodeName;
				switch (sKey) {
					case "UserLogIn":
						this.msUserID = oNode.text;
						break;
					case "UserPWD":
						this.msPWD = oNode.text;
						break;
					case "UserEmail":
						this.msEmail = oNode.text;
						break;
					case "UserTitle":
						this.msUserTitle = oNode.text;
						break;
					case "UserFirstName":
						this.msFirstName = oNode.text;
						break;
					case "UserLastName":
						this.msLastName = oNode.text;
						break;
					case "UserStreet":
						this.msStreet = oNode.text;
						break;
					case "UserPostalCode":
						this.msPostalCode = oNode.text;
						break;
					case "UserCity":
						this.msCity = oNode.text;
						break;
					case "UserCountry":
						this.msCountry = oNode.text;
						break;
					case "UserTelephone":
						this.msUserPhone = oNode.text;
						break;
					case "UserNewsletter":
						// Flags go through integer conversion first, so "1" means true and "0"
						// means false.
						this.mbNewsletter = DataTypeFunctions.gbCBool(DataTypeFunctions.glCInt(oNode.text));
						break;
					case "UserHTMLFormat":
						this.mbNewsHTMLFormat = DataTypeFunctions.gbCBool(DataTypeFunctions.glCInt(oNode.text));
						break;
					case "SystemPartner":
						this.msPartnerInfo = oNode.text;
						break;
					case "UserLanguage":
						this.msUserLanguage = oNode.text;
						break;
					case "UserInterestType":
						this.mlUserInterestType = ((UserInterestTypes)(DataTypeFunctions.glCInt(oNode.text)));
						break;
					case "UserWebsite":
						this.msWebsite = oNode.text;
						break;
					case "PortalID":
						this.msPortalID = oNode.text;
						break;
					case "UserPosition":
						this.msPosition = oNode.text;
						break;
					case "UserCompany":
						this.msCompany = oNode.text;
						break;
					case "UserWhoPointedTo":
						this.msWhoPointedTo = oNode.text;
						break;
					case "UserIndustrySectorID":
						this.mlUserIndustrySectorID = DataTypeFunctions.glCInt(oNode.text);
						break;
					default:
						// Unknown element names are kept in oMember under their own name. gsXml
						// writes them back out, and the cloud methods read them, for example the
						// CountNN entries or UserReferrer.
						this.oMember.set_Prop(sKey, oNode.text);
						break;
				}
			}
			return true;
	}
	
	/// <summary>
	/// Serializes the user as a tsUserAccountData element, one child per line, with text values
	/// XML-encoded. The output feeds gbBuildInsertExpression, gsCheckRequiredFields and the
	/// after-event, and it ends with every oMember property.
	/// </summary>
	public string gsXml()
	{
		
		FastString sXIndex = new FastString();
		sXIndex.bAppend("<tsUserAccountData>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserLogIn>" + XmlFunctions.gsXMLEncode(msUserID) + "</UserLogIn>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserPWD>" + XmlFunctions.gsXMLEncode(msPWD) + "</UserPWD>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserTitle>" + XmlFunctions.gsXMLEncode(msUserTitle) + "</UserTitle>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserProfession>" + XmlFunctions.gsXMLEncode(msUserProfession) + "</UserProfession>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserFirstName>" + XmlFunctions.gsXMLEncode(msFirstName) + "</UserFirstName>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserLastName>" + XmlFunctions.gsXMLEncode(msLastName) + "</UserLastName>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserCompany>" + XmlFunctions.gsXMLEncode(msCompany) + "</UserCompany>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserStreet>" + XmlFunctions.gsXMLEncode(msStreet) + "</UserStreet>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserPostalCode>" + XmlFunctions.gsXMLEncode(msPostalCode) + "</UserPostalCode>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserCity>" + XmlFunctions.gsXMLEncode(msCity) + "</UserCity>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserCountry>" + XmlFunctions.gsXMLEncode(msCountry) + "</UserCountry>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserTelephone>" + XmlFunctions.gsXMLEncode(msUserPhone) + "</UserTelephone>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserEmail>" + XmlFunctions.gsXMLEncode(msEmail) + "</UserEmail>" + StringFunctions.vbCrLf());
		// Flags are written as integers 0 or 1, and the HTML flag uses the element name
		// UserHTMLMail.
		sXIndex.bAppend("<UserNewsletter>" + DataTypeFunctions.glCInt(mbNewsletter) + "</UserNewsletter>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserHTMLMail>" + DataTypeFunctions.glCInt(mbNewsHTMLFormat) + "</UserHTMLMail>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserLanguage>" + XmlFunctions.gsXMLEncode(msUserLanguage) + "</UserLanguage>" + StringFunctions.vbCrLf());
		// The enum is concatenated directly, so C# writes its member name, such as mlUser for 1.
		// When the value matches no member, for example 0, the plain number is written.
		sXIndex.bAppend("<UserInterestType>" + mlUserInterestType + "</UserInterestType>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<SystemPartner>" + XmlFunctions.gsXMLEncode(msPartnerInfo) + "</SystemPartner>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserWhoPointedTo>" + msWhoPointedTo + "</UserWhoPointedTo>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserWebsite>" + XmlFunctions.gsXMLEncode(msWebsite) + "</UserWebsite>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserPosition>" + XmlFunctions.gsXMLEncode(msPosition) + "</UserPosition>" + StringFunctions.vbCrLf());
		// The creation date is today's date in the short date format of the current thread
		// culture.
		sXIndex.bAppend("<UserCreationDate>" + XmlFunctions.gsXMLEncode(DateTime.Today.ToShortDateString()) + "</UserCreationDate>" + StringFunctions.vbCrLf());
		sXIndex.bAppend("<UserIndustrySectorID>" + mlUserIndustrySectorID + "</UserIndustrySectorID>" + StringFunctions.vbCrLf());
		// Each oMember property becomes an element named after the property, with its value
		// converted by Convert.ToString and encoded. A property name that is not a valid XML
		// element name makes the whole document unparsable for gsCheckRequiredFields.
		foreach (DynamicObjectProperty oProp in oMember)
			sXIndex.bAppend("<" + oProp.sName + ">" + XmlFunctions.gsXMLEncode(Convert.ToString(oProp.vntValue)) + "</" + oProp.sName + ">" + StringFunctions.vbCrLf());
		sXIndex.bAppend("</tsUserAccountData>" + StringFunctions.vbCrLf());
		return sXIndex.sString;
	}
	
	/// <summary>
	/// Returns the 1-based position of the last occurrence of sFind in sVal, or 0 when it is not
	/// found or sVal is null. With bBinaryMode false, both strings are upper-cased first. For
	/// example, "a.b.c" and "." give 3 + 1 = 4.
	/// </summary>
	private int InStrRev(string sVal = "", string sFind = "", bool bBinaryMode = true)
	{
		if (sVal == null)
			return 0;
		if (!(bBinaryMode)) {
			sFind = sFind.ToUpper();
			sVal = sVal.ToUpper();
		}
		return sVal.LastIndexOf(sFind) + 1;
	}
	
	// Berechnung der Initialen des Benutzers aus Vor- und Nachname
	public string gsCalcInitials(ClientInfo oClientInfo, string sFirstName, string sLastName)
	{
		int i;
		string sInitials;
		// Builds the two-letter prefix from the first character of each name, upper-cased. For
		// example, "ute" and "öz" give "UÖ", which the replacements below turn into "UO".
		sInitials = StringFunctions.UCase(StringFunctions.Mid(sFirstName, 1, 1)) + StringFunctions.UCase(StringFunctions.Mid(sLastName, 1, 1));
		//die 3 deutschen Sonderzeichen abfangen
		sInitials = StringFunctions.Replace(sInitials, "Ä", "A", true);
		sInitials = StringFunctions.Replace(sInitials, "Ö", "O", true);
		sInitials = StringFunctions.Replace(sInitials, "Ü", "U", true);
		sInitials = StringFunctions.Replace(sInitials, "ß", "S", true);
		//ein tiefer Strich ist ein Wildcard in SQL und muss maskiert werden
		string sLike;
		sLike = StringFunctions.Replace(sInitials, "_", "[_]", true);
		// Fetches existing initials equal to the prefix plus exactly three more characters, sorted
		// ascending, since each underscore in the pattern matches one character. Four-digit
		// suffixes such as AB1000 are therefore not returned.
		Recordset rsUsers = DataMethods.grsGetDBRecordset(oClientInfo, "UserInitials", "tsUsers", "UserInitials LIKE " + (sLike + "___").gs2Sql(), "", "UserInitials", wfEnumDataSources.wfDataSourceSystem);
		int lOld;
		// need to init to avoid error in net 1.1
		int lNew = 0;
		// Walks the sorted numbers and stops at the first gap after a non-zero number. For
		// example, AB001, AB002, AB004 give lNew 1, then 2, then 2 + 1 < 4 breaks, so the result
		// uses 3. With no rows, lNew stays 0 and the result uses 1. The first row never counts as
		// a gap, so AB002 alone yields 3.
		while (!(rsUsers.EOF)) {
			// extract number from 'WFWOYYY', begin at third character
			lOld = DataTypeFunctions.glCInt(StringFunctions.Mid(rsUsers.get_Fields(0).sValue, 3, StringFunctions.Len(rsUsers.get_Fields(0).sValue)));
			if ((lNew != 0) && (lNew + 1 < lOld)) {
				break;
			}
			lNew = lOld;
			rsUsers.MoveNext();
		}
		// Pads the number to three digits; the loop runs from 0 down to Len - 2. For example, 1
		// has length 1, so lLen is -1 and two zeros are added (AB001); 10 gives lLen 0 and one
		// zero (AB010); 100 gives lLen 1 and no zero (AB100).
		int lLen = StringFunctions.Len(Convert.ToString(lNew + 1)) - 2;
		for (i = 0; (i >= lLen); i += -1) {
			sInitials = sInitials + "0";
		}
		return sInitials + DataTypeFunctions.gsCStr(lNew + 1);
	}
	
	/// <summary>
	/// These two lookups find the tsUsers row by login name or by initials and return an empty
	/// string when none matches.
	/// </summary>
	public string gsGetInitialsByUserName(ClientInfo oClientInfo, string sLogIn)
	{
		return DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserName=" + sLogIn.gs2Sql(), "", wfEnumDataSources.wfDataSourceSystem);
	}
	
	public string gsGetUserNameByInitials(ClientInfo oClientInfo, string sUserIni)
	{
		return DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsUsers", "UserInitials=" + sUserIni.gs2Sql(), "", wfEnumDataSources.wfDataSourceSystem);
	}
	
	/// <summary>
	/// Returns initials derived from the first two characters of the login with the next free
	/// number, followed by six random capital letters, for example AB001 plus six letters. It reads
	/// tsUsers but writes nothing.
	/// </summary>
	public string gsGetPasswordbyLogIn(ClientInfo oClientInfo, string sLogIn)
	{
		int i;
		int j;
		string sPWD;
		sPWD = gsCalcInitials(oClientInfo, StringFunctions.Mid(sLogIn, 1, 1), StringFunctions.Mid(sLogIn, 2, 1)); //bis zu 9'999 Anwender mit den gleichen Anfangsbuchstaben
		
		for (i = 1; (i <= 6); i++) {
			j = mlGetRandomLetterCode();
			sPWD = sPWD + StringFunctions.Chr(j);
		}

		return sPWD;
	}
		
	/// <summary>
	/// Same as gsGetPasswordbyLogIn, but the initials are derived from first and last name.
	/// </summary>
	public string gsGetPasswordbyName(ClientInfo oClientInfo, string sFirstName, string sLastName)
	{
		int i;
		int j;
		string sPWD;
		sPWD = gsCalcInitials(oClientInfo, sFirstName, sLastName);

		for (i = 1; (i <= 6); i++) {
			j = mlGetRandomLetterCode();
			sPWD = sPWD + StringFunctions.Chr(j);
		}

		return sPWD;
	}
	
	/// <summary>
	/// Draws four bytes from the cryptographic generator, reads them as an unsigned integer and
	/// returns 65 + value mod 26. The result is always a code from 'A' (65) to 'Z' (90).
	/// </summary>
	private static int mlGetRandomLetterCode()
	{
		byte[] abValue = new byte[4];
		using (RandomNumberGenerator oRng = RandomNumberGenerator.Create())
			oRng.GetBytes(abValue);
		return 65 + (int)(BitConverter.ToUInt32(abValue, 0) % 26);
	}
	
	
	/// <summary>
	/// Returns "OK" when every comma-separated field name has a non-empty element in the gsXml
	/// output; otherwise it returns the missing names joined by commas. For example,
	/// "UserEmail,UserCity" with no city gives "UserCity". Names are not trimmed. If the XML does
	/// not load, no field is reported and the result is "OK"; an empty list also gives "OK".
	/// </summary>
	public string gsCheckRequiredFields(ClientInfo oClientInfos, string sFieldsCSV)
	{
		
		string sRet;
		sRet = "";
		if (sFieldsCSV.bIsNotNullOrEmpty()) {
			string[] sRequiredFields;
			sRequiredFields = sFieldsCSV.Split(System.Convert.ToChar(","));
			
			
			dorrador.Sys.Xml.XmlDocument oXML;
			oXML = new dorrador.Sys.Xml.XmlDocument();
			if (oXML.loadXML(gsXml())) {
				foreach (string sField in sRequiredFields) {
					XmlNode oNode;
					// Each name is used as an XPath descendant search, so it can match an element
					// anywhere, including an oMember property with that name.
					oNode = oXML.selectSingleNode("//" + sField);
					if ((oNode == null) || (oNode.text.bIsNullOrEmpty())) {
						if (sRet.bIsNotNullOrEmpty())
							sRet += ",";
						sRet += sField;
					}
				}
			}
		}
		if (sRet.bIsNullOrEmpty())
			return "OK";
		else
			return sRet;
	}
	
	/// <summary>
	/// Builds a mail body. lMailType 0 gives the credential message for the registrant; any other
	/// value gives an HTML table of the stored registration for staff. In the plain-text variant,
	/// lUserType 0 selects purchase wording and contract terms, and 1 selects test wording and the
	/// demo notice. An after-event may replace the body; a veto returns its error text instead of a
	/// body.
	/// </summary>
	public string gsCreateBody(ClientInfo oClientInfo, string sTitle, string sLogIn, string sPWD, int lUserType, int lMailType, bool bHTMLMailFormat, string sProdName)
	{
		string sText;
		string sGtc;
		string sWeb;
		string sMiText = "";
		string sServerMail;
		string sBox;
		string sBase;
		sText = "";
		sWeb = SysOptions.get_sWebRootName(false, oClientInfo.sAppName);
		// Nutzungsbedingungen ------
		
		sGtc = "Der Vertrag wird geschlossen mit der dorrador International GmbH, Musterstraße 1," + StringFunctions.vbCrLf() + "12345 Musterstadt, vertreten durch die Geschäftsführer Max Mustermann, Erika Musterfrau. Er kommt zustande, wenn" + StringFunctions.vbCrLf() + "die dorrador International GmbH dem Kunden die Registrierungsbestätigung und das" + StringFunctions.vbCrLf() + "Passwort für den Zugang zugesendet hat." + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Für den Vertrag gelten die Allgemeinen Nutzungsbedingungen der dorrador International GmbH " + StringFunctions.vbCrLf() + "für die Nutzung von ASP-Diensten. Diese enthalten wichtige Informationen, u.a. zu" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "-  den Merkmalen der zu erbringenden Dienstleistungen," + StringFunctions.vbCrLf() + "-  zur Laufzeit des Vertrages und den Kündigungsbedingungen," + StringFunctions.vbCrLf() + "-  zu den Einzelheiten der Zahlung und Erfüllung," + StringFunctions.vbCrLf() + "-  zu den sonstigen Kosten," + StringFunctions.vbCrLf() + "-  zu Gewährleistungsbedingungen" + StringFunctions.vbCrLf() + "-  und Leistungsvorbehalten" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Nehmen Sie die Allgemeinen Nutzungsbedingungen daher bitte unbedingt zur Kenntnis. Sie sind" + StringFunctions.vbCrLf() + "dieser E-Mail als Anlage beigefügt." + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Die Anmeldung können Sie ohne Angabe von Gründen innerhalb von 2 Wochen gegenüber der " + StringFunctions.vbCrLf() + "dorrador International GmbH, Musterstraße 1, 12345 Musterstadt schriftlich" + StringFunctions.vbCrLf() + "widerrufen. Die Frist beginnt, nachdem wir Ihnen die Registrierungsbestätigung zusammen mit" + StringFunctions.vbCrLf() + "weiteren Hinweisen per E-Mail zugesandt haben. Das Widerrufsrecht erlischt, wenn wir mit der" + StringFunctions.vbCrLf() + "Ausführung der Dienstleistungen mit Ihrer Zustimmung vor Ende der Widerrufsfrist begonnen" + StringFunctions.vbCrLf() + "haben oder Sie die Ausführung selbst veranlasst haben.";
		Dictionary.gsTranslate(oClientInfo, sGtc);

		// Staff mails are always HTML, whatever the caller passed.
		if (lMailType != 0)
			bHTMLMailFormat = true;
		
		if (bHTMLMailFormat)
			sText = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"><title>Anmeldebestätigung</title></head><body>";
		if (lMailType == 0) {
			if (bHTMLMailFormat) {
				// The signature block is translated as one unit, so a dictionary entry must match
				// the whole text.
				sBase = "<b>dorrador Support Team</b><br><br>dorrador International GmbH<br>Service && Support<br>Musterstraße 1<br>12345 Musterstadt<br>Internet: <a href='http://www.dorrador.example'>www.dorrador.example</a><br>E-Mail : <a href='mailto:support@dorrador.example'>support@dorrador.example</a> <br>Telefon: +49(0)30 1234 5670<br>Telefax: +49(0)30 1234 56799</font><br><font face='arial' size='1'>(*) nur innerhalb der Geschäftszeiten: Montag-Freitag 9.00-17.00 Uhr</font><br><font face='arial' size='1'><u>Geschäftsführung:</u><br>Max Mustermann, Erika Musterfrau<br>AG Musterstadt - HR B 000000<br>USt-ID: DE 000 000 000<br></font><font size='1' face='arial' color='red'>dorrador.my software</font><br>";
				sBase = Dictionary.gsTranslate(oClientInfo, sBase);
				// The login and the plain password appear in a two-row table inside the HTML body.
				sText = sText + "<font face='arial' size='2'> <br>" + sTitle + "<br>" + Dictionary.gsTranslate(oClientInfo, "jetzt können Sie selbst erleben wie einfach und komfortabel es ist, eine webbasierte Unternehmenssoftware zu nutzen.") + "<BR><BR>" + Dictionary.gsTranslate(oClientInfo, "Loggen Sie sich am Besten sofort mit Ihren nachstehenden Zugangsdaten ein und testen Sie dorrador.") + "<BR><BR>" + Dictionary.gsTranslate(oClientInfo, "Zugang erhalten Sie über den &ldquo;Login Demo&ldquo; Button auf <a href='http://www.dorrador.com'>www.dorrador.com</a> oder direkt über: <a href='http://hosting4.dorrador.com/dorrador'>Demo-Login</a> ") + "<BR><BR>" + Dictionary.gsTranslate(oClientInfo, "Ihre persönlichen Zugangsdaten lauten:") + "</font><BR><BR><Table><tr><td><font face='arial' size='2'>" + Dictionary.gsTranslate(oClientInfo, "Benutzername:") + "</font></TD><td><font face='arial' size='2'>" + sLogIn + "</font></td></tr><tr><td><font face='arial' size='2'>" + Dictionary.gsTranslate(oClientInfo, "Kennwort:") + "</font></td><td><font face='arial' size='2'>" + sPWD + "</font></td></tr></table><BR><HR><i><font face='arial' size='2'>" + Dictionary.gsTranslate(oClientInfo, "Sie benötigen Ihre Zugangskennung um sich im dorrador.Democenter anzumelden. Bitte bewahren Sie diese daher gut auf. Zum Starten der Demo klicken Sie bitte auf der Login-Seite auf 'dorrador.Start' und geben Ihren Benutzernamen und das Kennwort ein! Nach der ersten Anmeldung können Sie Ihr Kennwort verändern. Dazu rufen Sie im Menü 'Programm' den Menüpunkt 'Benutzerdaten' auf.") + "</font> </i><hr><BR><font size='2' face='arial'>" + Dictionary.gsTranslate(oClientInfo, "Bitte beachten Sie, dass unsere Demodatenbank eine reine Testumgebung darstellt und regelmäßig bereinigt wird. Alle individuell erfassten Daten gehen dabei verloren.") + "</font><br><br><font face='arial' size='2'>" + Dictionary.gsTranslate(oClientInfo, "Viel Erfolg mit Ihrem neuen Service wünscht Ihnen Ihr") + "<br><br>" + sBase;
			}
			else {
				sServerMail = "Viel Erfolg mit Ihrem neuen Service wünscht Ihnen Ihr" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "dorrador Support" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "dorrador International GmbH"  + StringFunctions.vbCrLf() + "Musterstraße 1" + StringFunctions.vbCrLf() + "12345 Musterstadt" + StringFunctions.vbCrLf() + "Internet: www.dorrador.example" + StringFunctions.vbCrLf() + "E-Mail: support@dorrador.example" + StringFunctions.vbCrLf() + "Telefon: +49(0)30 1234 5670" + StringFunctions.vbCrLf() + "Telefax: +49(0)30 1234 56799" + StringFunctions.vbCrLf() + "Geschäftsführung:" + StringFunctions.vbCrLf() + "Max Mustermann, Erika Musterfrau" + StringFunctions.vbCrLf() + "AG Musterstadt - HR B 000000" + StringFunctions.vbCrLf() + "USt-ID: DE 000 000 000" + StringFunctions.vbCrLf() + "dorrador.my software" + StringFunctions.vbCrLf();
				sServerMail = Dictionary.gsTranslate(oClientInfo, sServerMail);
				// In the plain-text variant, the thanks line depends on lUserType: 0 thanks the
				// user for choosing the product, and any other value thanks them for testing it.
				// $1 is replaced by sProdName after translation, so translations must keep the
				// placeholder.
				if (lUserType == 0)
					sBox = Dictionary.gsTranslate(oClientInfo, "wir bedanken uns, daß\u00A0Sie sich für $1 entschieden haben.").Replace("$1", sProdName) + StringFunctions.vbCrLf();
				else
					sBox = Dictionary.gsTranslate(oClientInfo, "wir bedanken uns, daß\u00A0Sie sich dafür\u00A0entschieden haben, $1 zu testen.").Replace("$1", sProdName) + StringFunctions.vbCrLf();
				sText = sText + sTitle + StringFunctions.vbCrLf() + sBox + Dictionary.gsTranslate(oClientInfo, "Hier sind Ihre Zugangsdaten:") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Benutzername:") + sLogIn + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Kennwort:") + sPWD + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Bitte bewahren Sie die Daten gut auf, Sie benötigen sie, um sich bei $1 anzumelden.").Replace("$1", sProdName) + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Um $1 zu benutzen, wählen Sie auf der Startseite 'Direkt-LogIn' und geben Sie Benutzernamen und Kennwort ein!").Replace("$1", sProdName) + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Nach der ersten Anmeldung sollten Sie Ihr Kennwort ändern, rufen Sie dazu im Menü 'Programm' den Menüpunkt 'Benutzerdaten' auf.") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + sServerMail;
				// Type 1 appends the notice that the demo database is shared and periodically
				// reset; type 0 appends the contract terms text built above.
				if (lUserType == 1) {
					sText = sText + StringFunctions.vbCrLf() + "----" + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Hinweis: Bitte beachten Sie, dass die Demodatenbank allen Interessenten zur Verfügung steht.") + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Sie wird außerdem regelmäßig erneuert und so gehen Ihre erfassten Daten verloren.");
				}
				if (lUserType == 0) {
					sText = sText + StringFunctions.vbCrLf() + "----" + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Es folgen die Vertragsbedingungen:") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + sGtc;
				}
			}
		}
		else {

			//ID-Karte
			string sUserType;
			// The interest type is read back from the stored tsUserAccountData row for this login
			// that is marked created, with -1 when none exists. For example, a stored 2 gives the
			// partner label, and a value other than 1, 2 or -1 is shown as the number.
			sUserType = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo, "UserInterestType", "tsUserAccountData", "UserLogin=" + sLogIn.gs2Sql() + " AND UserAccountCreated=1", -1, wfEnumDataSources.wfDataSourceSystem));
			if (Convert.ToDouble(sUserType) == 1)
				sUserType = Dictionary.gsTranslate(oClientInfo, "Anwender");
			else if (Convert.ToDouble(sUserType) == 2)
				sUserType = Dictionary.gsTranslate(oClientInfo, "Partner");
			else if (Convert.ToDouble(sUserType) == -1)
				sUserType = Dictionary.gsTranslate(oClientInfo, "keine Angabe");
			// Most rows come from this object's fields. Language and industry sector are read from
			// the database: the language defaults to "D", and the sector name comes from the
			// client data source.
			sText = "<TABLE><TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Produkt:") + "&nbsp;" + sProdName + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Benutzerkennung:") + "&nbsp;" + sLogIn + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Server:") + "&nbsp;" + sWeb + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Interessententyp:") + "&nbsp;" + sUserType + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Sprache:") + "&nbsp;" + DataMethods.gsGetDBValue(oClientInfo, "UserLanguage", "tsUserAccountData", "UserLogin=" + sLogIn.gs2Sql() + " AND UserAccountCreated=1", "D", wfEnumDataSources.wfDataSourceSystem) + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Systempartner:") + "&nbsp;" + oMember.get_sProp("Systempartner", "") + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Firma:") + "&nbsp;" + sCompany + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Position:") + "&nbsp;" + sPosition + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Anrede:") + "&nbsp;" + sUserTitle + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Titel:") + "&nbsp;" + oMember.get_sProp("UserProfession", "") + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Vorname:") + "&nbsp;" + sFirstName + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Nachname:") + "&nbsp;" + sLastName + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Strasse:") + "&nbsp;" + sStreet + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Plz:") + "&nbsp;" + sPostalCode + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Stadt:") + "&nbsp;" + sCity + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Land:") + "&nbsp;" + sCountry + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Email:") + "&nbsp;" + sEmail + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Username:") + "&nbsp;" + sUserID + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Webseite:") + "&nbsp;" + sWebsite + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Telefon:") + "&nbsp;" + sUserPhone + "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Branche:") + "&nbsp;" +DataMethods.gsGetDBValue(oClientInfo, "SectorName", "tdIndustrySectors", "SectorID=" + DataTypeFunctions.gsCStr(lUserIndustrySectorID), "", wfEnumDataSources.wfDataSourceClient) +  "</TD><TD></TD></TR><TR><TD>" + Dictionary.gsTranslate(oClientInfo, "Aufmerksam geworden durch:") + "&nbsp;" + sWhoPointedTo + "</TD><TD></TD></TR></TABLE>";
		}

		if (bHTMLMailFormat)
			sText = sText + "</body></html>";
		// Handlers get this object and the body and may rewrite Body; the rewritten value is what
		// this method returns.
		DynamicObject oDyn = new DynamicObject();
		oDyn.set_Prop("DemoUser", this);		 //Eigenschaft DemoUser wird angelegt
		oDyn.set_Prop("Body", sText);
		if (!(SysEvents.gbRaiseAfterEventObject(oClientInfo, "DemoUser", "CreateEmailBody", "", oDyn, ref sMiText))) {
			oClientInfo.oErrors.bAdd(0, sMiText, "", wfEnumErrorTypes.wfErrorTypeError, 0);
			return sMiText;
		}
		sText = oDyn.get_sProp("Body", "");
		return sText;
	}
	/// <summary>
	/// Overload without cloud attachments.
	/// </summary>
	public void gSendMail(ClientInfo oClientInfo, string sEmail, string sSubject, string sBody, bool bHTMLFormat, int lMailType)
	{
		gSendMail(oClientInfo, sEmail, sSubject, sBody, bHTMLFormat, lMailType, false);
	}
	/// <summary>
	/// Routes by lMailType. Type 0 sends from the configured welcome sender to sEmail with a fixed
	/// BCC; any other value sends from sEmail to the configured account mailbox or mailboxes.
	/// Failures are logged and swallowed, so callers cannot detect them.
	/// </summary>
	public void gSendMail(ClientInfo oClientInfo, string sEmail, string sSubject, string sBody, bool bHTMLFormat, int lMailType, bool bAddCloudAttachments)
	{
		string sFrom;
		string sTo;
		string sAbo;
		EmailClient oEmail = new EmailClient();
		string sBCC = "";
		try {
			// EMail_Welcome is tried first; EMail_Abo, which has a built-in default, is the
			// fallback when it is empty.
			if (lMailType == 0) {
			    sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_Welcome'", "", wfEnumDataSources.wfDataSourceSystem);
			    if (sFrom.bIsNullOrEmpty())
			        sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_Abo'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceSystem);
				sBCC = "abo@dorrador.example";
				sTo = sEmail;
			}
			else {
				sFrom = sEmail;
				sTo = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_UserAccounts'", "support@dorrador.example", wfEnumDataSources.wfDataSourceSystem);
				sAbo = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_UserAccountsAdd'", "", wfEnumDataSources.wfDataSourceSystem);
				// An extra recipient from EMail_UserAccountsAdd is joined with a semicolon.
				if (sAbo.bIsNotNullOrEmpty())
					sTo = sTo + ";" + sAbo;
			}
			if (bHTMLFormat)
				oEmail.lMailFormat = wfEnumBodyFormat.HTML;
			else
				oEmail.lMailFormat = wfEnumBodyFormat.Text;
			// The before-event may rewrite sender, recipient, subject and body. Its return value
			// is ignored, so a handler cannot stop the send, and the BCC is not exposed to it.
			DynamicObject oDyn = new DynamicObject();
			oDyn.set_Prop("From", sFrom);
			oDyn.set_Prop("To", sTo);
			oDyn.set_Prop("Subject", sSubject);
			oDyn.set_Prop("Body", sBody);
			oDyn.set_Prop("MailType", lMailType);
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DemoUser", "SendMail", "", oDyn);
			sFrom = oDyn.get_sProp("From", "");
			sTo = oDyn.get_sProp("To", "");
			sSubject = oDyn.get_sProp("Subject", "");
			sBody = oDyn.get_sProp("Body", "");
			oEmail.sFrom = sFrom;
			oEmail.sTo = sTo;
			oEmail.sSubject = sSubject;
			oEmail.sBody = sBody;
			oEmail.sBCC = sBCC;
			// Attachments are added only when requested and the CloudRegDocumentsPath setting is
			// set; three files with fixed names are expected in that folder.
			if (bAddCloudAttachments==true) {
				string sFilePath;
				sFilePath = Sys.Main.Settings.gsGetSetting(oClientInfo, "CloudRegDocumentsPath", "");
				if (sFilePath.bIsNotNullOrEmpty()) {
					oEmail.bAttachFile(sFilePath + "\\ABV_PublicCloud.pdf", "Allgemeine und Besondere Vertragsbedingungen Public Cloud.pdf");
					oEmail.bAttachFile(sFilePath + "\\Preise_PublicCloud.pdf", "Nutzungsbedingungen und Preise Public Cloud.pdf");
					oEmail.bAttachFile(sFilePath + "\\TOM_DSGVO.pdf", "TOM-Dokumentation DSGVO.pdf");
				}
			}

			// The mail web service is tried first with the possibly rewritten fields. Only when it
			// returns false does the EmailClient, which holds the format, BCC and attachments,
			// send the message.
			if (dorrador.TalsaLor.Base.MailTools.MailTools.gbSendMailDorradorWebService(oClientInfo, oEmail.lMailFormat, sFrom, sTo, string.Empty ,sBCC, sSubject, sBody, 1) == false) {
				oEmail.bSend(oClientInfo);
			}
		}
		catch (Exception exc) {
			oClientInfo.LogSysEvent("ASPRegistration.gSendMail:"+exc.Message);
		}
	}

		
	/// <summary>
	/// Assembles the DlgParams document sent to the partner for a lead transfer. It contains the
	/// address with its lookups and contacts, the prospect, a fixed UserData record, opportunity
	/// data, lead source and state, the lead, its business link, and competitors with their own
	/// addresses and contacts. Each block is read through a join string defined at the top and
	/// closed right after serialization.
	/// </summary>
	private static string msGetAddressXML(ClientInfo oClientInfo, int lAddressID)
	{
		Recordset rsConts;
		Recordset rsContCGrp;
		Recordset rsContATitle;
		Recordset rsContCTitle;
		Recordset rsContPos;
		Recordset rsContDept;
		Recordset rsContProf;
		string sMAttrib;
		string sAddrGrp;
		string sAddrSrc;
		string sContGrp;
		string sATitle;
		string sCTitle;
		string sPosi;
		string sDept;
		string sProf;
		string sLeadSrc;
		string sLeadState;
		string sOppo;
		string sOppoFields;
		string sOpAddr;
		string sOpAdrrMAttrib;
		string sOpAdrrGrp;
		string sOpPhase;
		string sOpCont;
		string sContCompa;
		string sCompFields;
		int lCompID;
		int lContID;
		Recordset rsLeadCompa;
		Recordset rsCont;
		
		// The first lead found for the address (0 if none) selects the business-link row further
		// down.
		int lLeadID = DataMethods.glGetDBValue(oClientInfo, "LeadID", "tdLeads", "AddressID="+lAddressID, 0, wfEnumDataSources.wfDataSourceClient);
		// Attribut
		sMAttrib = " tdMarketingAttributes MA INNER JOIN " + " tdAddresses A ON MA.AttributeName = A.MarketingAttribute";
		// AdressGruppe
		sAddrGrp = "tdAddressGroups AG INNER JOIN " + " tdAddresses A ON AG.AddressGroupName = A.AddressGroup ";
		// AdressQuelle
		sAddrSrc = "tdAddressSources ASS INNER JOIN " + " tdAddresses A ON ASS.AddressSourceName = A.AdressSource ";
		// KontaktGruppe
		sContGrp = "tdContacts C INNER JOIN " + " tdContactGroups CG ON C.ContactGroup = CG.ContactGroupName ";
		// Kontakttitle
		sCTitle = " tdContactTitles CT INNER JOIN " + " tdContacts C ON CT.ContactTitleName = C.ContactTitle ";
		// Kontakttitle
		sATitle = " tdAddressTitles AT INNER JOIN " + " tdContacts C ON AT.TitleID = C.AddrTitle ";
		// Positon
		sPosi = " tdContacts C INNER JOIN " + " tdContactPositions CP ON C.Position = CP.ContactPositionName ";
		// Abteilung
		sDept = " tdContactDepartments CD INNER JOIN " + " tdContacts C ON CD.ContactDepartmentName = C.Department ";
		// Beruf
		sProf = "tdContacts C INNER JOIN " + " tdContactProfessions CP ON C.Profession = CP.ContactProfessionName ";
		// LeadQuelle
		sLeadSrc = "tdLeads L INNER JOIN " + " tdLeadSources LS ON L.LeadSource = LS.SourceID ";
		// LeadState
		sLeadState = " tdLeadStates LS INNER JOIN " + " tdLeads L ON LS.StateID = L.LeadState ";
		// Oppo
		sOppo = " tdSalesOpportunities SO INNER JOIN " + " tdSalesOpportunityRatings SOR ON SO.OpportunityRating = SOR.RatingID INNER JOIN " + " tdLeads L ON SO.OpportunityID = L.OpportunityID ";
		// OpportunityAddress
		sOpAddr = " tdSalesOpportunities SO INNER JOIN " + " tdLeads L ON SO.OpportunityID = L.OpportunityID INNER JOIN " + " tdAddresses A ON SO.AddressID = A.AddressID ";
		// Alle MarketingAttribute für die Lead-Opporunity.
		sOpAdrrMAttrib = " tdLeads L INNER JOIN " + " tdSalesOpportunities SO ON L.OpportunityID = SO.OpportunityID INNER JOIN " + " tdAddresses A ON SO.AddressID = A.AddressID INNER JOIN " + " tdMarketingAttributes MA ON A.MarketingAttribute = MA.AttributeName ";
		// Alles Addresses Groups für die Lead-Opportunity
		sOpAdrrGrp = " tdLeads L INNER JOIN " + " tdSalesOpportunities SO ON L.OpportunityID = SO.OpportunityID INNER JOIN " + " tdAddresses A ON SO.AddressID = A.AddressID INNER JOIN " + " tdAddressGroups AG ON A.AddressGroup = AG.AddressGroupName ";
		// OppoSalesPhase
		sOpPhase = "  tdSalesOpportunities SO INNER JOIN " + " tdLeads L ON SO.OpportunityID = L.OpportunityID INNER JOIN " + " tdSalesOpportunitySalesPhases SOSP ON SO.SalesPhaseID = SOSP.PhaseID ";
		// All Contacts for the given Opportunity (Sales contact, Representative, etc.)
		sOpCont = " tdLeads L INNER JOIN " + " tdSalesOpportunities SO ON L.OpportunityID = SO.OpportunityID INNER JOIN " + " tdContacts C ON SO.AddressID = C.AddressID ";
		// LeadCompetitor
		sContCompa = "tdLeads L INNER JOIN " + " tdLeadCompetitors LC ON L.LeadID = LC.LeadID INNER JOIN " + " tdCompetitors C ON LC.CompetitorID = C.CompetitorID  ";
		sOppoFields = " SO.OpportunityID, SO.OpportunityDesc, SO.OpportunityDescText, SO.OrderSum, " + " SO.CurrUnit, SO.CreationDate, SO.OpportunityDate, SO.OrderID, SO.OpportunityRating, SO.DivisionNr, " + " SO.OrderSumInternal, SO.Completed, SO.AddressID, SO.RepresentativeID, SO.CustomerID, " + " SO.SalesPhaseID, SO.SalesContactID, SO.ReferenceAddressID, SOR.RatingDesc, SOR.RatingValue ";
		sCompFields = " C.AddressID, C.MatchcodeAdd, C.CompetitorID, C.CompetitorNumber,  LC.DescText, LC.MemoText, LC.PriceText, LC.ProductText, LC.BenefitText, LC.PenaltyText";
		string sXMLRecord;
		// The root is DlgParams, and each section has its own Record element name, which the
		// receiving partner method reads.
		sXMLRecord = "<DlgParams>" + StringFunctions.vbCrLf() + "<RecordAddress>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordAddress>" + StringFunctions.vbCrLf();
		//Marketing Attribute
		sXMLRecord = sXMLRecord + "<RecordMarketingAttributes>" + StringFunctions.vbCrLf();
		rsContCGrp = DataMethods.grsGetDBRecordset(oClientInfo, "MA.AttributeName,MA.AttributeDesc", sMAttrib, "A.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCGrp, true);
		rsContCGrp.Close();
		sXMLRecord = sXMLRecord + "</RecordMarketingAttributes>" + StringFunctions.vbCrLf();
		//Adress Group
		sXMLRecord = sXMLRecord + "<RecordAddressGroup>" + StringFunctions.vbCrLf();
		rsContCGrp = DataMethods.grsGetDBRecordset(oClientInfo, "AG.AddressGroupName,AG.AddressGroupDesc", sAddrGrp, "A.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCGrp, true);
		rsContCGrp.Close();
		sXMLRecord = sXMLRecord + "</RecordAddressGroup>" + StringFunctions.vbCrLf();
		//Addresssource
		sXMLRecord = sXMLRecord + "<RecordAddressSource>" + StringFunctions.vbCrLf();
		rsContCGrp = DataMethods.grsGetDBRecordset(oClientInfo, "ASS.AddressSourceName,ASS.AddressSourceDesc", sAddrSrc, "A.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCGrp, true);
		rsContCGrp.Close();
		sXMLRecord = sXMLRecord + "</RecordAddressSource>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "<RecordContacts>";
		rsConts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		while (!(rsConts.EOF)) {
			lContID = rsConts.get_Item("ContactID").lValue;
			// Each contact is wrapped in an element named RECORD plus its ContactID, for example
			// RECORD17, so sibling contacts stay distinct.
			sXMLRecord = sXMLRecord + "<RECORD" + lContID + ">";
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsConts, true);
			sXMLRecord = sXMLRecord + "<RecordContactGroups>" + StringFunctions.vbCrLf();
			// Per-contact lookups here filter on both address and contact ID; the opportunity and
			// competitor loops below filter on the contact ID only.
			rsContCGrp = DataMethods.grsGetDBRecordset(oClientInfo, "CG.ContactGroupName, CG.ContactGroupDesc", sContGrp, "AddressID=" + lAddressID + " AND ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCGrp, true);
			rsContCGrp.Close();
			sXMLRecord = sXMLRecord + "</RecordContactGroups>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactAddrTitles>" + StringFunctions.vbCrLf();
			rsContATitle = DataMethods.grsGetDBRecordset(oClientInfo, "AT.TitleID", sATitle, "AddressID=" + lAddressID + " AND ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContATitle, true);
			rsContATitle.Close();
			sXMLRecord = sXMLRecord + "</RecordContactAddrTitles>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactTitles>" + StringFunctions.vbCrLf();
			rsContCTitle = DataMethods.grsGetDBRecordset(oClientInfo, "CT.ContactTitleName, CT.ContactTitleDesc", sCTitle, "AddressID=" + lAddressID + " AND ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCTitle, true);
			rsContCTitle.Close();
			sXMLRecord = sXMLRecord + "</RecordContactTitles>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactPositions>" + StringFunctions.vbCrLf();
			rsContPos = DataMethods.grsGetDBRecordset(oClientInfo, "CP.ContactPositionName, CP.ContactPositionDesc", sPosi, "AddressID=" + lAddressID + " AND ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContPos, true);
			rsContPos.Close();
			sXMLRecord = sXMLRecord + "</RecordContactPositions>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactDepartments>" + StringFunctions.vbCrLf();
			rsContDept = DataMethods.grsGetDBRecordset(oClientInfo, "CD.ContactDepartmentName, CD.ContactDepartmentDesc", sDept, "AddressID=" + lAddressID + " AND ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContDept, true);
			rsContDept.Close();
			sXMLRecord = sXMLRecord + "</RecordContactDepartments>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactProfessions>" + StringFunctions.vbCrLf();
			rsContProf = DataMethods.grsGetDBRecordset(oClientInfo, " CP.ContactProfessionName, CP.ContactProfessionDesc", sProf, "AddressID=" + lAddressID + " AND ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContProf, true);
			rsContProf.Close();
			sXMLRecord = sXMLRecord + "</RecordContactProfessions>" + StringFunctions.vbCrLf();
			
			sXMLRecord = sXMLRecord + "</RECORD" + lContID + ">" + StringFunctions.vbCrLf();
			rsConts.MoveNext();
		}
		sXMLRecord = sXMLRecord + "</RecordContacts>" + StringFunctions.vbCrLf();
		rsConts.Close();
		//****************************
		//Prospect
		//****************************
		sXMLRecord = sXMLRecord + "<RecordProspect>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "P.ProspectID , P.AddressID, P.ProspectNumber, P.MatchcodeAdd, P.ProspectGroup, P.Representative, P.ProspectSource, P.Division, P.TemplateCustomer", "tdProspects P INNER JOIN " + "tdAddresses A ON P.AddressID = A.AddressID ", "P.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordProspect>" + StringFunctions.vbCrLf();
		//****************************
		//UserData
		//****************************
		// Userdata for Demo-Account-Replication.
		int lPackageID = 1;
		string sIndustry = "";
		// A fixed record with PackageID 1 and an empty industry sector, not read from the
		// database.
		sXMLRecord = sXMLRecord + "<UserData>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "<RECORD>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "<PackageID>" + lPackageID + "</PackageID>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "<IndustrySector>" + sIndustry + "</IndustrySector>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "</RECORD>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "</UserData>" + StringFunctions.vbCrLf();
		//****************************
		//SalesOpportunity
		//****************************
		sXMLRecord = sXMLRecord + "<RecordSalesOpportunity>" + StringFunctions.vbCrLf();
		// Opportunity blocks are selected through the leads of this address via L.AddressID, so an
		// address without leads yields empty sections.
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, sOppoFields, sOppo, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordSalesOpportunity>" + StringFunctions.vbCrLf();
		//****************************
		//SalesOpportunityAddress
		//****************************
		sXMLRecord = sXMLRecord + "<RecordSalesOpportunityAddress>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "A.*", sOpAddr, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordSalesOpportunityAddress>" + StringFunctions.vbCrLf();
		//****************************
		//SalesOpportunityMarketingAttributes
		//****************************
		sXMLRecord = sXMLRecord + "<RecordSalesOpportunityMarketingAttributes>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "MA.AttributeName,MA.AttributeDesc", sOpAdrrMAttrib, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordSalesOpportunityMarketingAttributes>" + StringFunctions.vbCrLf();
		//****************************
		//SalesOpportunityAddressGroup
		//****************************
		sXMLRecord = sXMLRecord + "<RecordSalesOpportunityAddressGroup>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "AG.AddressGroupName,AG.AddressGroupDesc", sOpAdrrGrp, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordSalesOpportunityAddressGroup>" + StringFunctions.vbCrLf();
		//****************************
		//SalesOpportunitySalesPhase
		//****************************
		sXMLRecord = sXMLRecord + "<RecordSalesOpportunitySalesPhase>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "SOSP.PhaseDesc,SOSP.PhaseValue,SOSP.PhaseRatingValue", sOpPhase, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordSalesOpportunitySalesPhase>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "<RecordContactsOpp>";
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "C.*", sOpCont, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		while (!(rsCont.EOF)) {
			lContID = rsCont.get_Item("ContactID").lValue;
			sXMLRecord = sXMLRecord + "<RECORD" + lContID + ">";
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
			sXMLRecord = sXMLRecord + "<RecordContactGroupsOpp>" + StringFunctions.vbCrLf();
			rsContCGrp = DataMethods.grsGetDBRecordset(oClientInfo, "CG.ContactGroupName, CG.ContactGroupDesc", sContGrp, "C.ContactID=" + rsCont.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCGrp, true);
			rsContCGrp.Close();
			sXMLRecord = sXMLRecord + "</RecordContactGroupsOpp>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactTitlesOpp>" + StringFunctions.vbCrLf();
			rsContCTitle = DataMethods.grsGetDBRecordset(oClientInfo, "CT.ContactTitleName, CT.ContactTitleDesc", sCTitle, "C.ContactID=" + rsCont.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCTitle, true);
			rsContCTitle.Close();
			sXMLRecord = sXMLRecord + "</RecordContactTitlesOpp>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactPositionsOpp>" + StringFunctions.vbCrLf();
			rsContPos = DataMethods.grsGetDBRecordset(oClientInfo, "CP.ContactPositionName, CP.ContactPositionDesc", sPosi, "C.ContactID=" + rsCont.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContPos, true);
			rsContPos.Close();
			sXMLRecord = sXMLRecord + "</RecordContactPositionsOpp>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactDepartmentsOpp>" + StringFunctions.vbCrLf();
			rsContDept = DataMethods.grsGetDBRecordset(oClientInfo, "CD.ContactDepartmentName, CD.ContactDepartmentDesc", sDept, "C.ContactID=" + rsCont.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContDept, true);
			rsContDept.Close();
			sXMLRecord = sXMLRecord + "</RecordContactDepartmentsOpp>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordContactProfessionsOpp>" + StringFunctions.vbCrLf();
			rsContProf = DataMethods.grsGetDBRecordset(oClientInfo, " CP.ContactProfessionName, CP.ContactProfessionDesc", sProf, "C.ContactID=" + rsCont.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContProf, true);
			rsContProf.Close();
			sXMLRecord = sXMLRecord + "</RecordContactProfessionsOpp>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "</RECORD" + lContID + ">" + StringFunctions.vbCrLf();
			rsCont.MoveNext();
		}
		sXMLRecord = sXMLRecord + "</RecordContactsOpp>" + StringFunctions.vbCrLf();
		rsCont.Close();
		sXMLRecord = sXMLRecord + "<RecordLeadSource>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "LS.SourceID, LS.SourceDesc", sLeadSrc, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordLeadSource>" + StringFunctions.vbCrLf();
		sXMLRecord = sXMLRecord + "<RecordLeadState>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "LS.StateID, LS.StateDesc", sLeadState, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordLeadState>" + StringFunctions.vbCrLf();
		//****************************
		//Lead
		//****************************
		sXMLRecord = sXMLRecord + "<RecordLead>" + StringFunctions.vbCrLf();
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdLeads", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordLead>" + StringFunctions.vbCrLf();
		//****************************
		//LeadBusinessLinks
		//****************************
		sXMLRecord = sXMLRecord + "<RecordLeadBusinessLinks>" + StringFunctions.vbCrLf();
		// The business-link row for this address and lead is serialized only when one exists. A
		// non-zero internal partner ID is replaced in the recordset by the partner's reference
		// number when that number is not empty.
		rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdLeadBusinessLinks", "InternalAddressID=" + lAddressID + " AND InternalLeadID=" + lLeadID, "", "", wfEnumDataSources.wfDataSourceClient);
		if (!(rsCont.EOF)) {
			int lBLPartnerID = rsCont.get_Item("InternalPartnerID").lValue;
			string sBLRefNr = "";
			if (lBLPartnerID != 0)
				sBLRefNr = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdPartners", "PartnerID=" + lBLPartnerID, "", wfEnumDataSources.wfDataSourceClient);
			if (sBLRefNr.bIsNotNullOrEmpty())
				rsCont.get_Item("InternalPartnerID").Value = sBLRefNr;
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
		}
		rsCont.Close();
		sXMLRecord = sXMLRecord + "</RecordLeadBusinessLinks>" + StringFunctions.vbCrLf();
		//****************************
		//Competitors
		//****************************
		sXMLRecord = sXMLRecord + "<RecordLeadCompetitors>";
		// Each competitor is wrapped in RECORD plus its CompetitorID. It carries its address, the
		// contacts at that address with their lookups, and the address group and marketing
		// attributes.
		rsLeadCompa = DataMethods.grsGetDBRecordset(oClientInfo, sCompFields, sContCompa, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
		while (!(rsLeadCompa.EOF)) {
			lCompID = rsLeadCompa.get_Item("CompetitorID").lValue;
			sXMLRecord = sXMLRecord + "<RECORD" + lCompID + ">";
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsLeadCompa, true);
			sXMLRecord = sXMLRecord + "<RecordLeadCompetitorsAddress>" + StringFunctions.vbCrLf();
			rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + rsLeadCompa.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
			sXMLRecord = sXMLRecord + "<RecordContactsComp>";
			rsConts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "AddressID=" + rsLeadCompa.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			while (!(rsConts.EOF)) {
				lContID = rsConts.get_Item("ContactID").lValue;
				sXMLRecord = sXMLRecord + "<RECORD" + lContID + ">";
				sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsConts, true);
				sXMLRecord = sXMLRecord + "<RecordContactGroupsComp>" + StringFunctions.vbCrLf();
				rsContCGrp = DataMethods.grsGetDBRecordset(oClientInfo, "CG.ContactGroupName, CG.ContactGroupDesc", sContGrp, "C.ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCGrp, true);
				rsContCGrp.Close();
				sXMLRecord = sXMLRecord + "</RecordContactGroupsComp>" + StringFunctions.vbCrLf();
				sXMLRecord = sXMLRecord + "<RecordContactTitlesComp>" + StringFunctions.vbCrLf();
				rsContCTitle = DataMethods.grsGetDBRecordset(oClientInfo, "CT.ContactTitleName, CT.ContactTitleDesc", sCTitle, "C.ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContCTitle, true);
				rsContCTitle.Close();
				sXMLRecord = sXMLRecord + "</RecordContactTitlesComp>" + StringFunctions.vbCrLf();
				sXMLRecord = sXMLRecord + "<RecordContactPositionsComp>" + StringFunctions.vbCrLf();
				rsContPos = DataMethods.grsGetDBRecordset(oClientInfo, "CP.ContactPositionName, CP.ContactPositionDesc", sPosi, "C.ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContPos, true);
				rsContPos.Close();
				sXMLRecord = sXMLRecord + "</RecordContactPositionsComp>" + StringFunctions.vbCrLf();
				sXMLRecord = sXMLRecord + "<RecordContactDepartmentsComp>" + StringFunctions.vbCrLf();
				rsContDept = DataMethods.grsGetDBRecordset(oClientInfo, "CD.ContactDepartmentName, CD.ContactDepartmentDesc", sDept, "C.ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContDept, true);
				rsContDept.Close();
				sXMLRecord = sXMLRecord + "</RecordContactDepartmentsComp>" + StringFunctions.vbCrLf();
				sXMLRecord = sXMLRecord + "<RecordContactProfessionsComp>" + StringFunctions.vbCrLf();
				rsContProf = DataMethods.grsGetDBRecordset(oClientInfo, " CP.ContactProfessionName, CP.ContactProfessionDesc", sProf, "C.ContactID=" + rsConts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsContProf, true);
				rsContProf.Close();
				sXMLRecord = sXMLRecord + "</RecordContactProfessionsComp>" + StringFunctions.vbCrLf();
				sXMLRecord = sXMLRecord + "</RECORD" + lContID + ">" + StringFunctions.vbCrLf();
				rsConts.MoveNext();
			}
			sXMLRecord = sXMLRecord + "</RecordContactsComp>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "</RecordLeadCompetitorsAddress>" + StringFunctions.vbCrLf();
			// The competitor address recordset stays open while its contacts are serialized and is
			// closed after the contact loop.
			rsCont.Close();
			rsConts.Close();
			sXMLRecord = sXMLRecord + "<RecordLeadCompetitorsAddressGroup>" + StringFunctions.vbCrLf();
			rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "AG.AddressGroupName,AG.AddressGroupDesc", sAddrGrp, "A.AddressID=" + rsLeadCompa.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsCont, true);
			rsCont.Close();
			sXMLRecord = sXMLRecord + "</RecordLeadCompetitorsAddressGroup>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "<RecordLeadCompetitorsMA>" + StringFunctions.vbCrLf();
			rsConts = DataMethods.grsGetDBRecordset(oClientInfo, "MA.AttributeName,MA.AttributeDesc", sMAttrib, "A.AddressID=" + rsLeadCompa.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
			sXMLRecord = sXMLRecord + DataTools.gsRecord2Xml(rsConts, true);
			rsConts.Close();
			sXMLRecord = sXMLRecord + "</RecordLeadCompetitorsMA>" + StringFunctions.vbCrLf();
			sXMLRecord = sXMLRecord + "</RECORD" + lCompID + ">" + StringFunctions.vbCrLf();
			rsLeadCompa.MoveNext();
		}
		rsLeadCompa.Close();
		sXMLRecord = sXMLRecord + "</RecordLeadCompetitors>" + StringFunctions.vbCrLf() + "</DlgParams>";
		
		return sXMLRecord;
	}
	/// <summary>
	/// Creates an address, a prospect and one contact on the context passed in, from this object's
	/// fields, and returns the new address ID. The inserts run in that order because the prospect
	/// and contact reference the address ID, and the contact number derives from the address
	/// number.
	/// </summary>
	public int mlCreateProspect(ClientInfo oClientInfo)
	{
		string sTableName;
		string sValues;
		string sCommand;
		string sContNumber;
		// The address number and ID come from the numbering and record-ID services before the
		// insert. The matchcode is "Company, City" cut to 50 characters.
		string sAdrNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses");
		int lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
		sTableName = "AddressID,AddressNumber,Name1,Matchcode,Street,PostalCode,City,Homepage,CreationDate,CreationUser,Country,PortalID";
		sValues = DataTypeFunctions.gsCStr(lAddressID) + "," + DataTools.gsStr2Sql(sAdrNumber) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msCompany, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msCompany + ", " + msCity, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msStreet, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msPostalCode, 10)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msCity, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msWebsite, 255)) + "," + DataTools.gsDate2Sql(DateTime.Today) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + DataTools.gsStr2Sql(msCountry) + "," + DataTools.gsStr2Sql(msPortalID);
		sCommand = "INSERT INTO tdAddresses (" + sTableName + ") VALUES (" + sValues + ")";
		DataMethods2.glDBExecute(oClientInfo, sCommand);
		
		// The first prospect group in the table is only the default for the HostingProspectGroup
		// setting. The result is cut to 10 characters, and an empty one is logged but still
		// written.
		string sPrspGroup = DataMethods.gsGetDBValue(oClientInfo, "TOP 1 ProspectGroupName", "tdProspectGroups", "", "", wfEnumDataSources.wfDataSourceClient);
		string sHosting = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='HostingProspectGroup'", sPrspGroup, wfEnumDataSources.wfDataSourceSystem), 10);
		if (sHosting.bIsNullOrEmpty())
			oClientInfo.LogSysEvent("There is no HostingProspectGroup-entry in tsSettings!");
		
		// The prospect source follows the same rule with HostingProspectSource.
		string sProspSource = DataMethods.gsGetDBValue(oClientInfo, "TOP 1 ProspectSourceName", "tdProspectSources", "", "", wfEnumDataSources.wfDataSourceClient);
		string sHostingProsSrc = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='HostingProspectSource'", sProspSource, wfEnumDataSources.wfDataSourceSystem), 10);
		if (sHostingProsSrc.bIsNullOrEmpty())
			oClientInfo.LogSysEvent("There is no HostingProspectSource-entry in tsSettings!");
		
		// Prospect-Nummer erzeugen
		string sProspNum = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Prospects");
		int lNewID = RecordID.glGetNextRecordID(oClientInfo, "tdProspects");
		sTableName = "ProspectID,AddressID,ProspectNumber,ProspectGroup,ProspectSource,MatchcodeAdd,CreationDate,CreationUser";
		sValues = DataTypeFunctions.gsCStr(lNewID) + "," + DataTypeFunctions.gsCStr(lAddressID) + "," + DataTools.gsStr2Sql(sProspNum) + "," + DataTools.gsStr2Sql(sHosting) + "," + DataTools.gsStr2Sql(sHostingProsSrc) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msCompany + ", " + msCity, 50)) + "," + DataTools.gsDate2Sql(DateTime.Today) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
		sCommand = "INSERT INTO tdProspects (" + sTableName + ") VALUES (" + sValues + ")";
		
		DataMethods2.glDBExecute(oClientInfo, sCommand);
		
		//Kontakt erzeugen
		// Kontaktezahl ++
		int lCInt = DataMethods.glGetDBCount(oClientInfo, "tdContacts", "AddressID=" + DataTypeFunctions.gsCStr(lAddressID), "*", wfEnumDataSources.wfDataSourceClient);
		// A contact number is the address number, a dot, and the count of existing contacts plus
		// one. For example, address number 10042 with no contacts gives 10042.1.
		sContNumber = sAdrNumber + "." + (lCInt + 1);
		int lNewContID;
		string sForm;
		string sContactName;
		// Matches the title case-insensitively, so msUserTitle must not be null here. "herr" and
		// "frau" get a gendered salutation and contact name, both cut to 50 characters. Any other
		// title, including the default set by gsAddNewDemoUser, gets the general salutation and an
		// empty contact name.
		switch (msUserTitle.ToLower()) {
			case "herr":
				sForm = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, "Sehr geehrter Herr") + " " + msLastName, 50);
				sContactName = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, "Herrn") + " " + msFirstName + " " + msLastName, 50);
				break;
			case "frau":
				sForm = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, "Sehr geehrte Frau") + " " + msLastName, 50);
				sContactName = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, "Frau") + " " + msFirstName + " " + msLastName, 50);
				break;
			default:
				sForm = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, "Sehr geehrte Damen und Herren"), 50);
				sContactName = "";
				break;
		}
		
		lNewContID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
		sTableName = "ContactID,AddressID,ContactNumber,Matchcode,FirstName,LastName,PhoneNr,EMail,Homepage,Street,PostalCode,City,AddrTitle,FormOfAddress,ContactName,CreationDate,CreationUser";
		// Field lengths here differ from the address row: phone 30, e-mail 80 and homepage 50
		// characters.
		sValues = DataTypeFunctions.gsCStr(lNewContID) + "," + DataTypeFunctions.gsCStr(lAddressID) + "," + DataTools.gsStr2Sql(sContNumber) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msLastName + ", " + msFirstName, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msFirstName, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msLastName, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msUserPhone, 30)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msEmail, 80)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msWebsite, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msStreet, 50)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msPostalCode, 10)) + "," + DataTools.gsStr2Sql(StringFunctions.Left(msCity, 50)) + "," + DataTools.gsStr2Sql(msUserTitle) + "," + DataTools.gsStr2Sql(sForm) + "," + DataTools.gsStr2Sql(sContactName) + "," + DataTools.gsDate2Sql(DateTime.Today) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
		
		sCommand = "INSERT INTO tdContacts (" + sTableName + ") VALUES (" + sValues + ")";
		
		DataMethods2.glDBExecute(oClientInfo, sCommand);
		return lAddressID;
	}
	/// <summary>
	/// Overload without a description override.
	/// </summary>
	public static int lCreateLead(ClientInfo oClientInfo, int lAddressID)
	{
		return lCreateLead(oClientInfo, lAddressID, "");
	}
	/// <summary>
	/// Inserts one lead for the address and returns its ID. It returns 0 without writing when
	/// SaaSLeadTransferStateID, SaaSDemoUserLeadSourceID or SaaSPartnerID is missing or 0.
	/// </summary>
	public static int lCreateLead(ClientInfo oClientInfo, int lAddressID, string sLeadDescOverride)
	{
		
		int lNewLeadID;
		string sDCommand;
		int lLeadSource;
		int lLeadState;
		int lLeadResult;
			
		lLeadState = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSLeadTransferStateID"), 0, wfEnumDataSources.wfDataSourceSystem);
		if (lLeadState == 0) {
			oClientInfo.LogSysEvent("Entry 'SaaSLeadTransferStateID' in tsSettings does not exists!");
			return 0;
		}
		
		lLeadSource = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSDemoUserLeadSourceID"), 0, wfEnumDataSources.wfDataSourceSystem);
		if (lLeadSource == 0) {
			oClientInfo.LogSysEvent("Entry 'SaaSDemoUserLeadSourceID' in tsSettings does not exists!");
			return 0;
		}
		
		
		// The lead result setting is optional and falls back to 0.
		lLeadResult = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSDemoUserLeadResultID"), 0, wfEnumDataSources.wfDataSourceSystem);
		
		int lSaaSLeadDistPartnerID;
		// The partner ID is only checked for presence here; bTransferLead reads it again.
		lSaaSLeadDistPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSPartnerID"), 0, wfEnumDataSources.wfDataSourceSystem);
		if (lSaaSLeadDistPartnerID == 0) {
			oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
			return 0;
		}
		
		//T_Lead in Hosting-Server
		lNewLeadID = RecordID.glGetNextRecordID(oClientInfo, "tdLeads");
		string sLeadNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Leads");
		string sLeadDesc;
		
		// A non-empty override replaces the translated default description; null and empty both
		// use the default.
		if (sLeadDescOverride != null && sLeadDescOverride != "")
			sLeadDesc = sLeadDescOverride;
		else
			sLeadDesc = Dictionary.gsTranslate(oClientInfo, "Neuer Demo-User");
		
		int lDivision = oClientInfo.oClientProperties.lDivisionNr;
				
		// First and last contact dates are today's date, CreationDate is the full current time,
		// and the division comes from the client properties.
		sDCommand = "INSERT INTO tdLeads(" + "LeadID,LeadNumber,LeadDesc,LeadSource,LeadState,AddressID,FirstContactDate,LastContactDate,Result,CreationDate,CreationUser, DivisionNr) VALUES ( " + lNewLeadID + "," + DataTools.gsStr2Sql(sLeadNumber) + "," + DataTools.gsStr2Sql(sLeadDesc) + "," + lLeadSource + "," + lLeadState + "," + lAddressID + "," + DataTools.gsDate2Sql(DateTime.Today) + "," + DataTools.gsDate2Sql(DateTime.Today) + "," + lLeadResult + "," + DataTools.gsDateTime2Sql(DateTime.Now) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ","+ lDivision +")";
		DataMethods2.glDBExecute(oClientInfo, sDCommand);
		return lNewLeadID;
		
	}
	/// <summary>
	/// Sends a lead to the configured partner. It records the transfer once, links the partner's
	/// address to the lead's address, creates the business link once, and calls the partner's
	/// TransferLeads and TransferProspects methods with msGetAddressXML output. It returns false
	/// only when a required setting is missing; partner call failures are only logged.
	/// </summary>
	public static bool bTransferLead(ClientInfo oClientInfo, int lLeadID)
	{
		int lAddrID;
		int lCount;
		int lTransferID;
		System.DateTime dDate;
		int lResult;
		string sTCommand;
		string sDCommand;
		int lPartnerID;
		string sAddrLinkType;
		int lTransferBLink;
		int lSendLead = -1;
		int lOppoID = 0;
		
		//Grundlagen-Einstellungen Abfrage
		sAddrLinkType = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSAddressLinkTypes"), "", wfEnumDataSources.wfDataSourceSystem);
		// SaaSAddressLinkTypes, SaaSDemoUserTransferBusinessLink and SaaSPartnerID must all be
		// set. Each missing one is logged and ends the method with false before any write.
		if (sAddrLinkType.bIsNullOrEmpty()) {
			oClientInfo.LogSysEvent("Entry 'SaaSAddressLinkTypes' in tsSettings does not exists!");
			return false;
		}
		
		lTransferBLink = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSDemoUserTransferBusinessLink"), 0, wfEnumDataSources.wfDataSourceSystem);
		if (lTransferBLink == 0) {
			oClientInfo.LogSysEvent("Entry 'SaaSDemoUserTransferBusinessLink' in tsSettings does not allow sending business link!");
			return false;
		}
		
		//Ausgewählten Source-Partner auslesen
		lPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSPartnerID"), 0, wfEnumDataSources.wfDataSourceSystem);
		if (lPartnerID == 0) {
			oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
			return false;
		}
		
		//AdressID des entsprechenden Lead's holen
		lAddrID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdLeads", "LeadID=" + lLeadID, 0, wfEnumDataSources.wfDataSourceClient);
		if (lPartnerID != 0) {
			//Check den Lead
			lCount = DataMethods.glGetDBCount(oClientInfo, "tdLeadTransfers", "LeadID=" + lLeadID + " AND PartnerID=" + lPartnerID , "*", wfEnumDataSources.wfDataSourceClient);
			// A transfer row exists at most once per lead and partner. Rerunning for the same lead
			// skips the transfer, the date stamp and the delivery-address link, and continues with
			// the business link.
			if (lCount == 0) {
				lTransferID = DataTypeFunctions.glCInt(RecordID.glGetNextRecordID(oClientInfo, "tdLeadTransfers"));
				//Transfer erstellen
				dDate = DateTime.Now;
				lResult = 0;
				sTCommand = "INSERT INTO tdLeadTransfers(" + "TransferID, LeadID, PartnerID,TransferDate,TransferUser, Result) VALUES " + "(" + lTransferID + "," + lLeadID + "," + lPartnerID + "," + DataTools.gsDateTime2Sql(dDate) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + lResult + ")";
				
				DataMethods2.glDBExecute(oClientInfo, sTCommand);
				
				//Datum der Transferübergabe vermerken
				sDCommand = "TransferDate=" + DataTools.gsDateTime2Sql(dDate);
				DataMethods2.glDBUpdate(oClientInfo, "tdLeads", sDCommand, "LeadID=" + lLeadID);
				
				//Adresse for Lead
				if (sAddrLinkType.bIsNotNullOrEmpty()) {
					int lHostingAddrID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdPartners", "PartnerID=" + DataTypeFunctions.gsCStr(lPartnerID), 0, wfEnumDataSources.wfDataSourceClient);
					// The link type setting text is placed inside a SQL Convert(int, ...) call, so
					// the setting must be text that forms a valid integer expression in SQL, such
					// as 5.
					sTCommand = "INSERT INTO tdDeliveryAddresses(AddressID,DeliveryAddressID, LinkType) VALUES(" + lHostingAddrID + "," + lAddrID + ", Convert(int," + sAddrLinkType + "))";
					DataMethods2.glDBExecute(oClientInfo, sTCommand);
				}
			}
		}
		
		string sBRes;
		string sMsgErrLog = "";
		
		//Business Link verarbeiten
		if (lTransferBLink != 0 && lSendLead != 0 && lPartnerID != 0) {
			// insert business link
			lCount = DataMethods.glGetDBCount(oClientInfo, "tdLeadBusinessLinks", "InternalAddressID=" + lAddrID + " AND InternalLeadID=" + lLeadID + " AND InternalPartnerID=" + lPartnerID, "*", wfEnumDataSources.wfDataSourceClient);
			// The business-link row is inserted only when none exists for this address, lead and
			// partner. Its opportunity ID is 0 because lOppoID is never changed.
			if (lCount == 0) {
				sTCommand = "";
				// Use addr id from database
				sTCommand = "INSERT INTO tdLeadBusinessLinks(InternalAddressID,InternalLeadID, InternalOpportunityID, InternalPartnerID) Values(" + lAddrID + "," + lLeadID + "," + lOppoID + "," + lPartnerID + ")";
				DataMethods2.glDBExecute(oClientInfo, sTCommand);
			}
			//get the information for the Partner
			string sXMLArg;
			// The same address XML is sent to both partner methods. A successful TransferLeads
			// call stores the partner as ReceiverPartnerID on the lead.
			sXMLArg = msGetAddressXML(oClientInfo, lAddrID);
			if (BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "TransferLeads", sXMLArg, 0, 0, ref sMsgErrLog)) {
				sBRes = sMsgErrLog;
				sDCommand = "ReceiverPartnerID=" + DataTypeFunctions.gsCStr(lPartnerID);
				DataMethods2.glDBUpdate(oClientInfo, "tdLeads", sDCommand, "LeadID=" + lLeadID);
			}
			else
				sBRes = "ERROR:" + sMsgErrLog;
			// sBRes is overwritten by the TransferProspects outcome, so only that result is logged
			// below.
			if (BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "TransferProspects", sXMLArg, 0, 0, ref sMsgErrLog))
				sBRes = sMsgErrLog;
			else
				sBRes = "ERROR:" + sMsgErrLog;
		}
		else
			sBRes = "Lead-Verteilung hat nicht funktioniert, da entweder die Funktionalität in den Grundlagen des Lead-Managers nicht aktiviert, oder an keinen Partner weitergeleitet wurde!";
		oClientInfo.LogSysEvent("Lead-Transfer-Result:" + sBRes);
		
		return true;
		
	}
	
	/// <summary>
	/// Returns true when the name is still free in tsUsers; it does not consult the hosting side
	/// used in SaaS mode.
	/// </summary>
	public static bool bCheckLogin(ClientInfo oClientInfo, string sUserName)
	{
		bool bRet;
		bRet = !(DataMethods.gbDBExists(oClientInfo, "UserName", "tsUsers", "UserName=" + DataTools.gsStr2Sql(sUserName), wfEnumDataSources.wfDataSourceSystem));
		return bRet;
	}
	
	/// <summary>
	/// Checks the object's own login name.
	/// </summary>
	public bool bCheckLogin(ClientInfo oClientInfo)
	{
		return bCheckLogin(oClientInfo, sUserID);
	}
		
	/// <summary>
	/// Starts a cloud registration. It stores the raw dialog parameters as the client value
	/// ASPCloudRegDlgParams, mails a notice to a fixed internal address, and posts a
	/// RegCloudCustomer request to the URL in the CloudRegisterServiceURL setting. It returns false
	/// only when that URL is missing, after the notice was already sent; a service error is logged
	/// and still returns true.
	/// </summary>
	public bool gbStartCloudReg(ClientInfo oClientInfo, string sDlgParams)
	{
		ClientValues.gbSetClientValue(oClientInfo, "ASPCloudRegDlgParams", sDlgParams);
		
		// E-Mail
		string sMailText;
		sMailText = "";
		sMailText += "<html>";
		sMailText += "<body>";
		sMailText += "<div>Ein neuer Anwender hat sich auf dem Cloud-Server registriert.</div>";
		sMailText += "<div>&nbsp;</div>";
		sMailText += "<div>" + sEmail + "</div>";
		sMailText += "<div>" + sUserTitle + " " + sUserProfession + " " + sFirstName + " " + sLastName + "</div>";
		sMailText += "<div>" + sCompany + "</div>";
		sMailText += "<div>Tel: " + sUserPhone + "</div>";
		// A referrer is both added to the notice and saved as the client value
		// ASPCloudRegUserReferrer.
		if (oMember.get_sProp("UserReferrer", "").bIsNotNullOrEmpty()) {
			sMailText += "<div>Empfohlen durch:" + oMember.get_sProp("UserReferrer", "") + "</div>";
			sMailText += "<div>&nbsp;</div>";
			ClientValues.gbSetClientValue(oClientInfo, "ASPCloudRegUserReferrer", oMember.get_sProp("UserReferrer", ""));
		}
		sMailText += "</body>";
		// Mail type 1 makes gSendMail use the fixed address as sender and the configured account
		// mailbox as recipient.
		gSendMail(oClientInfo, "abo@dorrador.example", "Neue Cloud Registrierung", sMailText, true, 1);


		// Web-Service
		string sURL;
		sURL = Sys.Main.Settings.gsGetSetting(oClientInfo, "CloudRegisterServiceURL", "");
		string sError;
		sError = "";
		if (sURL.bIsNullOrEmpty()) {
			oClientInfo.LogSysEvent("RegisterCloud No Service URL Found");
			return false;
		}

		string sData;
		sData = "";
		sData += "<Data>";
		sData += "<Cmd>RegCloudCustomer</Cmd>";
		// Each value in the service request is XML-encoded.
		sData += "<EMail>" + XmlFunctions.gsXMLEncode(sEmail) + "</EMail>";
		sData += "<Title>" + XmlFunctions.gsXMLEncode(sUserTitle) + "</Title>";
		sData += "<Prof>" + XmlFunctions.gsXMLEncode(sUserProfession) + "</Prof>";
		sData += "<FirstName>" + XmlFunctions.gsXMLEncode(sFirstName) + "</FirstName>";
		sData += "<LastName>" + XmlFunctions.gsXMLEncode(sLastName) + "</LastName>";
		sData += "<Company>" + XmlFunctions.gsXMLEncode(sCompany) + "</Company>";
		sData += "<Phone>" + XmlFunctions.gsXMLEncode(sUserPhone) + "</Phone>";
		sData += "</Data>";

		string sResult = "";
		// The request is sent as SaaSGORegister with the same XML in both payload parameters, and
		// the result is only logged.
		BusinessLinks.gbDirectSendXML(sURL, ref sError, "dorrador", "PARTNER_ID_PLACEHOLDER", 1400, "PARTNER_ID_PLACEHOLDER", "SaaSGORegister", sData, sData, ref sResult);

		if(sError.bIsNullOrEmpty() || sError == "OK") oClientInfo.LogSysEvent("RegisterCloud Success");
		else		 								   oClientInfo.LogSysEvent("RegisterCloud Error: " + sError + " " + sResult);

		return true;
	}
	
	/// <summary>
	/// Processes a cloud order in sequence: mails a priced order summary, stores UserCount and
	/// UserAbo in oMember, posts ProcessCloudAbo with address, bank and package data, starts
	/// database creation on a separate thread, and then mails the customer confirmation. It returns
	/// false when the service URL is missing or the thread cannot be started. Neither the database
	/// creation nor the service result affects the return value.
	/// </summary>
	public bool gbProcessCloudReg(ClientInfo oClientInfo, string sDlgParams)
	{
		// E-Mail
		string sMailText;
		sMailText = "";
		sMailText += "<html>";
		sMailText += "<body>";
		sMailText += "<div>Neue Public-Cloud-Bestellung:</div>";
		sMailText += "<div>&nbsp;</div>";
		sMailText += "<div>" + sEmail + "</div>";
		sMailText += "<div>" + sUserTitle + " " + sUserProfession + " " + sFirstName + " " + sLastName + "</div>";
		sMailText += "<div>" + sCompany + "</div>";
		sMailText += "<div>Tel: " + sUserPhone + "</div>";
		sMailText += "<div>&nbsp;</div>";
		sMailText += "<div>" + sStreet + "</div>";
		sMailText += "<div>" + sCountry + " " + sPostalCode + " " + sCity + "</div>";
		sMailText += "<div>&nbsp;</div>";
		if (oMember.get_sProp("UserReferrer", "").bIsNotNullOrEmpty()) {
			sMailText += "<div>Empfohlen durch:" + oMember.get_sProp("UserReferrer", "") + "</div>";
			sMailText += "<div>&nbsp;</div>";
		}

		sMailText += "<div>&nbsp;</div>";
		sMailText += "<div>Abo:</div>";
		sMailText += "<table>";
		decimal dTotal;
		dTotal = new decimal(0);
		string sItemTotal;
		int lCount;
		lCount = 0;
		int lAbo;
		lAbo = 0;
		// Package counts live in oMember as Count21 to Count27; only positive counts are listed
		// and priced.
		for (int i = 21; i <= 27; i++) {
			int lItemCount = oMember.get_lProp("Count" + DataTypeFunctions.gsCStr(i), 0);
			if (lItemCount > 0) {
				string sItem = "";
				if (i == 21) sItem = "TeamON!";
				if (i == 22) sItem = "BusinessON!";
				if (i == 23) sItem = "GlobalON!";
				if (i == 24) sItem = "FactoryON!";
				if (i == 25) sItem = "ServiceON!";
				if (i == 26) sItem = "HRM";
				if (i == 27) sItem = "POS";
				// lAbo ends as the highest package number below 25 with a positive count. For
				// example, Count22 = 3 and Count24 = 1 give lAbo 24; an order of add-ons only
				// leaves it 0.
				if (i < 25) lAbo = i;

				// The line total is the discounted unit price times the count. For example,
				// Count21 = 12 gets 9 percent off 45, which is 40.95, and 12 × 40.95 = 491.40.
				decimal dPrice = gcCalcSinglePrice(i, lItemCount);
				dPrice *= lItemCount;
				sItemTotal = DataTypeFunctions.gsFormatNumber(dPrice, 2);
				dTotal += dPrice;
				sMailText += "<tr><td>" + sItem + "</td><td>" + lItemCount + " User</td><td style='text-align:right'>" + sItemTotal + " EUR</td></tr>";
				lCount += lItemCount;
			}
		}
		sItemTotal = DataTypeFunctions.gsFormatNumber(dTotal, 2);
		sMailText += "<tr><td></td><td>Gesamt</td><td style='text-align:right'>" + sItemTotal + " EUR</td></tr>";
		sMailText += "</table>";
		sMailText += "</body>";
		
		string sSubject;
		sSubject = "Neue Public-Cloud Bestellung";
		if (sCompany.bIsNotNullOrEmpty()) {
			sSubject += " " + sCompany;
		} else {
			sSubject += " " + sEmail;
		}

		// As in gbStartCloudReg, mail type 1 sends from the fixed address to the configured
		// account mailbox.
		gSendMail(oClientInfo, "abo@dorrador.example", sSubject, sMailText, true, 1);


		// Member-Data aufbereiten
		oMember.set_Prop("UserCount", lCount);
		// These two values must be in oMember before the thread starts, because _mRunCreateDB
		// reads UserAbo as the package ID and UserCount as the user count.
		oMember.set_Prop("UserAbo", lAbo);


		// Web-Service
		string sURL;
		sURL = Sys.Main.Settings.gsGetSetting(oClientInfo, "CloudRegisterServiceURL", "");
		string sError;
		sError = "";
		// A missing service URL ends the method after the order mail, before the database is
		// created or the confirmation is sent.
		if (sURL.bIsNullOrEmpty()) {
			oClientInfo.LogSysEvent("RegisterCloud No Service URL Found");
			return false;
		}

		string sData;
		sData = "";
		sData += "<Data>";
		sData += "<Cmd>ProcessCloudAbo</Cmd>";
		sData += "<EMail>" + XmlFunctions.gsXMLEncode(sEmail) + "</EMail>";
		sData += "<Title>" + XmlFunctions.gsXMLEncode(sUserTitle) + "</Title>";
		sData += "<Prof>" + XmlFunctions.gsXMLEncode(sUserProfession) + "</Prof>";
		sData += "<FirstName>" + XmlFunctions.gsXMLEncode(sFirstName) + "</FirstName>";
		sData += "<LastName>" + XmlFunctions.gsXMLEncode(sLastName) + "</LastName>";
		sData += "<Company>" + XmlFunctions.gsXMLEncode(sCompany) + "</Company>";
		sData += "<Phone>" + XmlFunctions.gsXMLEncode(sUserPhone) + "</Phone>";
		sData += "<Street>" + XmlFunctions.gsXMLEncode(sStreet) + "</Street>";
		sData += "<PostalCode>" + XmlFunctions.gsXMLEncode(sPostalCode) + "</PostalCode>";
		sData += "<City>" + XmlFunctions.gsXMLEncode(sCity) + "</City>";
		sData += "<Country>" + XmlFunctions.gsXMLEncode(sCountry) + "</Country>";
		sData += "<EUVAT>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("UserVATID", "")) + "</EUVAT>";
		sData += "<IBAN>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("UserIBAN", "")) + "</IBAN>";
		sData += "<BIC>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("UserBIC", "")) + "</BIC>";
		sData += "<BankAccountOwner>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("BankAccountOwner", "")) + "</BankAccountOwner>";
		sData += "<InvoiceMail>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("UserInvoiceEMail", "")) + "</InvoiceMail>";
		sData += "<Referrer>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("UserReferrer", "")) + "</Referrer>";
		sData += "<Newsletter>" + XmlFunctions.gsXMLEncode(oMember.get_sProp("UserNewsletter", "")) + "</Newsletter>";
		sData += "<UserAbo>" + oMember.get_lProp("UserAbo", 0) + "</UserAbo>";
		sData += "<UserCount>" + oMember.get_lProp("UserCount", 0) + "</UserCount>";
		// All seven counts are sent, zeros included.
		for (int i = 21; i <= 27; i++) {
			sData += "<Count" + i + ">" + oMember.get_lProp("Count" + i, 0) + "</Count" + i + ">";
		}
		sData += "</Data>";

		string sResult = "";
		BusinessLinks.gbDirectSendXML(sURL, ref sError, "dorrador", "PARTNER_ID_PLACEHOLDER", 1400, "PARTNER_ID_PLACEHOLDER", "SaaSGORegister", sData, sData, ref sResult);

		if (sError.bIsNullOrEmpty() || sError == "OK") oClientInfo.LogSysEvent("RegisterCloud Success");
		else oClientInfo.LogSysEvent("RegisterCloud Error: " + sError + " " + sResult);


		// Datenbank anlegen
		try {
			ClientInfo oCloudClientInfo;
			// The thread gets its own client context, obtained with the same client ID and
			// application and given the request's application name and path.
			oCloudClientInfo = ClientLogin.goGetClientInfo(oClientInfo.sClientID, oClientInfo.sAppName);
			oCloudClientInfo.sAppName = oClientInfo.sAppName;
			oCloudClientInfo.sAppPath = oClientInfo.sAppPath;
			object par;
			// The thread receives a three-element array in the order _mRunCreateDB unpacks it:
			// context, request XML, this object.
			par = new object[3] {oCloudClientInfo, sData, this};
			Thread oThread;
			oThread = new System.Threading.Thread(_mRunCreateDB);
			// Copying the cultures keeps number and date formatting on the background thread the
			// same as in the request.
			oThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
			oThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
			oThread.Start(par);
		}
		catch{
			// Returning here skips the confirmation mail.
			return false;
		}


		// Bestätigungs-Email an User senden
		gSendConfirmationMail(oClientInfo);

		return true;
	}

	/// <summary>
	/// Mails the customer an HTML order confirmation listing each package with a positive count and
	/// its monthly price, plus a total. It sends with mail type 0 and attachments enabled, so the
	/// cloud documents are attached when the fallback sender is used.
	/// </summary>
	public void gSendConfirmationMail(ClientInfo oClientInfo)
	{
		// Email-Text
		string sSubject;
		string sMailText;
		sSubject = "Bestätigung über Ihre Bestellung bei dorrador";
		sMailText = "<html>";
		sMailText += "<head>";
		sMailText += "</head>";
		sMailText += "<body>";
		sMailText += "<div style='font-size:10.0pt;font-family:\"Arial\",sans-serif;color:#575656'>";
		sMailText += "<div>";
		// The salutation matches the exact titles "Herr" and "Frau" and puts the profession before
		// the last name; any other title gets the general form.
		if (sUserTitle == "Herr") sMailText += "Sehr geehrter Herr " + sUserProfession + " " + sLastName + ",";
		else if (sUserTitle == "Frau") sMailText += "Sehr geehrte Frau " + sUserProfession + " " + sLastName + ",";
		else sMailText += "Sehr geehrte Damen und Herren,";
		sMailText += "</div>";
		sMailText += "<div>";
		sMailText += "<br><br>vielen Dank, dass Sie sich für die dorrador Cloud ERP-Software entschieden haben!<br>";
		sMailText += "Im Anhang finden Sie erneut die Nutzungsbedingungen, Vertragsbedingungen und die TOM.<br><br>";
		sMailText += "</div>";
		sMailText += "<div>";
		sMailText += "Folgende Pakete in der Public Cloud haben Sie ab sofort bei uns gebucht:<br><br>";
		sMailText += "</div>";
		sMailText += "<div>";
		sMailText += "<table style='font-size:10.0pt;font-family:\"Arial\",sans-serif;color:#575656'>";
		decimal dTotal;
		dTotal = new decimal(0);
		string sItemTotal;
		int lCount;
		lCount = 0;
		int lAbo;
		lAbo = 0;
		// Uses the same package loop and pricing as gbProcessCloudReg, so the prices in the staff
		// mail and the customer mail agree.
		for (int i = 21; i <= 27; i++) {
			int lItemCount = oMember.get_lProp("Count" + DataTypeFunctions.gsCStr(i), 0);
			if (lItemCount > 0) {
				string sItem = "";
				if (i == 21) sItem = "TeamON!";
				if (i == 22) sItem = "BusinessON!";
				if (i == 23) sItem = "GlobalON!";
				if (i == 24) sItem = "FactoryON!";
				if (i == 25) sItem = "ServiceON!";
				if (i == 26) sItem = "HRM";
				if (i == 27) sItem = "POS";
				if (i < 25) lAbo = i;
			
				decimal dPrice = gcCalcSinglePrice(i, lItemCount);
				dPrice *= lItemCount;
				sItemTotal = DataTypeFunctions.gsFormatNumber(dPrice, 2);
				dTotal += dPrice;
				sMailText += "<tr><td>" + sItem + "</td><td>" + lItemCount + " User</td><td style='text-align:right'>" + sItemTotal + " EUR/Monat</td></tr>";
				lCount += lItemCount;
			}
		}
		sItemTotal = DataTypeFunctions.gsFormatNumber(dTotal, 2);
		sMailText += "<tr><td></td><td>Gesamt</td><td style='text-align:right'>" + sItemTotal + " EUR/Monat</td></tr>";
		sMailText += "</table>";

		sMailText += "</div>";
		sMailText += "<div>";
		sMailText += "<br><br>Mit separater E-Mail haben Sie Zugangsdaten zu Ihrer Datenbank erhalten. Abo-Anpassungen können Sie ganz einfach in Ihrer Software unter Administration -> Benutzerverwaltung -> Abo-Verwaltung in der Registerkarte Abonnement vornehmen.";
		sMailText += "</div>";
		sMailText += "<div>";
		sMailText += "<br><br>Wir wünschen Ihnen viel Erfolg mit unserer Software!";
		sMailText += "</div>";
		
		sMailText += "<div>";
		sMailText += "<br><br>Mit freundlichen Grüßen,<br><br>Ihr dorrador-Team<br><br>";
		sMailText += "</div>";
		sMailText += "<div>";
		sMailText += "<table class=\"MsoNormalTable\" border=\"0\" cellpadding=\"0\"><tbody><tr><td style=\"padding: 7.5pt .75pt .75pt..75pt\"><p class=\"MsoNormal\"><span style=\"font-size:10.0pt; font-family:&quot;Arial&quot;,sans-serif; color:#575656\">dorrador International GmbH<br>Musterstraße 1&nbsp;▪ 12345 Musterstadt ▪ Deutschland<br><img border=\"0\" width=\"13\" id=\"_x0000_i1026\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/icn_phone.png\">&nbsp; +49(30)1234567-0<br><img border=\"0\" width=\"13\" id=\"_x0000_i1027\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/icn_mail.png\">&nbsp; <a href=\"mailto:abo@dorrador.example\" target=\"_blank\"><strong><span style=\"font-family:&quot;Arial&quot;,sans-serif;color:#1B9DD7;font-weight:normal;text-decoration:none\">abo@dorrador.example</span></strong></a><o:p></o:p></span></p></td><td style=\"padding:7.5pt .75pt .75pt 30.0pt\"><p class=\"MsoNormal\"><span style=\"font-size:10.0pt;font-family:&quot;Arial&quot;,sans-serif;color:#575656\">Geschäftsführung:<br>Max Mustermann, Erika Musterfrau<br>AG Musterstadt ▪ HRB 000000<br>USt-ID: DE 000000000<o:p></o:p></span></p></td></tr><tr><td colspan=\"2\" style=\"padding:7.5pt .75pt .75pt .75pt\"><div><p class=\"MsoNormal\"><span style=\"font-size:11.5pt;font-family:&quot;Arial&quot;,sans-serif;color:#575656\"><a href=\"https://www.dorrador.example/\" target=\"_blank\"><strong><span style=\"font-family:&quot;Arial&quot;,sans-serif;color:#1B9DD7;text-decoration:none\">www.dorrador.example</span></strong></a><o:p></o:p></span></p></div><div><p class=\"MsoNormal\"><span style=\"font-size:10.0pt;font-family:&quot;Arial&quot;,sans-serif;color:#575656\"><a href=\"https://www.facebook.com/dorradorInt\" target=\"_blank\"><span style=\"text-decoration:none\"><img border=\"0\" width=\"25\" id=\"_x0000_i1028\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/social_facebook.png\"></span></a>&nbsp; <a href=\"https://www.linkedin.com/company-beta/000000/\" target=\"_blank\"><span style=\"text-decoration:none\"><img border=\"0\" width=\"25\" id=\"_x0000_i1029\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/social_linkedin.png\"></span></a>&nbsp; <a href=\"https://www.xing.com/companies/dorradorinternationalgmbh?sc_o=da980_e\" target=\"_blank\"><span style=\"text-decoration:none\"><img border=\"0\" width=\"25\" id=\"_x0000_i1030\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/social_xing.png\"></span></a>&nbsp; <a href=\"https://twitter.com/dorradorInt\" target=\"_blank\"><span style=\"text-decoration:none\"><img border=\"0\" width=\"25\" id=\"_x0000_i1031\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/social_twitter.png\"></span></a>&nbsp; <a href=\"https://www.youtube.com/user/dorradorInt\" target=\"_blank\"><span style=\"text-decoration:none\"><img border=\"0\" width=\"25\" id=\"_x0000_i1032\" src=\"https://www.dorrador.example/inside/CustomUpload/374O357O340O370O356O369O350O364O376O357O352O354O371O366O369O376O326O364O353O327O/social_youtube.png\"></span></a><o:p></o:p></span></p></div></td></tr></tbody></table>";
		sMailText += "</div>";
		sMailText += "<div>";
		sMailText = sMailText ?? "";
		sMailText += "</div>";

		sMailText += "</div>";
		sMailText += "</body>";
		
		// E-Mail senden
		gSendMail(oClientInfo, sEmail, sSubject, sMailText, true, 0, true);

	}


	// Kleiner Helper, der ausschließlich vom Cloud-Registration Prozess verwendet werden sollte.
	// Da es sich hierbei noch um Altlasten aus der Preisgestaltung "Gruppe1/2/3" handelt,
	// mussten Staffelungen eingestellt werden, damit die Zahlen auch bei vielen Usern noch passen.
	// In einem Zuge soll hier aber auch eine Userbegrenzung der Edition vorgenommen werden!
	public static string gsCalcPrice(ClientInfo oClientInfo, int lPackage, int lUserCount)
	{
		// Returns the total for one package as "OK;" plus a translated message, or just "OK;" when
		// the total is 0, as for an unknown package or zero users. For example, package 22 with 20
		// users costs 89 less 20 percent, which is 71.20, times 20 = 1424.00.
		decimal dPrice = gcCalcSinglePrice(lPackage, lUserCount);
		dPrice *= lUserCount;

		if (dPrice == 0) return "OK;";

		string sMsg;
		sMsg = Dictionary.gsTranslate(oClientInfo, "Gesamtpreis: $1 EUR (zzgl. USt)");
		sMsg = sMsg.Replace("$1", DataTypeFunctions.gsFormatNumber(dPrice, 2));
		return "OK;" + sMsg;
	}

	/// <summary>
	/// Returns the monthly per-user price for a package, rounded commercially to two decimals.
	/// </summary>
	public static decimal gcCalcSinglePrice(int lPackage, int lUserCount)
	{
		decimal dPrice;
		dPrice = new decimal(0);

		// Numbers above 20 are shifted down, so 21 to 27 and 1 to 7 name the same packages; any
		// other value gets price 0.
		if (lPackage > 20) lPackage -= 20;
		switch (lPackage) {
			case 1:
				dPrice = 45;
				break;
			case 2:
				dPrice = 89;
				break;
			case 3:
				dPrice = 110;
				break;
			case 4:
				dPrice = 166;
				break;
			case 5:
				dPrice = 55;
				break;
			case 6:
				dPrice = 35;
				break;
			case 7:
				dPrice = 45;
				break;
		}


		decimal dDiscount;
		dDiscount = new decimal(0);
		// Discount tiers by user count: 25 percent for 50 or more, 20 percent for 20 to 49, 9
		// percent for 10 to 19, and none below 10. For example, 10 users of package 26 pay 35 ×
		// 0.91 = 31.85 each.
		if (lUserCount >= 50) dDiscount = Convert.ToDecimal(0.25);
		else if (lUserCount >= 20) dDiscount = Convert.ToDecimal(.2);
		else if (lUserCount >= 10) dDiscount = Convert.ToDecimal(.09);

		dPrice = dPrice * (1 - dDiscount);

		return DataTypeFunctions.gcRound(dPrice, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
	}

	/// <summary>
	/// Thread body that creates the customer database. It unpacks context, request XML and user,
	/// picks a free database name, creates the database with the ordered package and user count,
	/// applies the template, registers it and creates the first database user. Bad arguments end it
	/// silently, other failures are logged on the cloud context, and no result is returned to the
	/// request thread.
	/// </summary>
	private static void _mRunCreateDB(object args)
	{
		ClientInfo oCloudClientInfo = null;
		string sData = "";
		DemoUser oDemoUser;
		try {
			Array myArray = new object[3];
			myArray = ((Array) (args));
			oCloudClientInfo = (ClientInfo) myArray.GetValue(0);
			sData = (string) myArray.GetValue(1);
			oDemoUser = (DemoUser) myArray.GetValue(2);
			// Must be set before msGetEdition runs below, because that method reads its lookups
			// through this field.
			oDemoUser.oClientInfo = oCloudClientInfo;
		}
		catch {
			return;
		}
		
		AdminInfo oAdminInfo;
		oAdminInfo = new AdminInfo();
		string sAppName;
		// Administration settings come from the registry for the first configured application
		// instance.
		sAppName = oAdminInfo.oAppInstances[0].sName;
		oAdminInfo.InitFromRegistry(sAppName);
		AppInstance oAppInstance;
		oAppInstance = new AppInstance(oAdminInfo, sAppName);
		ToolFunctions.gbInitfromRegistry(sAppName);
		
        string sCompany;
        string sEmail;
        string sCountry;

        sCompany = oDemoUser.sCompany;
        sEmail = oDemoUser.sEmail;
        sCountry = oDemoUser.sCountry;

        string sDatabase;
		string sAdmin;

		// new database name for user
		sDatabase = "wfUser_" + ToolFunctions.sTrimALL(sCompany);
		// The name is wfUser_ plus the company passed through ToolFunctions.sTrimALL, cut to 29
		// characters.
		sDatabase = StringFunctions.Left(sDatabase, 29);
		sEmail = StringFunctions.Replace(sEmail, " ", "", true);
		string sExt;
		int j;
		sExt = "";
		j = 0;
		// A numeric suffix is appended until no database with that name exists. For example, if
		// the base name and base1 both exist, base2 is used, so the final name can exceed 29
		// characters.
		while (ToolFunctions.gbCheckDBExists(oAdminInfo, sDatabase + sExt)) {
			j++;
			sExt = DataTypeFunctions.gsCStr(j);
		}
		sDatabase += sExt;
		// The company name also serves as the admin value passed to database creation and
		// registration.
		sAdmin = sCompany;
		
		string sTemplate;
		sTemplate = "wfTemplateData";

        int lPackageID;
        int lUserCount;
        string sPasswd = "";

        // The package and user count come from oMember, where gbProcessCloudReg stored them; 0 is
        // used when they are absent.
        lPackageID = oDemoUser.oMember.get_lProp("UserAbo", 0);
        lUserCount = oDemoUser.oMember.get_lProp("UserCount", 0);

        // create database
        if (ToolFunctions.gbCreateDatabase(oAppInstance, sDatabase, sAdmin, null, null, wfEnumAdminDatabaseTypes.wfDatabaseTypeUser, "", false, lUserCount, lUserCount, 0, 0, 0, lPackageID))
        {

            // apply template
            bool bSuc;
            // Registration and user creation run only when the template was applied.
            bSuc = ToolFunctions.gbApplyTemplate(oAppInstance, sDatabase, sTemplate, "");
            if (bSuc)
            {

                // register
                ToolFunctions.gbRegDatabase(oAppInstance, sDatabase, sAdmin, "", lUserCount, lUserCount, 0, 0, 0, lPackageID, oDemoUser);
            }

            if (bSuc)
            {

                // create user
                DatabaseUser oDataUser;
                oDataUser = new DatabaseUser();
                string sEdition;
                // The edition string is built from the order counts by msGetEdition.
                sEdition = oDemoUser.msGetEdition();
                // The request XML is wrapped in a DlgParams element so that
                // DatabaseUser.gbInitFromXML can read the posted fields. The explicit assignments
                // that follow then override the login, which becomes the e-mail address, and the
                // contact data.
                sData = StringFunctions.Replace(sData, "<Data>", "<Data><DlgParams>", false);
                sData = StringFunctions.Replace(sData, "</Data>", "</DlgParams></Data>", false);
                oDataUser.gbInitFromXML(oCloudClientInfo, sData);
                oDataUser.lPackageID = lPackageID;
                oDataUser.sUserID = oDemoUser.sEmail;
                oDataUser.sUserLanguage = oDemoUser.sUserLanguage;
                oDataUser.sUserEmail = oDemoUser.sEmail;
                oDataUser.sFirstName = oDemoUser.sFirstName;
                oDataUser.sLastName = oDemoUser.sLastName;
                oDataUser.sAddrTitle = oDemoUser.sUserTitle;
                oDataUser.sCompany = oDemoUser.sCompany;
                oDataUser.sStreet = oDemoUser.sStreet;
                oDataUser.sPostalCode = oDemoUser.sPostalCode;
                oDataUser.sCity = oDemoUser.sCity;
                oDataUser.sCountry = oDemoUser.sCountry;
                oDataUser.lUserCount = lUserCount;

                string sError;
                // The result text is only logged, whatever it is.
                sError = oDataUser.gsAddNewDatabaseUser(oCloudClientInfo, sDatabase, sEdition, true);

                oCloudClientInfo.LogSysEvent("CloudReg.gsAddNewDatabaseUser: " + sError);

                sPasswd = oDataUser.sPWD;

                ToolFunctions.gbSetProperties(oAppInstance, sDatabase, oDataUser, true);
            }

            if (bSuc == false)
            {
                oCloudClientInfo.LogSysEvent("Es ist ein Fehler beim Anlegen des Datenbankbenutzers aufgetreten. " + sDatabase + " / " + sEmail);
            }



        }
        else
        {
            oCloudClientInfo.LogSysEvent("Es ist ein Fehler beim Anlegen der Datenbank aufgetreten. " + sDatabase);
        }



    }

    /// <summary>
    /// Builds the edition list from the order counts. A positive count for package 21 to 24 sets
    /// the list to that package's Edition from tsSaaSPackages, replacing earlier text, and a
    /// positive count for 25, 26 or 27 appends a fixed code. For example, positive Count22 and
    /// Count26 give package 22's edition followed by ",HRM7"; add-ons alone give a list starting
    /// with a comma.
    /// </summary>
    public string msGetEdition()
    {
        string sRet = "";
        for (int i = 21; i <= 27; i++)
        {
            int lItemCount = oMember.get_lProp("Count" + DataTypeFunctions.gsCStr(i), 0);
            if (lItemCount > 0)
            {
                //For multihosting the edition is stored in the DB:
                if (i < 25)
                {
                    // Reads through the oClientInfo field, not a parameter, so that field must be
                    // set before this method runs.
                    sRet = DataMethods.gsGetDBValue(oClientInfo, "Edition", "tsSaaSPackages", "PackageID=" + i, "", wfEnumDataSources.wfDataSourceSystem);
                }
                else if (i == 25)
                {
                    sRet += ",TAB1";
                }
                else if (i == 26)
                {
                    sRet += ",HRM7";
                }
                else if (i == 27)
                {
                    sRet += ",POS1";
                }
            }
        }

        return sRet;
    }

	}
}
