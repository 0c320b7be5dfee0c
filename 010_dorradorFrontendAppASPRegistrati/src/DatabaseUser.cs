/*
 * Registers users of a hosted subscription service. It holds one user's personal, company, bank
 * and package data in private fields, which are filled from XML, from a tsUsers row or from a
 * tdHosting row. It writes that data as rows in system tables (tsUsers, tsUserDatabases,
 * tsUserAccountData, tsUserEditions) and client tables (addresses, customers, contacts, contracts,
 * employees, resources). The master-user and additional-user paths share this state: initials from
 * gsCalcInitials must exist before the password hash, which is keyed by them, and gsXml serialises
 * the state (plus every oMember property) for the account insert and for event handlers. Each path
 * raises before and after events that can veto it, builds mails with gsCreateBody or
 * gsCreateBodyPwdMail and sends them through gSendMail. The file also holds seat checks for
 * editions and packages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Email;
using wfXmlDocument = dorrador.Sys.Xml.XmlDocument;
using wfXmlNode = dorrador.Sys.Xml.XmlNode;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.ASPRegistration {
	/// <summary>
	/// Mutable state for one registration. The add methods overwrite fields such as msUserID, msPWD
	/// and msUserInitials as they run and never reset the others, so an instance reused for a
	/// second user keeps values such as msCountry from the first.
	/// </summary>
	public class DatabaseUser {
		/// <summary>
		/// Bank details. The gsAddNewMasterUser overload taking sLeadDescOverride fills them from
		/// tdHosting and writes a tdBankData row only when sBank or sBankNumber is non-empty.
		/// gsCreateBody lists each non-empty one in the sales mail table.
		/// </summary>
		public string sBank {
			get { return msBank; }
			set { msBank = value; }
		}
		private string msBank;
		public string sBankNumber {
			get { return msBankNumber; }
			set { msBankNumber = value; }
		}
		private string msBankNumber;
		public string sBankAccountNumber {
			get { return msBankAccountNumber; }
			set { msBankAccountNumber = value; }
		}
		private string msBankAccountNumber;
		public string sBankAccountOwner {
			get { return msBankAccountOwner; }
			set { msBankAccountOwner = value; }
		}
		private string msBankAccountOwner;
		/// ---------------------------------------------------------------------------------------
		/// <summary>
		/// Soll das Paket noch gespeichert werden, denn der Name und die ID muss aus der Datenbank
		/// geholt werden.
		/// </summary>
		/// ---------------------------------------------------------------------------------------
		public string sPackageName { 
			// Set from the package ID in both add paths and in gbInitFromXML. It appears in the
			// contract description, the mail texts and the sales table as the product name.
			get { return msPackageName; }
			set { msPackageName = value; }
		}
		private string msPackageName;
		/// <summary>
		/// Read as lPackageID by the contract-date logic of gsAddNewMasterUser, where package 10
		/// gives a term starting today, and by gsAddNewDatabaseUser, where values below 20 pull the
		/// address from general properties. gbInitFromXML sets only the package name, never this
		/// ID.
		/// </summary>
		public int lPackageID {
			get { return mlPackageID; }
			set { mlPackageID = value; }
		}
		private int mlPackageID;
		/// <summary>
		/// Total seat count copied from tdHosting. gsCreateBody shows it in the sales table, and in
		/// the plain-text welcome when the user type is not 0.
		/// </summary>
		public int lUserCount {
			get { return mlUserCount; }
			set { mlUserCount = value; }
		}
		private int mlUserCount;
		/// <summary>
		/// Seat counts per bundle size (UserCount1, 3, 5, 10) from tdHosting. They are passed
		/// together to gsGetPriceCalc, and each gets a row in the sales table only when greater
		/// than 0.
		/// </summary>
		public int lUserCount1 {
			get { return mlUserCount1; }
			set { mlUserCount1 = value; }
		}
		private int mlUserCount1;
		public int lUserCount3 {
			get { return mlUserCount3; }
			set { mlUserCount3 = value; }
		}
		private int mlUserCount3;
		public int lUserCount5 {
			get { return mlUserCount5; }
			set { mlUserCount5 = value; }
		}
		private int mlUserCount5;
		public int lUserCount10 {
			get { return mlUserCount10; }
			set { mlUserCount10 = value; }
		}
		private int mlUserCount10;

		/// <summary>
		/// Set by gsAddNewMasterUser. gsCreateBody uses it to look up the tdHosting Guid as the
		/// first server value.
		/// </summary>
		public int lHostingID {
			get { return mlHostingID; }
			set { mlHostingID = value; }
		}
		private int mlHostingID;
     
		/// <summary>
		/// Price string from ToolFunctions.gsGetPriceCalc. gsAddNewMasterUser uses it only as the
		/// start value for the gross price calculation.
		/// </summary>
		public string sPackagePrice {
			get { return msPackagePrice; }
			set { msPackagePrice = value; }
		}
		private string msPackagePrice;

		public string sCompany {
			get { return msCompany; }
			set { msCompany = value; }
		}
		private string msCompany;
		public string sCompany2 {
			get { return msCompany2; }
			set { msCompany2 = value; }
		}
		private string msCompany2;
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
		public string sWebsite {
			get { return msWebsite; }
			set { msWebsite = value; }
		}
		private string msWebsite;
		public string sCompanyEmail {
			get { return msCompanyEmail; }
			set { msCompanyEmail = value; }
		}
		private string msCompanyEmail;
		public string sPhoneNr {
			get { return msPhoneNr; }
			set { msPhoneNr = value; }
		}
		private string msPhoneNr;
		/// <summary>
		/// No public accessor. The master path derives it from the package ID and writes "x" when
		/// it is empty before touching tsUserEditions. gsXml emits it as UserEdition.
		/// </summary>
		private string msEdition;
		public string sFaxNr {
			get { return msFaxNr; }
			set { msFaxNr = value; }
		}
		private string msFaxNr;

		/// <summary>
		/// Property bag created on first access. gbInitFromXML stores every input node here,
		/// gsAddNewMasterUser sets UserTitle, gsCreateBody reads UserTitle and UserProfession, and
		/// gsXml writes each property as its own element.
		/// </summary>
		public DynamicObject oMember {
			get {
				if ( moDynamic == null ) {
					moDynamic = new DynamicObject(); 
				}
				return moDynamic;
			}
		}
		private DynamicObject moDynamic;
		/// <summary>
		/// Key that ties tsUsers, tsUserDatabases, tsUserEditions, tsDatabaseUsers, employees and
		/// resources together. gsCalcInitials produces it as two letters plus a three-digit number,
		/// for example "AB001".
		/// </summary>
		public string sUserInitials {
			get { return msUserInitials; }
			set { msUserInitials = value; }
		}
		private string msUserInitials;
		public string sUserID {
			get { return msUserID; }
			set { msUserID = value; }
		}
		private string msUserID;
		/// <summary>
		/// Plain password. It is hashed together with the initials before it goes into tsUsers, but
		/// it also appears in gsXml output and in the mail bodies.
		/// </summary>
		public string sPWD {
			get { return msPWD; }
			set { msPWD = value; }
		}
		private string msPWD;
		public string sUserEmail {
			get { return msUserEmail; }
			set { msUserEmail = value; }
		}
		private string msUserEmail;
		public string sAddrTitle {
			get { return msAddrTitle; }
			set { msAddrTitle = value; }
		}
		private string msAddrTitle;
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
		/// <summary>
		/// Written to tsUsers as 0 or 1 through glCInt. gsAddNewMasterUser always forces it to
		/// true.
		/// </summary>
		public bool bNewsletter {
			get { return mbNewsletter; }
			set { mbNewsletter = value; }
		}
		private bool mbNewsletter;
		/// <summary>
		/// When true, both add paths append ",&lt;BR&gt;" to the salutation line.
		/// gsAddNewDatabaseUser sets it to true itself before doing anything else.
		/// </summary>
		public bool bNewsHTMLFormat {
			get { return mbNewsHTMLFormat; }
			set { mbNewsHTMLFormat = value; }
		}
		private bool mbNewsHTMLFormat;
		public string sUserLanguage {
			get { return msUserLanguage; }
			set { msUserLanguage = value; }
		}
		private string msUserLanguage;
		public string sUserPhone {
			get { return msUserPhone; }
			set { msUserPhone = value; }
		}
		private string msUserPhone;
		public string sUserMobile {
			get { return msUserMobile; }
			set { msUserMobile = value; }
		}
		private string msUserMobile;
		/// <summary>
		/// Read from the tdHosting TypeString column. gsCreateBody shows it in the sales table as
		/// the action code.
		/// </summary>
		public string sTypeString {
			get { return msTypeString; }
			set { msTypeString = value; }
		}
		private string msTypeString;

		/// <summary>
		/// Builds a DlgParams XML string for sUserName. If tdHosting has a row whose
		/// ContactUserName equals sUserName, the string is restarted and holds only that hosting
		/// record. Otherwise it holds a tsUsers record and a tsUserEditions block.
		/// </summary>
		private string msCreateXMLUserData(ClientInfo oClientInfo, string sDatabaseName, string sUserName) {
			string sRet;
			Recordset ors;

			// Returns 0 when no hosting row matches the contact user name. That 0 then flows into
			// gsDetermineEdition below.
			int lPackageID = DataMethods.glGetDBValue(oClientInfo,"PackageID","tdHosting","ContactUserName=" + DataTools.gsStr2Sql(sUserName),0,PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// The language comes from the SaaSUserLanguage system setting, with "D" as the
			// fallback when the setting is empty.
			msUserLanguage = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSUserLanguage'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
			if (msUserLanguage.bIsNullOrEmpty()) {
				msUserLanguage = "D";
			}

			// Values are concatenated as they are. UserNewsletter is fixed at 1 and InActive at 0.
			// MasterUser and AspDatabaseName both receive sDatabaseName.
			sRet = "<DlgParams>" +
					"<tsUsers><RECORD>" +
						"<UserName>" + sUserName + "</UserName>" +
						"<UserPWD>" + msPWD + "</UserPWD>" +
						"<UserDesc>" + msFirstName + " " + msLastName + "</UserDesc>" +
						"<UserEMail>" + msUserEmail + "</UserEMail>" +
						"<UserInitials/>" + 
						"<UserLanguage>" + msUserLanguage + "</UserLanguage>" +
						"<UserNewsletter>1</UserNewsletter>" +
						"<MasterUser>" + sDatabaseName + "</MasterUser>" +
						"<UserName1>" + msFirstName + "</UserName1>" +
						"<UserFunction/>" +
						"<PSANumber/>" +
						"<PSAID/>" +
						"<UserTelephone>" + msUserPhone + "</UserTelephone>" +
						"<UserFax>" + msFaxNr + "</UserFax>" +
						"<UserDivisionDesc/>" +
						"<UserDivisionID/>" +
						"<InActive>0</InActive>" +
						"<UserName2>" + msLastName + "</UserName2>" +
						"<AspDatabaseName>" + sDatabaseName + "</AspDatabaseName>" +
						"<UserAddrTitle>" + msAddrTitle + "</UserAddrTitle>" +
					"</RECORD></tsUsers>";

			sRet += "<tsUserEditions>" + StringFunctions.vbCrLf();
			sRet += "<UserInitials/>" + StringFunctions.vbCrLf();
			// The edition is derived from the package ID looked up above for this contact.
			sRet += "<Edition>" + ToolFunctions.gsDetermineEdition(lPackageID) + "<Edition>" + StringFunctions.vbCrLf();
			sRet += "</tsUserEditions>" + StringFunctions.vbCrLf();
			
			// Reassigning sRet here drops the tsUsers and tsUserEditions text built so far. Only
			// the tdHosting record, converted by gsRecord2Xml, remains.
			if (DataMethods.gbDBExists(oClientInfo,"HostingID","tdHosting","ContactUserName=" + DataTools.gsStr2Sql(sUserName),PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
				sRet = "<DlgParams>" + StringFunctions.vbCrLf();
				sRet += "<tdHosting>" + StringFunctions.vbCrLf();
				ors = DataMethods.grsGetDBRecordset(oClientInfo,"*","tdHosting","ContactUserName=" + DataTools.gsStr2Sql(sUserName),"","",PublicEnums.wfEnumDataSources.wfDataSourceClient);
				sRet += DataTools.gsRecord2Xml(ors,true);
				// The recordset is closed right after conversion, before the closing tags are
				// appended.
				ors.Close();
				sRet += "</tdHosting>" + StringFunctions.vbCrLf();
			}
			// The closing DlgParams tag is added in both branches, so the result is always a
			// complete element.
			sRet += "</DlgParams>" + StringFunctions.vbCrLf();

			return sRet;
		}


		/// <summary>
		/// Shortest overload: no lead description and no abo-only mail. It forwards to the next
		/// overload with bSendOnlyAboEmail false.
		/// </summary>
		public string gsAddNewMasterUser(ClientInfo oClientInfo, string sDatabaseName, int lHostingID, bool bSendConfirmationEmail, string sUserName = ""){
			return gsAddNewMasterUser(oClientInfo, sDatabaseName, lHostingID, bSendConfirmationEmail, false, sUserName);
		}

		/// <summary>
		/// Forwards with an empty lead description and an empty password, so the full overload
		/// generates a six-character password.
		/// </summary>
		public string gsAddNewMasterUser(ClientInfo oClientInfo, string sDatabaseName, int lHostingID, bool bSendConfirmationEmail, bool bSendOnlyAboEmail, string sUserName = "") {
			return gsAddNewMasterUser(oClientInfo, sDatabaseName, lHostingID, bSendConfirmationEmail, "", bSendOnlyAboEmail, sUserName, "");
		}

		/// <summary>
		/// Creates the master user for the tdHosting row lHostingID in database sDatabaseName. It
		/// writes the user, address, customer, bank, contact, contract, account and edition rows,
		/// sends the welcome and sales mails, and can mirror the user into the hosting instance.
		/// Returns "OK" on success, otherwise a veto text, a build message, an "ERROR…" text or an
		/// exception message. Callers must therefore test for "OK" rather than for an exception.
		/// </summary>
		public string gsAddNewMasterUser(ClientInfo oClientInfo, string sDatabaseName, int lHostingID, bool bSendConfirmationEmail, string sLeadDescOverride, bool bSendOnlyAboEmail, string sUserName = "", string sUserPWD = "") {
			DynamicObject oDyn;
			string sParams = "";
			Recordset ors;
			string sTableName, sFields, sValues, sMsg;
			string varAddrTitle;
			string sGroup = "";
			// Stays 2 throughout this method. It is passed to gsCreateBody as the user type and
			// gates the tsUserEditions insert below.
			int lMailType = 2;
			int lAddressNumber, lAddressID, lContactID, lHostingLeadID = 0;
			int lCustomerGroup, lPaymentConditionID, lPriceListID;
			string varNextID, sOurCustomerNumber;
			int lCustomerID, lResourceID, lRecordID;
			string sCustomerGroup, sEmailSales;
			int lRecordCount;
			string varCustomerNr;
			int lWelcomeID, lEditionFlags, lContractVersionID;
			string sWelcomeTitle, sWelcomeDesc, sWelcomeName, sAddheadText;
			DateTime varStartDate, varEndDate;
			int lContractType;
			string sEdition;
			string sInitials, sCountFormat, varCounter;
			int lUserType;
			int lTransferBusinessLink;
			string sSubject, sBody;
			bool bHostingLogIn = false;
			string sUserPwd;
			ClientInfo oHostingClientInfo = null;

			try {
				oDyn = new DynamicObject();
				oDyn.set_Prop("DatabaseUser", this);
				// An empty sUserPWD yields a six-character generated password. Storing it in msPWD
				// means the hash, gsXml and the welcome mail all use the same value.
				if (string.IsNullOrEmpty(sUserPWD)) {
					msPWD = BasicFunctions.gsCreatePassword(6);
				} else {
					msPWD = sUserPWD;
				}
				// The before-event handler receives this object under "DatabaseUser", so it can
				// read or change any field. If it vetoes, sParams is recorded as an error and
				// returned instead of "OK".
				if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "AddNewMasterUser", "", oDyn, ref sParams)) {
					oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return sParams;
				}
				// Write new Address
				ors = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdHosting", "HostingID=" + DataTypeFunctions.gsCStr(lHostingID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// The tdHosting row is read once, and every field copy below comes from it. The
				// SaaSStoreUserInside setting decides whether the login name is also checked
				// against a separate hosting instance.
				bHostingLogIn = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSStoreUserInside'", false, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (bHostingLogIn) {
					// Opens a separate session on the hosting database. The same ClientInfo is
					// used later by Hosting.sCreateUser and logged off at the end.
					oHostingClientInfo = moCreateClientInfo(msGetAppName(oClientInfo));
					Hosting.bCheckUserName(oHostingClientInfo, sUserName);
					// The name is de-duplicated against the local tsUsers table with
					// msCheckUserID2.
					msUserID = msCheckUserID2(oClientInfo, sUserName);
				} else {
					if (sUserName.bIsNullOrEmpty()) {
						// With no login name given, the default is "Admin_" plus the company name
						// passed through sTrimALL; a company "Acme" gives "Admin_Acme".
						msUserID = "Admin_" + ToolFunctions.sTrimALL(ors.get_Fields("Name1").sValue);
						// msCheckUserID renames on collision: if "Admin_Acme" is taken, it tries
						// "Admin1_Acme" next.
						msUserID = msCheckUserID(oClientInfo, msUserID);
					} else {
						msUserID = msCheckUserID2(oClientInfo, sUserName);
					}
				}
				// Gett Language
				msUserLanguage = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSUserLanguage'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// Same language rule as msCreateXMLUserData: the SaaSUserLanguage setting, or "D"
				// when it is empty.
				if (msUserLanguage.bIsNullOrEmpty()) {
					msUserLanguage = "D";
				}

				// Load Data from HostingTable
				msAddrTitle = ors.get_Fields("ContactAddrTitle").sValue;
				// Contact person fields come from the hosting row's Contact* columns, while
				// company fields come from Name1, Street and so on.
				msFirstName = ors.get_Fields("ContactFirstName").sValue;
				msLastName = ors.get_Fields("ContactLastName").sValue;
				msUserPhone = ors.get_Fields("ContactPhoneNr").sValue;
				msUserMobile = ors.get_Fields("ContactMobilePhone").sValue;
				msUserEmail = ors.get_Fields("ContactEMail").sValue;
				// Initials must be computed here, before the tsUsers insert, because gsGetPWDHash
				// takes them as input. The same initials and password are hashed again for
				// tsUserAccountData later, so both rows carry the same hash.
				msUserInitials = gsCalcInitials(oClientInfo,msFirstName,msLastName);
				mbNewsletter = true;
				// The edition string is derived from the package ID. It is written to tsDatabases
				// for package 10 and to tsUserEditions later.
				msEdition = ToolFunctions.gsDetermineEdition(ors.get_Fields("PackageID").lValue);
				msBank = ors.get_Fields("Bank").sValue;
				msBankNumber = ors.get_Fields("BankNumber").sValue;
				msBankAccountNumber = ors.get_Fields("BankAccountNumber").sValue;
				msBankAccountOwner = ors.get_Fields("BankAccountOwner").sValue;
				msCompany = ors.get_Fields("Name1").sValue;
				msCompany2 = ors.get_Fields("Name2").sValue;
				msStreet = ors.get_Fields("Street").sValue;
				msPostalCode = ors.get_Fields("PostalCode").sValue;
				msCity = ors.get_Fields("City").sValue;
				msPhoneNr = ors.get_Fields("PhoneNr").sValue;
				msFaxNr = ors.get_Fields("FaxNr").sValue;
				msWebsite = ors.get_Fields("WebSite").sValue;
				msCompanyEmail = ors.get_Fields("Email").sValue;
				// Package name, ID, seat counts and price all come from the same hosting row. The
				// price uses the four bundle counts, with true as the last flag.
				msPackageName = ToolFunctions.gsGetPackageName(ors.get_Fields("PackageID").lValue);
				mlPackageID = ors.get_Fields("PackageID").lValue;
				mlUserCount = ors.get_Fields("UserCount").lValue;
				mlUserCount1 = ors.get_Fields("UserCount1").lValue;
				mlUserCount3 = ors.get_Fields("UserCount3").lValue;
				mlUserCount5 = ors.get_Fields("UserCount5").lValue;
				mlUserCount10 = ors.get_Fields("UserCount10").lValue;
				// portalID stays local and is written only into the address PortalID column.
				var portalID = ors.get_Fields("PortalID").sValue;
				msTypeString = ors.get_Item("TypeString").sValue;
				mlHostingID = lHostingID;
				// mlHostingID is set before any mail is built, because gsCreateBody reads it for
				// the Guid lookup.
				msPackagePrice = ToolFunctions.gsGetPriceCalc(ors.get_Fields("PackageID").lValue, mlUserCount1, mlUserCount3, mlUserCount5, mlUserCount10, true);
				
				// SaaS10 => Edition verteilen
				if (ors.get_Fields("PackageID").lValue == 10) {
					// Package 10 also stores the edition on this database's tsDatabases row.
					DataMethods2.glDBUpdate(
						oClientInfo, 
						"tsDatabases", 
						"Edition=" + DataTools.gsStr2Sql(msEdition),
						"DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName)
					);
				}

				// Write new User
				sFields = "UserName,UserPWD,UserDesc,UserInitials,UserEMail,UserLanguage,UserNewsletter,MasterUser,AspDatabaseName,UserAddrTitle,UserName1,UserName2";
				// Row for the system tsUsers table. The description is "First Last", the
				// newsletter flag becomes 0 or 1, and MasterUser and AspDatabaseName both receive
				// the database name.
				sValues = DataTools.gsStr2Sql(msUserID) + "," +
								DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo,msUserInitials,msPWD)) + "," +
								DataTools.gsStr2Sql(msFirstName + " " + msLastName) + "," +
								DataTools.gsStr2Sql(msUserInitials) + "," +
								DataTools.gsStr2Sql(msUserEmail) + "," +
								DataTools.gsStr2Sql(msUserLanguage) + "," +
								DataTypeFunctions.glCInt(mbNewsletter) + "," +
								DataTools.gsStr2Sql(sDatabaseName) + "," +
								DataTools.gsStr2Sql(sDatabaseName) + "," +
								DataTools.gsStr2Sql(msAddrTitle) + "," +
								DataTools.gsStr2Sql(msFirstName) + "," +
								DataTools.gsStr2Sql(msLastName);
				sTableName = "INSERT INTO tsUsers (" + sFields + ") VALUES (" + sValues + ")";
				// tsUsers is written to the system data source. The address, customer and contact
				// inserts below use the default (client) source.
				DataMethods2.glDBExecute(oClientInfo,sTableName, PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				//Adresse
				lAddressNumber = 1;
				// Every address from this path gets address number 1 and the fixed marketing
				// attribute "Abo-A".
				sOurCustomerNumber = "Abo-A";
				// Country resolves in order: a value already set (for example by gbInitFromXML),
				// then the SaaSCountryDefault setting, then "DE".
				if (msCountry.bIsNullOrEmpty()) {
					msCountry = Sys.Main.Settings.gsGetSetting(oClientInfo,"SaaSCountryDefault","");
				}
				if (msCountry.bIsNullOrEmpty()) {
					msCountry = "DE";
				}

				// The displayed address number comes from the base-number formatter, and the key
				// comes from the next record ID. The two are independent values.
				varNextID = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Addresses");
				lAddressID = RecordID.glGetNextRecordID(oClientInfo,"tdAddresses");
				sFields = "AddressID,AddressNumber,Name1,Name2,Matchcode,Street,PostalCode,City, PhoneNr,FaxNr,Homepage,EMail,CreationDate,CreationUser,Country,DivisionNr,MarketingAttribute,PortalID";
				// Each text value is cut to its column width: names, matchcode, street and city to
				// 50, postal code to 10, phone and fax to 30, homepage to 255, email to 80,
				// country to 5. The matchcode is "Company, City" cut to 50.
				sValues = DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(varNextID) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany2,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany + ", " + msCity,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msStreet,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msPostalCode,10)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCity,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msPhoneNr,30)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFaxNr,30)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msWebsite,255)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompanyEmail,80)) + "," +
								DataTools.gsDate2Sql(DateTime.Today) + "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCountry,5)) + "," +
								lAddressNumber.ToString()+ "," +
								DataTools.gsStr2Sql(sOurCustomerNumber) + "," +
								DataTools.gsStr2Sql(portalID);

				sTableName = "INSERT INTO tdAddresses (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo, sTableName);

				//Customers
				sCustomerGroup = DataMethods.gsGetDBValue(oClientInfo,"TOP 1 CustomerGroupName","tdCustomerGroups","","",PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// The customer group comes from the HostingCustomerGroup setting, falling back to
				// the first row of tdCustomerGroups.
				sGroup = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='HostingCustomerGroup'",sCustomerGroup,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// Missing settings are only logged. The customer insert still runs, with an empty
				// group or with 0 for payment condition and price list.
				if (sGroup.bIsNullOrEmpty()) {
					oClientInfo.LogSysEvent("There is no HostingCustomerGroup-entry in tsSettings!");
				}
				lPaymentConditionID = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSPaymentConditionID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (lPaymentConditionID == 0) {
					oClientInfo.LogSysEvent("There is no SaaSPaymentConditionID-entry in tsSettings!");
				}
				lPriceListID = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSPriceListID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (lPriceListID == 0) {
					oClientInfo.LogSysEvent("There is no SaaSPriceListID-entry in tsSettings!");
				}
				varCustomerNr = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Customers");
				lCustomerID = RecordID.glGetNextRecordID(oClientInfo,"tdCustomers");
				// Reminder, taxation, group account, revenue code and cost center are fixed
				// numeric literals. The currency is fixed to EUR.
				sFields = "CustomerID,AddressID,CustomerNumber,CustomerGroup,MatchcodeAdd,CurrencyUnit,PaymentConditions,PriceListID,CreationDate,CreationUser,ReminderCondition,Taxation,GroupAccount,RevenueCode,CostCenter";
				string sReminder = "1";
				string sTaxation = "1";
				string sGroupAccount = "0";
				string sRevenue = "91";
				string sCostCenter = "226";
				// The customer is linked to the address just written through lAddressID and reuses
				// the same "Company, City" matchcode.
				sValues = DataTypeFunctions.gsCStr(lCustomerID) + "," +
								DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(varCustomerNr) + "," +
								DataTools.gsStr2Sql(sGroup) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany + ", " + msCity,50)) + "," +
								DataTools.gsStr2Sql("EUR") + "," +
								(lPaymentConditionID).ToString() + "," +
								(lPriceListID).ToString() + "," +
								DataTools.gsDate2Sql(DateTime.Today) + "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
								sReminder + "," +
								sTaxation + "," +
								sGroupAccount + "," +
								sRevenue + "," +
								sCostCenter;

				sTableName = "INSERT INTO tdCustomers (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);

				// Bank of Customer
				if(msBank.bIsNotNullOrEmpty() || msBankNumber.bIsNotNullOrEmpty()) { 
					// A bank row is written only when bank name or bank number is present. An
					// insert failure is logged and does not stop the registration.
					lRecordID = RecordID.glGetNextRecordID(oClientInfo,"tdBankData");
					sFields = "BankDataID,CustomerID,Bank,BankNumber,BankAccountNumber,BankAccountOwner";
					sValues = DataTypeFunctions.gsCStr(lRecordID) + "," +
							DataTypeFunctions.gsCStr(lCustomerID) + "," +
							DataTools.gsStr2Sql(msBank) + "," +
							DataTools.gsStr2Sql(msBankNumber) + "," +
							DataTools.gsStr2Sql(msBankAccountNumber) + "," +
							DataTools.gsStr2Sql(msBankAccountOwner);
					sTableName = "INSERT INTO tdBankData (" + sFields + ") VALUES (" + sValues + ")";
					try {
						DataMethods2.glDBExecute(oClientInfo, sTableName);
					} catch (Exception ex) {
						oClientInfo.LogSysEvent("wfASPRegistration.DatabaseUser.gsAddNewMasterUser:" + ex.Message);
					}				
				}
				// Counts contacts of the new address to build ContactNumber. For an address number
				// "10023" and no contacts, the result is "10023" + "." + "0" + "1" = "10023.01".
				lRecordCount = DataMethods.glGetDBCount(oClientInfo,"tdContacts","AddressID=" + DataTypeFunctions.gsCStr(lAddressID),"*",PublicEnums.wfEnumDataSources.wfDataSourceClient);

				sInitials = DataTypeFunctions.gsCStr(varNextID) + "." + lRecordCount.ToString() + ("1");
				// The title is compared in lower case. "herr" and "frau" give a personal letter
				// salutation and a "Herrn/Frau <last name>" contact name; any other title gives
				// the generic salutation and an empty contact name. Both are cut to 50.
				switch (StringFunctions.LCase(msAddrTitle)) {
					case "herr":
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrter Herr") + " " + msLastName, 50);
						sWelcomeTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Herrn") + " " + msLastName, 50);
						break;

					case "frau":
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrte Frau") + " " + msLastName, 50);
						sWelcomeTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Frau") + " " + msLastName, 50);
						break;

					default:
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrte Damen und Herren"), 50);
						sWelcomeTitle = "";
						break;
				}

				// The contact stores the user's own phone, mobile and email, together with the
				// company's fax, website and street.
				lContactID = RecordID.glGetNextRecordID(oClientInfo,"tdContacts");
				sFields = "ContactID,AddressID,ContactNumber,Matchcode,FirstName,LastName,PhoneNr,MobilePhone,FaxNr,EMail,Homepage,Street,PostalCode,City,AddrTitle,FormOfAddress,ContactName,CreationDate,CreationUser";
				sValues = DataTypeFunctions.gsCStr(lContactID) + "," +
								DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(sInitials) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName + ", " + msFirstName, 50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName,50)) + "," +
								DataTools.gsStr2Sql(msUserPhone) + "," +
								DataTools.gsStr2Sql(msUserMobile) + "," +
								DataTools.gsStr2Sql(msFaxNr) + "," +
								DataTools.gsStr2Sql(msUserEmail) + "," +
								DataTools.gsStr2Sql(msWebsite) + "," +
								DataTools.gsStr2Sql(msStreet) + "," +
								DataTools.gsStr2Sql(msPostalCode) + "," +
								DataTools.gsStr2Sql(msCity) +   "," +
								DataTools.gsStr2Sql(msAddrTitle) + "," +
								DataTools.gsStr2Sql(varAddrTitle) + "," +
								DataTools.gsStr2Sql(sWelcomeTitle) + "," +
								DataTools.gsDate2Sql(DateTime.Today) + "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
				sTableName = "INSERT INTO tdContacts (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);
						
				//SalesOrderContract
				lContractType = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSContractType'",1,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// lContractType comes from the SaaSContractType setting with default 1; it is used
				// only for the gross price call later. The contract number is formatted from
				// "SAAS" plus the new contract ID and cut to 30.
				lWelcomeID = RecordID.glGetNextRecordID(oClientInfo,"tdSalesOrderContracts");
				sWelcomeName = StringFunctions.Left(BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"SAAS" + lWelcomeID.ToString(),"Contracts"),30);
				sFields = "ContractID,ContractDesc,ContractNumber,ContractTypeName,CustomerID,OrderID,CancelID,StartDate,EndDate,Active,PositionType,AddheadText,CreationDate,CreationUser,DocumentsSent,DocumentsReceived,ContractVersionID";
				sWelcomeDesc = StringFunctions.Left("SaaS " + msPackageName + " - " + msCompany,50);
				// The contract type name is cut to 10 characters. Order, cancel and position type
				// IDs default to 0 when their settings are missing.
				string sContractTypeName = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSContractTypeName'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem),10);
				string nOrderID = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSOrderID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem));
				string nCancelID = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSCancelID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem));
				string nPositionType = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSPositionType'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem));
				sAddheadText = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSAddheadText'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				lContractVersionID = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSContractVersionID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// The end date stays DateTime.MinValue unless the package-10 branch below sets it.
				varEndDate = DateTime.MinValue;
				// vertragsbeginn ist immer der erste im Monat
				varStartDate = new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);
				// The contract starts on the first of the month. If today is the 15th, the start
				// moves to the first of the next month; if today is the first, it stays today.
				if(DateTime.Today.Day != 1) {
					varStartDate = DataTypeFunctions.DateAdd("m",1,varStartDate);
				}
				// Package 10 overrides this with a start of today and an end three months later.
				if(lPackageID == 10) {
					varStartDate = DateTime.Today;
					varEndDate = varStartDate.AddMonths(3);
				}
				// Active is written as -1. Documents sent and received are both set to today.
				sValues = DataTypeFunctions.gsCStr(lWelcomeID) + "," +
							DataTools.gsStr2Sql(sWelcomeDesc) + "," +
							DataTools.gsStr2Sql(sWelcomeName) + "," +
							DataTools.gsStr2Sql(sContractTypeName) + "," +
							DataTypeFunctions.gsCStr(lCustomerID) + "," +
							nOrderID + "," +
							nCancelID + "," +
							DataTools.gsDate2Sql(varStartDate) + "," +
							DataTools.gsDate2Sql(varEndDate) + "," +
							"-1," + // Active
							DataTools.gsStr2Sql(nPositionType) + "," +
							DataTools.gsStr2Sql(sAddheadText) + "," +
							DataTools.gsDate2Sql(DateTime.Today) + "," +
							DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
							DataTools.gsDate2Sql(DateTime.Today) + "," +
							DataTools.gsDate2Sql(DateTime.Today) + "," +
							lContractVersionID.ToString();
				sTableName = "INSERT INTO tdSalesOrderContracts(" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);

				sEmailSales  = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='Email_UserAccounts'","abo@portal.example",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// Links the initials to the database in tsUserDatabases, which is system data.
				DataMethods2.glDBExecute(oClientInfo,"INSERT INTO tsUserDatabases (UserID,DatabaseName) VALUES (" + DataTools.gsStr2Sql(msUserInitials) + "," + sDatabaseName.gs2Sql()+ ")",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// gbBuildInsertExpression turns gsXml output into column and value lists using the
				// tableUserAccountData.xml mapping under the application path. Any message it
				// leaves in sParams aborts the method and is returned.
				DataTools.gbBuildInsertExpression(gsXml(),oClientInfo.sAppPath + "\\ie50\\useraccounts\\tableUserAccountData.xml",ref sFields,ref sValues,ref sParams);
				if (sParams.bIsNotNullOrEmpty()) { 
					return sParams;
				}
				// The new ID is MAX(ID) + 1; an empty table gives 0 + 1 = 1.
				lRecordID = DataMethods.glGetDBValue(oClientInfo,"MAX(ID)","tsUserAccountData","",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem) + 1;
				sTableName = "INSERT INTO tsUserAccountData(ID," + sFields + ") VALUES(" + lRecordID.ToString() + "," + sValues + ")";
				// The follow-up updates, mails and edition row run only when the account insert
				// reports affected rows.
				if (DataMethods2.glDBExecute(oClientInfo,sTableName,PublicEnums.wfEnumDataSources.wfDataSourceSystem) > 0) {
					DataMethods2.glDBUpdate(oClientInfo,"tsUserAccountData","UserAccountCreated=1","ID=" + lRecordID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					// Replaces whatever UserPwd the mapped insert wrote with the hash of initials
					// and password.
					DataMethods2.glDBUpdate(oClientInfo,"tsUserAccountData","UserPwd=" + DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo,msUserInitials,msPWD)),"ID=" + lRecordID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					
					// Bruttopreis für die MasterMail ermitteln
					string sBruttoPrice = msPackagePrice;
					// The gross price is calculated from the package price and the contract. Any
					// exception is logged as "Error" and the registration continues.
					try {
						DataTools.gbCalcListPrice(oClientInfo,ref sBruttoPrice,lContractType.ToString(),lWelcomeID.ToString(),0,0,0,0,0,0,0,0,0);
					} catch (Exception ex) {
						oClientInfo.LogSysEvent("Error");
					}

					// Welcome Mail 
					switch (StringFunctions.LCase(msAddrTitle)) {
						// Besides the mail salutation, this switch sets oMember "UserTitle".
						// gsCreateBody shows it as the salutation field in the sales table, so it
						// must run before the sales mail below.
						case "herr":
							sWelcomeTitle = "Sehr geehrter Herr";
							oMember.set_Prop("UserTitle","Herr");
							break;

						case "frau":
							sWelcomeTitle = "Sehr geehrte Frau";
							oMember.set_Prop("UserTitle","Frau");
							break;

						default:
							sWelcomeTitle = "Sehr geehrte(r) Herr/Frau";
							oMember.set_Prop("UserTitle","Herr/Frau");
							break;
					}

					sSubject = "dorrador.com - in Zukunft sind Sie sicher";
					// The salutation is translated first, then the last name is appended, for
					// example "Sehr geehrte Frau" + " " + last name.
					sWelcomeTitle = Dictionary.gsTranslate(oClientInfo,sWelcomeTitle) + " " + sLastName;
					sSubject = Dictionary.gsTranslate(oClientInfo,sSubject);
					
					if (mbNewsHTMLFormat) {
						sWelcomeTitle += ",<BR>";
					}
					// lMailType (2) goes in as the user type and 0 as the mail type, which selects
					// the HTML welcome text.
					sBody = gsCreateBody(oClientInfo,sWelcomeTitle,msUserID,msPWD,lMailType,0,true,msPackageName);

					// Mail type 0 makes gSendMail send to the user from the welcome sender, with a
					// blind copy.
					if (bSendConfirmationEmail) { 
							gSendMail(oClientInfo,msUserEmail,sSubject,sBody,true,0);
					}
					// "x" stands in for an empty edition so the tsUserEditions row always has a
					// value.
					if (msEdition.bIsNullOrEmpty()) {
						msEdition = "x";
					}
					// Inserts or updates the tsUserEditions row keyed by initials, with user type
					// 0 in both cases.
					if (!DataMethods.gbDBExists(oClientInfo,"UserName","tsUserEditions","UserName=" + msUserInitials.gs2Sql(),PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
						if (lMailType == 2) { 
							sFields = "UserName,UserType,Edition";
							sValues = msUserInitials.gs2Sql() +",0," + msEdition.gs2Sql();
							sTableName = "INSERT INTO tsUserEditions (" + sFields + ") VALUES (" + sValues + ")";
							DataMethods2.glDBExecute(oClientInfo,sTableName,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
						}
					} else { 	
						sFields = "UserType=0" + ",Edition=" + msEdition.gs2Sql();
						DataMethods2.glDBUpdate(oClientInfo, "tsUserEditions", sFields,"UserName=" + msUserInitials.gs2Sql(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					}
				}
				// A lead is created and transferred only when SaaSTransferBusinessLink is -1. The
				// lead takes the hosting ID, the new address and the optional description
				// override, and the transfer flag is true.
				lTransferBusinessLink = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSTransferBusinessLink'", 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				//Business-Track lead
				if (lTransferBusinessLink == -1) {
					//Create Lead in 60
					lHostingLeadID = ToolFunctions.lCreateLead(oClientInfo, lHostingID, lAddressID, sLeadDescOverride);

					//Haken an Lead, dass dieser nach 20 weitergereicht wird (Hosting-Sales)
					ToolFunctions.bTransferLead(oClientInfo, lHostingLeadID, lHostingID, true);
				}
				//Info mail to sales
				sSubject = "Neuer Hosting-Anwender " + sCompany;
				// The subject uses the company through the sCompany property. The translated sBody
				// set here is replaced two lines later.
				sBody = "Neuer Hosting-Anwender " + sCompany;
				sSubject = Dictionary.gsTranslate(oClientInfo,sSubject);
				sBody = Dictionary.gsTranslate(oClientInfo,sBody);
				// Mail type 1 makes gsCreateBody build the order-data table instead of a welcome
				// text.
				sBody = gsCreateBody(oClientInfo,sSubject,msUserID,msPWD,lMailType,1,true,msPackageName);
				// Mail type 1 reverses the direction in gSendMail: the user's address becomes the
				// sender and the user-accounts mailbox the recipient. It is sent when a
				// confirmation or an abo-only mail was requested.
				if (bSendConfirmationEmail) { 
					gSendMail(oClientInfo,msUserEmail,sSubject,sBody,true,1);
				} else if (bSendOnlyAboEmail) {
					gSendMail(oClientInfo,msUserEmail,sSubject,sBody,true,1);
				}
				// Copies the fresh tsUsers row into the hosting instance. sCreateUser returns the
				// name it stored, which replaces msUserID, or text starting with "ERROR", which is
				// returned as is.
				if (bHostingLogIn) {
					Recordset orsuser = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUsers", "UserName=" + DataTools.gsStr2Sql(msUserID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					string sXmlData = "<tsUsers>" + DataTools.gsRecord2Xml(orsuser) + "</tsUsers>";
					msUserID = Hosting.sCreateUser(oHostingClientInfo, sXmlData);
					// On an "ERROR" result the method returns before the log-off below.
					if (StringFunctions.Left(msUserID, 5) == "ERROR") {
						return msUserID;
					}
					// Ends the hosting session opened by moCreateClientInfo.
					ClientLogin.gbLogoff(oHostingClientInfo);
				}
				
				// The after event receives the serialised XML rather than this object.
				oDyn = new DynamicObject();
				oDyn.set_Prop("DatabaseUserXML", gsXml());
				if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "DatabaseUser", "AddNewMasterUser", "", oDyn, ref sParams)) {
					oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return sParams;
				}
				// Only this literal signals success to callers.
				return "OK";
			} catch (Exception ex) {
				// Any exception ends the method with its message as the result.
				return ex.Message;
			}
		}
		// Eigener AddNewDatabaseUser
		public string gsAddNewDatabaseUser(ClientInfo oClientInfo, string sDatabaseName, string sUserEdition, bool bSendConfirmationEmail) {
			string sEmailSales;
			string sMsg;
			string sParams = "";
			string sTableName;
			string sFields;
			string sValues;
			string varAddrTitle;
			int lUserType = 0;
			int lRecordID;
			DynamicObject oDyn;
			string sMIMEHeader, sWelcomeDesc, sSubject;
			string sPackageName;
			bool bHostingLogIn = false;
			ClientInfo oHostingClientInfo = null;

			try {
				oDyn = new DynamicObject();
				oDyn.set_Prop("DatabaseUser", this);
				// A preset password is kept; only an empty one is replaced by a six-character
				// generated password.
				if (msPWD.bIsNullOrEmpty()) {
					msPWD = BasicFunctions.gsCreatePassword(6);
				}
				// The package name is taken from mlPackageID for the mail text. The mail is always
				// HTML here.
				msPackageName = ToolFunctions.gsGetPackageName(mlPackageID);
				mbNewsHTMLFormat = true;
				// The veto handling works as in the master path: the error is recorded and its
				// text returned.
				if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "AddNewDatabaseUser", "", oDyn, ref sParams)) {
					oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return sParams;
				}
				// Checks run in a fixed order and the first failure is returned: login,
				// uniqueness, language, email format, email uniqueness, name.
				if (msUserID.bIsNullOrEmpty()){
				 return Dictionary.gsTranslate(oClientInfo,"Bitte geben Sie einen Benutzernamen ein.");
				}
				else if (msUserID.Length < 2){
				 return Dictionary.gsTranslate(oClientInfo,"Der Benutzernamen muss mindestens 2 Zeichen lang sein!");
				}
				bHostingLogIn = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSStoreUserInside'", false, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (bHostingLogIn) {
					oHostingClientInfo = moCreateClientInfo(msGetAppName(oClientInfo));
					// On a taken name the hosting session is logged off before the message is
					// returned.
					if (!Hosting.bCheckUserName(oHostingClientInfo, msUserID)) { 
						ClientLogin.gbLogoff(oHostingClientInfo);
						return Dictionary.gsTranslate(oClientInfo, "Leider ist dieser Benutzername bereits vergeben. Wir bitten Sie daher, einen anderen Benutzernamen zu wählen!");
					}
				} else { 
					// Without the hosting option, uniqueness is checked only against local tsUsers
					// user names.
					if (DataMethods.gbDBExists(oClientInfo,"UserName","tsUsers","UserName=" + DataTools.gsStr2Sql(msUserID),PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
						return Dictionary.gsTranslate(oClientInfo,"Leider ist dieser Benutzername bereits vergeben. Wir bitten Sie daher, einen anderen Benutzernamen zu wählen!");
					}
				}
				if (msUserLanguage.bIsNullOrEmpty()){
				 return Dictionary.gsTranslate(oClientInfo,"Sie haben keine Sprache ausgewählt.");
				}
				if (msUserEmail.bIsNullOrEmpty()){
					return Dictionary.gsTranslate(oClientInfo,"Bitte geben Sie eine E-Mail-Adresse an.");
				}
				// The format check comes before the uniqueness check, so an invalid address never
				// reaches the database query.
				if (BasicFunctions.gbCheckEmailAdress(msUserEmail) == false){
					return Dictionary.gsTranslate(oClientInfo,"Sie haben keine gültige E-Mailadresse angegeben!");
				}
				// An email address may belong to only one tsUsers row across all databases.
				if (DataMethods.gbDBExists(oClientInfo,"UserEMail","tsUsers",("UserEMail=" + msUserEmail.gs2Sql()),PublicEnums.wfEnumDataSources.wfDataSourceSystem)){
					return Dictionary.gsTranslate(oClientInfo,"Leider ist diese E-Mail-Adresse bereits vergeben. Wir bitten Sie daher, eine andere E-Mail-Adresse zu wählen!");
				}

				// Either name alone is enough. A missing first or last name only changes how the
				// initials are built.
				string sFullName = (msFirstName + " " + msLastName).Trim();
				if (sFullName == "") {
					return Dictionary.gsTranslate(oClientInfo,"Bitte geben Sie Vorname/Nachname an.");
				}
					
				// With both names the initials use their first letters. Otherwise they use the
				// first two login letters, so login "jd" gives "JD" plus a number.
				if (msFirstName.bIsNotNullOrEmpty() && msLastName.bIsNotNullOrEmpty()) {
					msUserInitials = gsCalcInitials(oClientInfo,msFirstName,msLastName);
				} else {
					// StringFunctions.Mid is 1-based, so positions 1 and 2 are the first two
					// characters.
					msUserInitials = gsCalcInitials(oClientInfo,StringFunctions.Mid(msUserID,1,1),StringFunctions.Mid(msUserID,2,1));
				}
				
				//Write new User
				sFields = "UserName,UserPWD,UserDesc,UserInitials,UserEMail,UserLanguage,UserNewsletter" +
								",AspDatabaseName,UserAddrTitle,UserName1,UserName2" +
								",UserTelephone,UserFax";
				// Unlike the master insert, this row has no MasterUser column but adds phone and
				// fax.
				sValues = DataTools.gsStr2Sql(msUserID) + "," +
								DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo,msUserInitials,msPWD)) + "," +
								DataTools.gsStr2Sql(msFirstName + " " + msLastName) + "," +
								DataTools.gsStr2Sql(msUserInitials) + "," +
								DataTools.gsStr2Sql(msUserEmail) + "," +
								DataTools.gsStr2Sql(msUserLanguage) + "," +
								DataTypeFunctions.glCInt(mbNewsletter) + "," +
								DataTools.gsStr2Sql(sDatabaseName) + "," +
								DataTools.gsStr2Sql(msAddrTitle) + "," +
								DataTools.gsStr2Sql(msFirstName) + "," +
								DataTools.gsStr2Sql(msLastName) + "," +
								DataTools.gsStr2Sql(msUserPhone) + "," +
								DataTools.gsStr2Sql(msFaxNr);
				sTableName = "INSERT INTO tsUsers (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName,PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				// Write Email-Adress of sales..
				sEmailSales  = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='Email_UserAccounts'","abo@portal.example",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				// Links the initials to the database, as in the master path.
				DataMethods2.glDBExecute(oClientInfo,"INSERT INTO tsUserDatabases (UserID,DatabaseName) VALUES (" + DataTools.gsStr2Sql(msUserInitials) + "," + sDatabaseName.gs2Sql()+ ")",PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				// The account data row follows the same build, MAX+1 and hash-update path as in
				// gsAddNewMasterUser.
				DataTools.gbBuildInsertExpression(gsXml(),oClientInfo.sAppPath + "\\ie50\\useraccounts\\tableUserAccountData.xml",ref sFields,ref sValues,ref sParams);
				if (sParams.bIsNotNullOrEmpty()) { 
					return sParams;
				}
				lRecordID = DataMethods.glGetDBValue(oClientInfo,"MAX(ID)","tsUserAccountData","",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem) + 1;
				sTableName = "INSERT INTO tsUserAccountData(ID," + sFields + ") VALUES(" + lRecordID.ToString() + "," + sValues + ")";
				if (DataMethods2.glDBExecute(oClientInfo,sTableName,PublicEnums.wfEnumDataSources.wfDataSourceSystem) > 0) {
					DataMethods2.glDBUpdate(oClientInfo,"tsUserAccountData","UserAccountCreated=1","ID=" + lRecordID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					DataMethods2.glDBUpdate(oClientInfo,"tsUserAccountData","UserPwd=" + DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo,msUserInitials,msPWD)),"ID=" + lRecordID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
			
					// Welcome Mail 
					if (StringFunctions.LCase(msAddrTitle) == "herr") {
						// Only "herr", compared in lower case, gives the male salutation; every
						// other title gives the female one.
						sWelcomeDesc = "Sehr geehrter Herr";
					} else {
						sWelcomeDesc = "Sehr geehrte Frau";
					}
					sWelcomeDesc = Dictionary.gsTranslate(oClientInfo, sWelcomeDesc) + " " + sLastName;
					sSubject = Dictionary.gsTranslate(oClientInfo, "dorrador.com – Ihr Business in der Cloud");
					
					if (mbNewsHTMLFormat) {
						sWelcomeDesc += ",<BR>";
					}
					// The password mail is built and sent only when a confirmation is requested.
					// Mail type 0 sends it to the user.
					if (bSendConfirmationEmail) { 
						sMIMEHeader = gsCreateBodyPwdMail(oClientInfo, sWelcomeDesc, msUserID, msPWD, true, msPackageName);
						gSendMail(oClientInfo, msUserEmail, sSubject, sMIMEHeader, true, 0);
					}
					// An empty edition argument becomes "x" before the tsUserEditions upsert.
					if (sUserEdition.bIsNullOrEmpty()) {
						sUserEdition = "x";
					}
					// Write Edition
					if (!DataMethods.gbDBExists(oClientInfo,"UserName","tsUserEditions","UserName=" + msUserInitials.gs2Sql(),PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
						// lUserType is initialised to 0 above, so this insert branch runs whenever
						// no edition row exists.
						if (lUserType == 0) { 
							sFields = "UserName,UserType,Edition";
							sValues = msUserInitials.gs2Sql() +",0," + sUserEdition.gs2Sql();
							sTableName = "INSERT INTO tsUserEditions (" + sFields + ") VALUES (" + sValues + ")";
							DataMethods2.glDBExecute(oClientInfo, sTableName, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
						}
					} else { 
						sFields = "UserType=0" + ",Edition=" + sUserEdition.gs2Sql();
						DataMethods2.glDBUpdate(oClientInfo,"tsUserEditions",sFields,"UserName=" + msUserInitials.gs2Sql(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					}
				}
		//Write in DatabaseUsers
				sTableName = "INSERT INTO tsDatabaseUsers(UserInitials,UserName,UserType) VALUES (" + DataTools.gsStr2Sql(msUserInitials) + "," + DataTools.gsStr2Sql(msFirstName + " " + msLastName) + ",0)";
				// This row and the steps after it run even if the account data insert affected no
				// rows. Below package 20, mbInitFromGeneralProperties overwrites street, postal
				// code, city and country before mCreateUserData uses them for the address,
				// employee, contact and resource rows.
				DataMethods2.glDBExecute(oClientInfo, sTableName);
		//bei SaaS MiniBasic auch in andere Daten übernehmen
				if(lPackageID < 20) { 
					//Adresse, Firma
					mbInitFromGeneralProperties(oClientInfo);
				}
				//Userdata für Contact und Employee
				mCreateUserData(oClientInfo,msUserID);
				// In the hosting case the row is copied to the hosting instance as in the master
				// path.
				if (bHostingLogIn) {
				Recordset orsuser = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUsers", "UserName=" + DataTools.gsStr2Sql(msUserID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					string sXmlData = "<tsUsers>" + DataTools.gsRecord2Xml(orsuser) + "</tsUsers>";
					msUserID = Hosting.sCreateUser(oHostingClientInfo, sXmlData);
					ClientLogin.gbLogoff(oHostingClientInfo);
					// Here the session is logged off before the "ERROR" check, so it is closed on
					// both outcomes.
					if (StringFunctions.Left(msUserID, 5) == "ERROR") {
						return msUserID;
					}
				}
				oDyn = new DynamicObject();
				oDyn.set_Prop("DatabaseUserXML", gsXml());
				if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "DatabaseUser", "AddNewDatabaseUser", "", oDyn, ref sParams)) {
					oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return sParams;
				}
				// Only this literal signals success; validation texts, veto texts and exception
				// messages are returned in its place.
				return "OK";
			} catch (Exception ex) { 
				return ex.Message;
			}
		}

		/// <summary>
		/// Reads company-level name/value pairs with FiscalYear 0 and DivisionNr 0. Only Street,
		/// Country, PostalCode and City change fields; other names are ignored. It returns true
		/// even when there are no rows.
		/// </summary>
		private bool mbInitFromGeneralProperties(ClientInfo oClientInfo) { 
			Recordset ors = DataMethods.grsGetDBRecordset(oClientInfo,"PropertyName,PropertyValue","tdGeneralProperties","FiscalYear=0 AND DivisionNr=0","","",PublicEnums.wfEnumDataSources.wfDataSourceClient);
			while(!ors.EOF) {
				switch (ors.get_Item("PropertyName").sValue) {
					case "Street":
						msStreet = ors.get_Item("PropertyValue").sValue;
						break;
					case "Country":
						msCountry = ors.get_Item("PropertyValue").sValue;
						break;
					case "PostalCode":
						msPostalCode = ors.get_Item("PropertyValue").sValue;
						break;
					case "City":
						msCity = ors.get_Item("PropertyValue").sValue;
						break;
				}
				// MoveNext must stay inside the loop for every row, including unmatched names, or
				// the loop never ends.
				ors.MoveNext();
			}
			ors.Close();
			return true;
		}

		/// <summary>
		/// Loads a subset of a tsUsers row by login name. Returns false and closes the recordset
		/// when no row exists. Password, initials and company data are not read.
		/// </summary>
		public bool gbInitFromDatabase(ClientInfo oClientInfo, string sUserName) {
			Recordset ors;
			string sVal;

			// Read Infos from Usertable
			ors = DataMethods.grsGetDBRecordset(oClientInfo,"*","tsUsers","UserName=" + DataTools.gsStr2Sql(sUserName),"","",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
			if (ors.EOF) {
				ors.Close();
				return false;
			} else {
				// Only the first row is read. The listed no-op cases leave those columns ignored.
				foreach (Field oField in ors.Fields) {
					switch(oField.Name) {
						case "UserName":
							msUserID = oField.sValue;
							break;
						case "Inactive":
							break;
						case "UserDesc":
							break;
						case "UserLanguage":
							msUserLanguage = oField.sValue;
							break;
						case "UserFunction":
							break;
						case "UserName1":
							msFirstName = oField.sValue;
							break;
						case "UserName2":
							msLastName = oField.sValue;
							break;
						case "UserEMail":
							msUserEmail = oField.sValue;
							break;
						case "UserTelephone":
							msUserPhone = oField.sValue;
							break;
						case "UserFax":
							msFaxNr = oField.sValue;
							break;
						case "UserDivisionDesc":
							break;
						case "UserAddrTitle":
							msAddrTitle = oField.sValue;
							break;
					}
				}
			}
			ors.Close();
			return true;
		}

		/// <summary>
		/// Fills fields from a DlgParams XML string. Returns false after logging the parser reason
		/// when the text does not parse.
		/// </summary>
		public bool gbInitFromXML(ClientInfo oClientInfo, string sXmlValues) {
			XmlDocument oXML = new XmlDocument();
			if (oXML.loadXML(sXmlValues) == false) { 
				oClientInfo.LogSysEvent(StringFunctions.vbCrLf() + "Databaseuser:gbInitFromXml " + oXML.parseError.reason + StringFunctions.vbCrLf());
				return false;
			}

			// The first DlgParams element anywhere in the document is used, and only its direct
			// children are read.
			XmlNode oNodeList = (XmlNode)oXML.documentElement.selectSingleNode("//DlgParams");
			foreach (XmlNode oNode in oNodeList.childNodes()) {
				string strNodeName = oNode.nodeName;
				switch (strNodeName) {
					case "UserLogIn":
						msUserID = oNode.text;
						break;
					case "UserPWD":
						msPWD = oNode.text;
						break;
					case "UserFirstName":
						msFirstName = oNode.text;
						break;
					case "UserLastName":
						msLastName = oNode.text;
						break;
					case "UserAddrTitle":
						msAddrTitle = oNode.text;
						break;
					case "UserEmail":
						msUserEmail = oNode.text;
						break;
					case "Company":
						msCompany = oNode.text;
						break;
					case "Company2":
						msCompany2 = oNode.text;
						break;
					case "Street":
						msStreet = oNode.text;
						break;
					case "PostalCode":
						msPostalCode = oNode.text;
						break;
					case "City":
						msCity = oNode.text;
						break;
					case "Country":
						msCountry = oNode.text;
						break;
					case "Website":
						msWebsite = oNode.text;
						break;
					case "CompanyEmail":
						msCompanyEmail = oNode.text;
						break;
					case "PhoneNr":
						msPhoneNr = oNode.text;
						break;
					case "FaxNr":
						msFaxNr = oNode.text;
						break;
					case "UserNewsletter":
						// The text goes through an integer first, so "1" gives true and "0" gives
						// false.
						mbNewsletter = DataTypeFunctions.gbCBool(DataTypeFunctions.glCInt(oNode.text));
						break;
					case "UserHTMLFormat":
						mbNewsHTMLFormat = DataTypeFunctions.gbCBool(DataTypeFunctions.glCInt(oNode.text));
						break;
					case "UserLanguage":
						msUserLanguage = oNode.text;
						break;
					case "UserPhone":
						msUserPhone = oNode.text;
						break;
					case "UserMobile":
						msUserMobile = oNode.text;
						break;
					case "PackageID":
						// PackageID only sets the package name. mlPackageID keeps its previous
						// value.
						msPackageName = ToolFunctions.gsGetPackageName(DataTypeFunctions.glCInt(oNode.text));
						break;
					case "PackageName":
						msPackageName = oNode.text;
						break;
					case "UserCount":
						mlUserCount = DataTypeFunctions.glCInt(oNode.text);
						break;
					case "Bank":
						msBank = oNode.text;
						break;
					case "BankNumber":
						msBankNumber = oNode.text;
						break;
					case "BankAccountNumber":
						msBankAccountNumber = oNode.text;
						break;
					case "BankAccountOwner":
						msBankAccountOwner = oNode.text;
						break;
				}
				// Every node, known or not, is also stored in oMember under its element name. A
				// later node with the same name overwrites the earlier value, and gsXml writes all
				// of them out again.
				oMember.set_Prop(strNodeName, oNode.text);
			}
			return true;
		}

		/// <summary>
		/// Serialises the state as a tsUserAccountData element with XML-encoded values. The output
		/// feeds gbBuildInsertExpression, the after events and gsCheckRequiredFields, so element
		/// names there must match.
		/// </summary>
		public string gsXml() {
			FastString oXML = new FastString();
			oXML.bAppend("<tsUserAccountData>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserLogIn>" + XmlFunctions.gsXMLEncode(msUserID) + "</UserLogIn>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserPWD>" + XmlFunctions.gsXMLEncode(msPWD) + "</UserPWD>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserFirstName>" + XmlFunctions.gsXMLEncode(msFirstName) + "</UserFirstName>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserLastName>" + XmlFunctions.gsXMLEncode(msLastName) + "</UserLastName>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserAddrTitle>" + XmlFunctions.gsXMLEncode(msAddrTitle) + "</UserAddrTitle>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserCompany>" + XmlFunctions.gsXMLEncode(msCompany) + "</UserCompany>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserStreet>" + XmlFunctions.gsXMLEncode(msStreet) + "</UserStreet>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserPostalCode>" + XmlFunctions.gsXMLEncode(msPostalCode) + "</UserPostalCode>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserCity>" + XmlFunctions.gsXMLEncode(msCity) + "</UserCity>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserCountry>"  + XmlFunctions.gsXMLEncode(msCountry)  + "</UserCountry>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserEmail>" + XmlFunctions.gsXMLEncode(msUserEmail) + "</UserEmail>" + StringFunctions.vbCrLf());
			// Boolean fields are written as integers, 1 or 0.
			oXML.bAppend("<UserNewsletter>" + DataTypeFunctions.glCInt(mbNewsletter).ToString() + "</UserNewsletter>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserHTMLMail>" + DataTypeFunctions.glCInt(mbNewsHTMLFormat).ToString() + "</UserHTMLMail>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserLanguage>" + XmlFunctions.gsXMLEncode(msUserLanguage) + "</UserLanguage>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserWebsite>" + XmlFunctions.gsXMLEncode(msWebsite) + "</UserWebsite>" + StringFunctions.vbCrLf());
			// The creation date is today's short date in the current culture's format.
			oXML.bAppend("<UserCreationDate>" + XmlFunctions.gsXMLEncode(DateTime.Today.ToShortDateString()) + "</UserCreationDate>" + StringFunctions.vbCrLf());
			oXML.bAppend("<UserEdition>" + XmlFunctions.gsXMLEncode(msEdition) + "</UserEdition>" + StringFunctions.vbCrLf());
			// oMember properties follow the fixed elements. Because gbInitFromXML stores names
			// such as UserLogIn there too, such a name can appear twice in the output.
			foreach (DynamicObjectProperty oProp in oMember) { 
				oXML.bAppend("<" + oProp.sName + ">" + XmlFunctions.gsXMLEncode(Convert.ToString(oProp.vntValue)) + "</" + oProp.sName + ">" + StringFunctions.vbCrLf());
			}
			oXML.bAppend("</tsUserAccountData>" + StringFunctions.vbCrLf());
			return oXML.sString;
		}
		/// ---------------------------------------------------------------------------------------
		/// <summary>
		/// JA..beim .NET-Framework stricht es eine Start-Position.
		/// </summary>
		/// ---------------------------------------------------------------------------------------
		private int InStrRev(string sVal="", string sFind="", bool bBinaryMode=true){
			// Returns the 1-based position of the last occurrence of sFind, or 0 when it is absent
			// or sVal is null. For "a.b.c" and "." it gives 4. With bBinaryMode false both strings
			// are upper-cased first, so the match ignores case.
			if(sVal == null){
				return 0;
			} else { 
				if(!bBinaryMode){
					sFind = sFind.ToUpper();
					sVal = sVal.ToUpper();
				}
				return sVal.LastIndexOf(sFind) + 1;
			}
		}

		/// <summary>
		/// Builds unique initials: two upper-case letters plus the lowest three-digit number not
		/// yet taken in tsUsers. For example, "Anna" and "Berg" give "AB001" when no AB initials
		/// exist.
		/// </summary>
		public string gsCalcInitials(ClientInfo oClientInfo, string sFirstName, string sLastName) {
			string sArgInitials = StringFunctions.UCase(StringFunctions.Mid(sFirstName,1,1)) + StringFunctions.UCase(StringFunctions.Mid(sLastName,1,1));
			//----> Start Umlaut transformation
			sArgInitials = StringFunctions.Replace(sArgInitials,"Ä","A",true);
			// German umlauts and ß are mapped to plain letters, so "Ä" becomes "A" and "ß" becomes
			// "S".
			sArgInitials = StringFunctions.Replace(sArgInitials,"Ö","O",true);
			sArgInitials = StringFunctions.Replace(sArgInitials,"Ü","U",true);
			sArgInitials = StringFunctions.Replace(sArgInitials,"ß","S",true);
			//<---- End Umlaut transformation

			string sLikeInitials = StringFunctions.Replace(sArgInitials,"_","[_]",true);
			// An underscore in the letters is escaped as [_] so LIKE treats it literally. The
			// pattern adds three single-character wildcards, so only two letters plus exactly
			// three characters match, sorted ascending.
			Recordset ors = DataMethods.grsGetDBRecordset(oClientInfo,"UserInitials","tsUsers","UserInitials LIKE " + (sLikeInitials + "___").gs2Sql(),"","UserInitials",PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			int nVal;
			var nLastVal = 0;
			while (!ors.EOF) {
				// The number starts at the third character; "AB007" gives 7.
				nVal = DataTypeFunctions.glCInt(StringFunctions.Mid(ors.get_Fields(0).sValue,3,StringFunctions.Len(ors.get_Fields(0).sValue)));
				// The scan stops at the first gap. With AB001, AB002 and AB004 it breaks at 4 with
				// nLastVal 2, so the result is AB003.
				if(nLastVal != 0 && (nLastVal + 1 < nVal)){
					// Missing Number
					break;
				}
				nLastVal = nVal;
				ors.MoveNext();
			}
			// Pads the number to three digits. n+1 = 1 gives nLen -1 and two zeros ("AB001"). 10
			// gives nLen 0 and one zero ("AB010"). 100 gives nLen 1 and no zero ("AB100").
			int nLen = StringFunctions.Len(Convert.ToString(nLastVal + 1)) - 2;
			for(var i = 0; i >= nLen; i += -1) {
				sArgInitials = sArgInitials + "0";
			}

			return sArgInitials + DataTypeFunctions.gsCStr(nLastVal + 1);
		}

		public string gsGetInitialsByUserName(ClientInfo oClientInfo,string sLogIn) {
			return DataMethods.gsGetDBValue(oClientInfo,"UserInitials","tsUsers","UserName=" + sLogIn.gs2Sql(),"",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
		}

		public string gsGetUserNameByInitials(ClientInfo oClientInfo,string sUserIni) {
			return DataMethods.gsGetDBValue(oClientInfo,"UserName","tsUsers","UserInitials=" + sUserIni.gs2Sql(),"",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
		}

		public string gsGetPasswordbyLogIn(ClientInfo oClientInfo,string sLogIn) {
			//   Kombiniertes Passwort bauen:
			//   erste 2 Buchstaben Login + 6 Zufallsbuchstaben

			int i, lVal;
			// The prefix is a full gsCalcInitials result for the first two login letters, for
			// example "JD001", so it depends on the initials already used in tsUsers.
			string strPWd = gsCalcInitials(oClientInfo,StringFunctions.Mid(sLogIn,1,1),StringFunctions.Mid(sLogIn,2,1));

			// A one-byte buffer is refilled from the cryptographic generator for each of the six
			// letters.
			byte[] arrRandom = new byte[1];
			using (RandomNumberGenerator oRng = RandomNumberGenerator.Create()) {
				for(i = 1; i <= 6; i++) {
					oRng.GetBytes(arrRandom);
					// A byte value of 200 gives 200 % 26 = 18, then 65 + 18 = 83, which is 'S'.
					// The result is always in 'A' to 'Z'.
					lVal = 65 + arrRandom[0] % 26; // 65 = 'A';
					strPWd += StringFunctions.Chr(lVal);
				}
			}
			return strPWd;
		}

		public string gsGetPasswordbyName(ClientInfo oClientInfo,string sFirstName,string sLastName) {
			// Kombiniertes Passwort bauen:
			// erste 2 Buchstaben Login + 6 Zufallsbuchstaben

			int i, lVal;
			// Same scheme as gsGetPasswordbyLogIn, but the prefix comes from the first letters of
			// first and last name.
			string strPWd = gsCalcInitials(oClientInfo,sFirstName,sLastName);
			byte[] arrRandom = new byte[1];
			using (RandomNumberGenerator oRng = RandomNumberGenerator.Create()) {
				for(i = 1; i <= 6; i++) {
					oRng.GetBytes(arrRandom);
					lVal = 65 + arrRandom[0] % 26; // 65 = 'A';
					strPWd += StringFunctions.Chr(lVal);
				}
			}
			return strPWd;
		}

		/// <summary>
		/// Checks named fields of gsXml output for empty text. Returns "OK" when none is empty,
		/// when the list is empty or when the XML does not load; otherwise it returns the empty
		/// fields as a comma list. Names must match gsXml element names such as "UserEmail".
		/// </summary>
		public string gsCheckRequiredFields(ClientInfo oClientInfos, string sFieldsCSV) {
			string sRequiredFields = "";

			if (sFieldsCSV.bIsNotNullOrEmpty()) { 
				// The list is split on commas without trimming, so "UserEmail, UserCity" looks for
				// an element named " UserCity".
				string[] arrFields = sFieldsCSV.Split((char)Convert.ToChar(","));
				XmlDocument oXML = new XmlDocument();
				if (oXML.loadXML(this.gsXml())) {
					foreach (string sField in arrFields) { 
						if (oXML.selectSingleNode("//" + sField).text.bIsNullOrEmpty()) {
							if (sRequiredFields.bIsNotNullOrEmpty()) { 
								sRequiredFields += ",";
							}
							sRequiredFields += sField;
						}
					}
				}
			}
			if (sRequiredFields.bIsNullOrEmpty()) {
				return "OK";
			}
			return sRequiredFields;
		}

		/// <summary>
		/// Builds a mail body. Mail type 0 is the welcome text, in HTML or in plain text by user
		/// type; any other mail type is the order-data table for the sales team. The after event
		/// "CreateEmailBody" may replace the body or veto it.
		/// </summary>
		public string gsCreateBody(ClientInfo oClientInfo, string sTitle, string sLogIn, string sPWD,
					int lUserType,int lMailType, bool bHTMLMailFormat, string sProdName) {
			string strBody = "";
			string sBodyAdd, sWelcomeText, strCurWebRoot;
			string sProdServer;
			string sParams = "";
			DynamicObject oDyn;

			// The web root name appears in the sales table as the server.
			strCurWebRoot = SysOptions.get_sWebRootName(false,oClientInfo.sAppName);
			// The hosting Guid is the first server value. The HTML welcome branch replaces it with
			// the SaaSServerLink setting or a fixed fallback.
			sProdServer = DataMethods.gsGetDBValue(oClientInfo,"Guid","tdHosting","HostingID=" + lHostingID.ToString(),"",PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Contract terms text. It is appended only to the plain-text welcome with user type 0.
			sBodyAdd = "Der Vertrag wird geschlossen mit der dorrador International GmbH, Musterstraße 1,"  + StringFunctions.vbCrLf() + "12345 Musterstadt, vertreten durch die Geschäftsführer Max Mustermann, Erika Mustermann. Er kommt zustande, wenn" + StringFunctions.vbCrLf() + "die dorrador International GmbH dem Kunden die Registrierungsbestätigung und das" + StringFunctions.vbCrLf() + "Passwort für den Zugang zugesendet hat." + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Für den Vertrag gelten die Allgemeinen Nutzungsbedingungen der dorrador International GmbH" + StringFunctions.vbCrLf() + "für die Nutzung von ASP-Diensten. Diese enthalten wichtige Informationen, u.a. zu" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "-  den Merkmalen der zu erbringenden Dienstleistungen," + StringFunctions.vbCrLf() + "-  zur Laufzeit des Vertrages und den Kündigungsbedingungen," + StringFunctions.vbCrLf() + "-  zu den Einzelheiten der Zahlung und Erfüllung," + StringFunctions.vbCrLf() + "-  zu den sonstigen Kosten," + StringFunctions.vbCrLf() + "-  zu Gewährleistungsbedingungen" + StringFunctions.vbCrLf() + "-  und Leistungsvorbehalten" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Nehmen Sie die Allgemeinen Nutzungsbedingungen daher bitte unbedingt zur Kenntnis. Sie sind" + StringFunctions.vbCrLf() + "dieser E-Mail als Anlage beigefügt." + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Die Anmeldung können Sie ohne Angabe von Gründen innerhalb von 2 Wochen gegenüber der " + StringFunctions.vbCrLf() + "dorrador International GmbH, Musterstraße 1, 12345 Musterstadt schriftlich" + StringFunctions.vbCrLf() + "widerrufen. Die Frist beginnt, nachdem wir Ihnen die Registrierungsbestätigung zusammen mit" + StringFunctions.vbCrLf() + "weiteren Hinweisen per E-Mail zugesandt haben. Das Widerrufsrecht erlischt, wenn wir mit der" + StringFunctions.vbCrLf() + "Ausführung der Dienstleistungen mit Ihrer Zustimmung vor Ende der Widerrufsfrist begonnen" + StringFunctions.vbCrLf() + "haben oder Sie die Ausführung selbst veranlaßt haben.";
			Dictionary.gsTranslate(oClientInfo,sBodyAdd);
			// The HTML header is written first and closed at the end when bHTMLMailFormat is true.
			if (bHTMLMailFormat) { 
				strBody = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"><title>Anmeldebestätigung</title></head><body>";
			}
			// Mail type 0 selects a welcome text; every other value selects the order table.
			if (lMailType == 0) {
				if (bHTMLMailFormat) { 
					sProdServer = Sys.Main.Settings.gsGetSetting(oClientInfo,"SaaSServerLink","");
					if (sProdServer.bIsNullOrEmpty()) {
						sProdServer = "www.portal.example/SaaS";
					}

					// The HTML welcome holds a greeting, a login link, a table with login name and
					// password, usage hints and a closing block that is translated as a whole.
					sWelcomeText = Dictionary.gsTranslate(oClientInfo,"herzlichen Glückwunsch zu Ihrer Entscheidung und vielen Dank, dass Sie sich für ein Abonnement von dorrador.com entschieden haben.") + "<BR><br>";
					strBody += "<font face='arial' size='2'>" + 
								sTitle + ",<BR><br>" + 
								sWelcomeText + 
								Dictionary.gsTranslate(oClientInfo,"Sie können sofort beginnen, Ihr Unternehmen zu optimieren.") +
								Dictionary.gsTranslate(oClientInfo,"Melden Sie sich bitte in Zukunft immer direkt in unserem Rechenzentrum unter folgendem Link an.") + 
								"<a href='http://" + sProdServer + "'>" + sProdServer + "</a>" + ".<br>";
					strBody += "<br>" + 
								Dictionary.gsTranslate(oClientInfo,"Ihre persönlichen Zugangsdaten lauten:")  +
								"</font><BR><BR><Table>" +
								"<tr><td><font face='arial' size='2'>" + 
								Dictionary.gsTranslate(oClientInfo,"Benutzername:") + 
								"</font></TD><td><font face='arial' size='2'>" + sLogIn + "</font></td></tr>" +
								"<tr><td><font face='arial' size='2'>" +
								Dictionary.gsTranslate(oClientInfo,"Kennwort:") +
								"</font></td><td><font face='arial' size='2'>" + sPWD + "</font></td></tr></table>" +
								"<BR><HR><i>" +
								Dictionary.gsTranslate(oClientInfo,"Bitte bewahren Sie die Daten gut auf, Sie benötigen diese, um sich in unserem Rechenzentrum anzumelden.") + 
								" " +
								Dictionary.gsTranslate(oClientInfo,"Zur Nutzung Ihrer dorrador.com wählen Sie bitte auf der Startseite 'dorrador.Start' und geben Benutzernamen und Kennwort ein!") +
								" " +
								Dictionary.gsTranslate(oClientInfo,"Nach der ersten Anmeldung sollten Sie Ihr Kennwort ändern, drücken Sie dazu bitte die Schaltfläche 'Benutzerdaten bearbeiten'.") +
								"</i><hr>" +
								"<BR><BR>" + 
								"<font face='arial' size='2'>";
					string msg = "Das On-Demand-Prinzip ist mit dorrador.com zu Ihren Gunsten umgesetzt: Die Abonnementsverträge sind sehr einfach neuen Erfordernissen anzupassen. Jedes Abonnement ist über die Abo-Verwaltung in Ihrer dorrador kurzfristig sowohl über den Umfang der bezogenen Leistungen als auch über die Zahl der Nutzer skalierbar. Softwarelizenzen, die nicht mehr gebraucht werden, aber noch kosten, sollten damit endgültig der Vergangenheit angehören." +
										"<br><br>Damit Sie direkt loslegen können, haben wir für Sie zahlreiche Tutorials und Videos zusammengestellt. Besonders ans Herz legen möchten wir Ihnen auch unsere beliebten Online-Trainings, die in regelmäßigen Abständen mit wechselnden Themenschwerpunkten angeboten werden. " +
										"<br><br>Diese Dokumente und weitere Informationen finden Sie in unserem <a href='http://hosting2.portal.example/inside/Web/dorrador/Service.aspx?MK=SaaS-Anmeldung'>Service-Bereich</a>" +
										"<br><br>Viel Erfolg mit Ihrem neuen Service wünscht Ihnen Ihre" +
										"<br><br><b>dorrador Abo-Verwaltung</b>" +
										"<br><br><br><b>dorrador</b> International GmbH" +
										"<br>Musterstraße 1" +
										"<br>12345 Musterstadt" +
										"<br>Internet: <a href='http://www.portal.example'>www.portal.example</a>" +
										"<br>E-Mail : <a href='mailto:abo@portal.example'>Abo@portal.example</a> " +
										"<br>Telefon: +49(0)30 1234 5670" +
										"<br>Telefax: +49(0)30 1234 5679" +
										"<br></font><font face='arial' size='1'><u>Geschäftsführung:</u><br>Max Mustermann, Erika Mustermann" +
										"<br>AG Musterstadt - HR B 000000" +
										"<br>USt-ID: DE 000 000 000" +
										"<br></font><font size='1' face='arial' color='red'>dorrador.my software</font><br>";
					strBody = strBody + Dictionary.gsTranslate(oClientInfo,msg);
				} else { 
					// User type 0 thanks for the product. Other types also state the total seat
					// count from lUserCount.
					if (lUserType == 0) {
						sWelcomeText = Dictionary.gsTranslate(oClientInfo,"wir bedanken uns, daß\u00A0Sie sich für $1 entschieden haben.");
						// The "$1" placeholder is replaced after translation, so dictionary
						// entries keep the placeholder and work for any product name.
						sWelcomeText = StringFunctions.Replace(sWelcomeText,"$1",sProdName,true);
						sWelcomeText = sWelcomeText + StringFunctions.vbCrLf();
					} else { 
						sWelcomeText = Dictionary.gsTranslate(oClientInfo, "wir bedanken uns, daß\u00A0Sie sich dafür\u00A0entschieden haben, $1 zu nutzen.");
						sWelcomeText = StringFunctions.Replace(sWelcomeText,"$1",sProdName,true);
						sWelcomeText = sWelcomeText + StringFunctions.vbCrLf();
						sWelcomeText = sWelcomeText + "<br>" + Dictionary.gsTranslate(oClientInfo, "Ihnen stehen insgesamt $1 Useraccounts zur Verfügung.");
						sWelcomeText = StringFunctions.Replace(sWelcomeText,"$1",DataTypeFunctions.gsCStr(lUserCount),true);
						sWelcomeText = sWelcomeText + StringFunctions.vbCrLf();
					}
         
					// The plain-text branch assigns strBody afresh and wraps it in a font tag.
					strBody = "<font face='arial'>" + sTitle + StringFunctions.vbCrLf() +
								sWelcomeText + Dictionary.gsTranslate(oClientInfo,"Hier sind Ihre Zugangsdaten:") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + 
								Dictionary.gsTranslate(oClientInfo,"Benutzername:") + sLogIn + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Kennwort:") + sPWD + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() +
								StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Bitte bewahren Sie die Daten gut auf, Sie benötigen sie, um sich bei $1 anzumelden."),"$1",sProdName,true)  + StringFunctions.vbCrLf() +
								StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Um $1 zu benutzen, wählen Sie auf der Startseite 'Direkt-LogIn' und geben Sie Benutzernamen und Kennwort ein!"),"$1",sProdName,true) + StringFunctions.vbCrLf() +
								Dictionary.gsTranslate(oClientInfo, "Nach der ersten Anmeldung sollten Sie Ihr Kennwort ändern, drücken Sie dazu den Knopf 'Benutzerdaten bearbeiten'.") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() +
								Dictionary.gsTranslate(oClientInfo,"Mit freundlichen Grüßen") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() +
								StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Ihr $1 Team"),"$1",sProdName,true)	+ "</font>";
					// The contract terms follow a "----" separator only for user type 0.
					if (lUserType == 0) { 
						strBody = strBody + StringFunctions.vbCrLf() + "----" + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo,"Es folgen die Vertragsbedingungen:") + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + sBodyAdd;
					}
				}
			} else { 
				// strBody restarts here, so any HTML header written above is replaced by the
				// table.
				strBody = "<TABLE>";
				strBody = strBody + "<TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Produkt:") + "&nbsp;" + sProdName + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"UserCount:") + "&nbsp;" + DataTypeFunctions.gsCStr(lUserCount) + "</TD><TD></TD></TR>";
				// Each bundle-size row appears only when its count is above 0.
				if (lUserCount1 > 0) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"UserCount1:") + "&nbsp;" + DataTypeFunctions.gsCStr(lUserCount1) + "</TD><TD></TD></TR>";
				}
				if (lUserCount3 > 0) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"UserCount3:") + "&nbsp;" + DataTypeFunctions.gsCStr(lUserCount3) + "</TD><TD></TD></TR>";
				}
				if (lUserCount5 > 0) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"UserCount5:") + "&nbsp;" + DataTypeFunctions.gsCStr(lUserCount5) + "</TD><TD></TD></TR>";
				}
				if (lUserCount10 > 0) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"UserCount10:") + "&nbsp;" + DataTypeFunctions.gsCStr(lUserCount10) + "</TD><TD></TD></TR>";
				}
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Server:") + "&nbsp;" + strCurWebRoot + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Firma:") + "&nbsp;" + sCompany + "</TD><TD></TD></TR>";
				if (sCompany2.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Firma2:") + "&nbsp;" + sCompany2 + "</TD><TD></TD></TR>";
				}
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Strasse:") + "&nbsp;" + sStreet + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Plz:") + "&nbsp;" + sPostalCode + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Ort:") + "&nbsp;" + sCity + "</TD><TD></TD></TR>";
				if (sPhoneNr.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Telefon:") + "&nbsp;" + sPhoneNr + "</TD><TD></TD></TR>";
				}
				if (sFaxNr.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Telefax:") + "&nbsp;" + sFaxNr + "</TD><TD></TD></TR>";
				}
				if (sWebsite.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Webseite:") + "&nbsp;" + sWebsite + "</TD><TD></TD></TR>";
				}
				if (sCompanyEmail.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Firmen E-Mail:") + "&nbsp;" + sCompanyEmail + "</TD><TD></TD></TR>";
				}
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Benutzerkennung:") + "&nbsp;" + sLogIn + "</TD><TD></TD></TR>";
				
				// The language is read from the tsUserAccountData row for this login with
				// UserAccountCreated=1, defaulting to "D". The account row must therefore exist
				// before this body is built.
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Sprache:") + "&nbsp;" + 
					DataMethods.gsGetDBValue(oClientInfo,"UserLanguage","tsUserAccountData","UserLogin=" + sLogIn.gs2Sql() + " AND UserAccountCreated=1","D",PublicEnums.wfEnumDataSources.wfDataSourceSystem) + "</TD><TD></TD></TR>";

				// Salutation and title come from oMember. They are empty unless set by XML input
				// or by gsAddNewMasterUser.
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Anrede:") + "&nbsp;" + oMember.get_sProp("UserTitle") + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Titel:") + "&nbsp;" + oMember.get_sProp("UserProfession") + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Username:") + "&nbsp;" + sUserID + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Vorname:") + "&nbsp;" + sFirstName + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Nachname:") + "&nbsp;" + sLastName + "</TD><TD></TD></TR>";
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Telefon:") + "&nbsp;" + sUserPhone + "</TD><TD></TD></TR>";
				if (sUserMobile.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Mobiltelefon:") + "&nbsp;" + sUserMobile + "</TD><TD></TD></TR>";
				}
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"E-Mail:") + "&nbsp;" + sUserEmail + "</TD><TD></TD></TR>";
				if (sBank.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Bank:") + "&nbsp;" + sBank + "</TD><TD></TD></TR>";
				}
				if (sBankAccountNumber.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Konto:") + "&nbsp;" + sBankAccountNumber + "</TD><TD></TD></TR>";
				}
				if (sBankNumber.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Bankleitzahl:") + "&nbsp;" + sBankNumber + "</TD><TD></TD></TR>";
				}
				if (sBankAccountOwner.bIsNotNullOrEmpty()) { 
					strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Kontoinhaber:") + "&nbsp;" + sBankAccountOwner + "</TD><TD></TD></TR>";
				}
				// The table ends with the action code from sTypeString.
				strBody = strBody + "<TR><TD>" + Dictionary.gsTranslate(oClientInfo,"Aktions-Code:") + "&nbsp;" + sTypeString + "</TD><TD></TD></TR>";
				strBody += "</TABLE>";
			}
			if (bHTMLMailFormat) { 
				strBody = strBody + "</body></html>";
			}

			oDyn = new DynamicObject();
			oDyn.set_Prop("DatabaseUser", this);
			oDyn.set_Prop("Body", strBody);
			// A handler may rewrite "Body", which is read back below. On a veto, the error text is
			// returned in place of a body.
			if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "DatabaseUser", "CreateEmailBody", "", oDyn, ref sParams)) {
				oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return sParams;
			}
			strBody = oDyn.get_sProp("Body");
			return strBody;
		}

		/// <summary>
		/// Builds the password mail for added users. The same text uses "&lt;br&gt;" or CRLF as
		/// line break depending on bHTMLMailFormat, and it passes through the
		/// "CreateEmailBodyPwdMail" after event.
		/// </summary>
		public string gsCreateBodyPwdMail(ClientInfo oClientInfo, string sTitle, string sLogIn, string sPWD, bool bHTMLMailFormat, string sProdName) {
			string strBody = "";
			string strCurWebRoot;
			string sLineFeed;
			string sWelcomeText;
			DynamicObject oDyn;
			string sParams = "";

			strCurWebRoot = SysOptions.get_sWebRootName(false, oClientInfo.sAppName);
			// sLineFeed is chosen once and used for every line break below.
			if (bHTMLMailFormat) { 
				strBody = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"><title>Anmeldedaten dorrador</title></head><body><font face='arial' size='2'>";
				sLineFeed = "<br>";
			} else { 
				sLineFeed = StringFunctions.vbCrLf();
			}
			// The login link comes from the SaaSServerLink setting, with a fixed fallback host.
			string sProdServer = Sys.Main.Settings.gsGetSetting(oClientInfo, "SaaSServerLink", "");
			if (sProdServer.bIsNullOrEmpty()) {
				sProdServer = "cloud.portal.example/dorrador";
			}

			// The link is inserted into the sentence before translation, so a dictionary entry
			// must match the text including the server name.
			strBody = strBody + sTitle + sLineFeed +
						Dictionary.gsTranslate(oClientInfo,"Sie sind wichtig für den Erfolg Ihres Unternehmens. Und deshalb bekommen Sie jetzt ein Werkzeug an die Hand, mit dem Sie Ihre Effektivität im Tagesgeschäft deutlich steigern können.") + sLineFeed + sLineFeed +
						Dictionary.gsTranslate(oClientInfo, "Sie sind jetzt freigeschaltet und können sofort loslegen. Keine Installation und keine Hürde! Melden Sie sich einfach hier an: <a href='https://" + sProdServer + "'>" + sProdServer + "</a>.") + sLineFeed + sLineFeed +
						Dictionary.gsTranslate(oClientInfo,"Ihre persönlichen Zugangsdaten lauten:") + sLineFeed + sLineFeed +
						Dictionary.gsTranslate(oClientInfo,"Benutzername:") + sLogIn + sLineFeed + 
						Dictionary.gsTranslate(oClientInfo, "Kennwort:") + sPWD + sLineFeed + sLineFeed;
      // The horizontal rules and italics around the hints are added only in HTML mode.
      if (bHTMLMailFormat) { 
         strBody += "<hr><i>";
      }
		strBody = strBody + Dictionary.gsTranslate(oClientInfo, "Bitte bewahren Sie die Daten gut auf, Sie benötigen sie, um sich bei Ihrem Cloud-Service anzumelden.") +
				StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo,"Um $1 zu benutzen, wählen Sie auf der Startseite 'Direkt-LogIn' und geben Sie Benutzernamen und Kennwort ein!"),"$1",sProdName,true) + sLineFeed;
		if (bHTMLMailFormat) { 
				strBody += "</i><hr>";
		}

		strBody = strBody + sLineFeed + sLineFeed +
					Dictionary.gsTranslate(oClientInfo,"Viel Erfolg mit Ihrem Service wünscht Ihnen Ihre") + sLineFeed + sLineFeed +
					Dictionary.gsTranslate(oClientInfo,"dorrador Abo-Verwaltung") + sLineFeed + sLineFeed;

		// The signature block contains HTML tags in both modes.
		strBody = strBody + "<b>dorrador</b> International GmbH" + sLineFeed +
					"Musterstraße 1" + sLineFeed +
					"12345 Musterstadt" + sLineFeed +
					"Internet: <a href='http://www.portal.example'>www.portal.example</a>" + sLineFeed +
					"E-Mail : <a href='mailto:abo@portal.example'>Abo@portal.example</a>" + sLineFeed +
					"Telefon: +49(0)30 1234 5670" + sLineFeed +
					"Telefax: +49(0)30 1234 5679</font>" + sLineFeed +
					"<font face='arial' size='1'><u>Geschäftsführung:</u>" + sLineFeed +
					"Max Mustermann, Erika Mustermann" + sLineFeed +
					"AG Musterstadt - HR B 000000" + sLineFeed +
					"USt-ID: DE 000 000 000</font>" + sLineFeed +
					"<font size='1' face='arial' color='red'>dorrador.my software</font>" + sLineFeed;
		if (bHTMLMailFormat) { 
			strBody += "</body></html>";
		}

		oDyn = new DynamicObject();
		oDyn.set_Prop("DatabaseUser", this);
		oDyn.set_Prop("Body", strBody);
		// A handler may replace the body or veto, in which case the error text is returned.
		if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "DatabaseUser", "CreateEmailBodyPwdMail", "", oDyn, ref sParams)) {
			oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
			return sParams;
		}
		strBody = oDyn.get_sProp("Body");
		return strBody;
	}

		/// <summary>
		/// Sends one mail. Mail type 0 goes to the user; any other type goes from the user to the
		/// user-accounts mailbox. The "SendMail" before event can rewrite the fields, then a web
		/// service is tried first with the email client as fallback.
		/// </summary>
		public void gSendMail(ClientInfo oClientInfo, string sEmail, string sSubject, string sBody, bool bHTMLFormat, int lMailType) {
			string sFrom, sTo, sBCC;
			EmailClient oEmail = new EmailClient();

			sBCC = "";
			// For welcome mails the sender is the EMail_Welcome setting, falling back to the
			// EMail_Abo setting or its default.
			if (lMailType == 0) {
				sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_Welcome'", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (sFrom.bIsNullOrEmpty()) {
					sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_Abo'", "abo@portal.example", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				}
				// The blind copy always goes to a fixed shared mailbox, plus the sender joined
				// with ";" when it differs from that mailbox.
				sBCC = "abo@portal.example";
				if (sFrom.bIsNotNullOrEmpty() && sFrom != "abo@portal.example") {
					sBCC += (";" + sFrom);
				}
				sTo = sEmail;
			} else {
				// For other mail types the user's address becomes the sender and the recipient
				// comes from the EMail_UserAccounts setting. No blind copy is set.
				sFrom = sEmail;
				sTo = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_UserAccounts'", "abo@portal.example", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
			}
			var oEmailClient = oEmail;
			// The format only selects HTML or text; it is passed on to both sending routes.
			if (bHTMLFormat) { 
				oEmailClient.lMailFormat = wfEnumBodyFormat.HTML;
			} else { 
				oEmailClient.lMailFormat = wfEnumBodyFormat.Text;
			}

			//New Version using EmailMethods/EmailClient with BusinessLogic
			DynamicObject oDynSendMail = new DynamicObject();
			oDynSendMail.set_Prop("From", sFrom);
			oDynSendMail.set_Prop("To", sTo);
			oDynSendMail.set_Prop("Subject", sSubject);
			oDynSendMail.set_Prop("Body", sBody);
			oDynSendMail.set_Prop("MailType", lMailType);
			// A handler may rewrite From, To, Subject and Body, which are read back. BCC and
			// format are not exposed to it.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "SendMail", "", oDynSendMail);
			sFrom = oDynSendMail.get_sProp("From");
			sTo = oDynSendMail.get_sProp("To");
			sSubject = oDynSendMail.get_sProp("Subject");
			sBody = oDynSendMail.get_sProp("Body");

			oEmailClient.sFrom = sFrom;
			oEmailClient.sTo = sTo;
			oEmailClient.sSubject = sSubject;
			oEmailClient.sBody = sBody;
			// The web service is tried first. Only when it returns false does bSend on the email
			// client run. Exceptions are not caught here and reach the caller.
			oEmailClient.sBCC = sBCC;

			//Versand via WebService
			if (!dorrador.TalsaLor.Base.MailTools.MailTools.gbSendMailDorradorWebService(
				oClientInfo,
				oEmailClient.lMailFormat, 
				sFrom, 
				sTo, 
				string.Empty,	// CC
				sBCC, 
				sSubject, 
				sBody
				)) {

				//Fallback: versand via alten wfEmailMethods
				oEmailClient.bSend(oClientInfo);
			}
		}

		private string msCheckUserID(ClientInfo oClientInfo, string sUserID) {
			// Recursively renames an existing login. Removing the first "Admin" from "Admin_Acme"
			// leaves "_Acme", which becomes "Admin1_Acme".
			if (DataMethods.gbDBExists(oClientInfo,"UserName","tsUsers","UserName=" + DataTools.gsStr2Sql(sUserID),PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
				sUserID = StringFunctions.ReplaceFirst(sUserID,"Admin","",true);
				if (sUserID.Substring(0, 1) == "_") {
					sUserID = "Admin1" + sUserID;
				} else {
					// Otherwise the first remaining character is read as a number and incremented,
					// and the whole remainder stays after it. If "Admin1_Acme" is taken, "1_Acme"
					// becomes "Admin2" + "1_Acme" = "Admin21_Acme".
					sUserID = "Admin" + (DataTypeFunctions.glCInt(sUserID.Substring(0, 1)) + 1).ToString() + sUserID;
				}
				return msCheckUserID(oClientInfo, sUserID);
			} else {
				return sUserID;
			}
		}

		private string msCheckUserID2(ClientInfo oClientInfo, string sUserID) {
			// Retries only names that end in a digit. A taken name without a trailing digit is
			// returned unchanged.
			if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsUsers", "UserName=" + DataTools.gsStr2Sql(sUserID), PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
				if (DataTypeFunctions.IsNumeric(StringFunctions.Right(sUserID, 1))) {
					string sTestUserID;
					int lHelp = DataTypeFunctions.glCInt(StringFunctions.Right(sUserID, 1)) + 1;
					// The last digit is incremented: "demo1" becomes "demo2", and "demo9" becomes
					// "demo" + 10 = "demo10", whose next step is "demo11".
					sTestUserID = StringFunctions.Left(sUserID, StringFunctions.Len(sUserID) - 1) + lHelp;
					return msCheckUserID2(oClientInfo, sTestUserID);
				} 
			}
			return sUserID;
		}

		/// <summary>
		/// Überprüft, ob es bereits einen Anwender mit dem Anmeldenamen gibt, wenn ja, dann wird eine Zahl angehängt.
		/// Wenn es keinen Anwender mit dem Namen gibt, dann wird der Anmeldename zurück gegeben.
		/// </summary>
		/// <param name="oClientInfo">Clientinfo</param>
		/// <param name="sUserName">Anmeldename, der überprüft werden soll.</param>
		/// <returns>Der ursprüngliche Wert bzw. ein um eine Zahl erweiterter Anmeldename</returns>

		public static string sCheckUserName(ClientInfo oClientInfo, string sUserName) {
			// Public static entry point for the de-duplication below.
			return msCheckUserIDShared(oClientInfo, sUserName);
		}

		private static string msCheckUserIDShared(ClientInfo oClientInfo, string sUserID) {
			if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsUsers", "UserName=" + DataTools.gsStr2Sql(sUserID), PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
				string sTestUserID;
				// A taken name ending in a digit has that digit incremented, as in msCheckUserID2,
				// so "demo9" becomes "demo10".
				if (DataTypeFunctions.IsNumeric(StringFunctions.Right(sUserID, 1))) {
					int lHelp = DataTypeFunctions.glCInt(StringFunctions.Right(sUserID, 1)) + 1;
					sTestUserID = StringFunctions.Left(sUserID, StringFunctions.Len(sUserID) - 1) + lHelp;
					return msCheckUserIDShared(oClientInfo, sTestUserID);
				} else {
					// A taken name without a trailing digit gets "1" appended, so "demo" tries
					// "demo1", then "demo2".
					sTestUserID = sUserID + "1";
					return msCheckUserIDShared(oClientInfo, sTestUserID);
				}
			}
			return sUserID;
		}

		private void mCreateUserData(ClientInfo oClientInfo,string sUserName) {
			string varNextID, sOurCustomerNumber;
			int lAddressNumber, lAddressID;
			string sFields, sValues, sTableName;
			string sEmployeeGroup = "Neuzugang";
			int lEmployeeID, lContactID, lResourceID;
			string varAddrTitle;
			string sEmployeeNumber;
			int lSex;

			// Runs only if msUserID exists in tsUsers. It writes a private address, an employee, a
			// contact and a resource, all keyed to the new address ID and the initials.
			if (DataMethods.gbDBExists(oClientInfo,"UserName","tsUsers","UserName=" + DataTools.gsStr2Sql(msUserID),PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
				
				varNextID = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Addresses");
				lAddressID = RecordID.glGetNextRecordID(oClientInfo,"tdAddresses");

				// The address holds the person: Name1 is the last name, Name2 the first name, and
				// the matchcode is "Last, First" cut to 50. There is no DivisionNr or PortalID
				// here.
				sFields = "AddressID,AddressNumber,Name1,Name2,Matchcode,Street,PostalCode,City, PhoneNr,FaxNr,Homepage,EMail,CreationDate,CreationUser,Country";
				sValues = DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(varNextID) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName + ", " + msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msStreet,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msPostalCode,10)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCity,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msPhoneNr,30)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFaxNr,30)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msWebsite,255)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompanyEmail,80)) + "," +
								DataTools.gsDate2Sql(DateTime.Today)+ "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCountry,5));

				sTableName = "INSERT INTO tdAddresses (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);
	
				// Neue Mitarbeitergruppe, in der Gruppe sind nur Mitarbeiter mit Anmelde-name
				mbCheckEmployeeGroup(oClientInfo,sEmployeeGroup);
				// mbCheckEmployeeGroup has just ensured the group "Neuzugang" exists. The employee
				// number falls back to the record ID when the formatter returns nothing.
				sEmployeeNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Employees");
				lEmployeeID = RecordID.glGetNextRecordID(oClientInfo,"tdEmployees");
				// This comparison is case-sensitive: only exactly "Herr" gives 1, and any other
				// value gives 2.
				if (msAddrTitle == "Herr") { 
					lSex = 1;
				} else {
					lSex = 2;
				}
				if (sEmployeeNumber.bIsNullOrEmpty()) { 
					sEmployeeNumber = lEmployeeID.ToString();
				}
				sFields = "EmployeeID,AddressID,EmployeeNumber,EmployeeGroup,Sex,UserAccount,CreationDate,CreationUser";
				// The employee's UserAccount column stores the initials.
				sValues = lEmployeeID.ToString() + ","+
								lAddressID.ToString() + "," +
								DataTools.gsStr2Sql(sEmployeeNumber) + "," +
								DataTools.gsStr2Sql(sEmployeeGroup) + "," +
								lSex.ToString() + "," +
								DataTools.gsStr2Sql(sUserInitials) + "," +
								DataTools.gsDate2Sql(DateTime.Today) + "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
				sTableName = "INSERT INTO tdEmployees (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);
				
				// Contact
				string varCounter = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Contacts");
				
				// The contact number comes from the "Contacts" formatter. sEmployeeNumber is
				// reused here to hold the contact-name salutation, which is empty for other
				// titles.
				switch (StringFunctions.LCase(msAddrTitle)) {
					case "herr":
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrter Herr") + " " + msLastName, 50);
						sEmployeeNumber = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Herrn") + " " + msLastName, 50);
						break;

					case "frau":
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrte Frau") + " " + msLastName, 50);
						sEmployeeNumber = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Frau") + " " + msLastName, 50);
						break;

					default:
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrte Damen und Herren"), 50);
						sEmployeeNumber = "";
						break;
				}

				lContactID = RecordID.glGetNextRecordID(oClientInfo,"tdContacts");

				sFields = "ContactID,AddressID,ContactNumber,Matchcode,FirstName,LastName,EMail,FormofAddress,ContactName,Street,PostalCode,City,Country";

				sValues = DataTypeFunctions.gsCStr(lContactID) + "," +
								DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(varCounter) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName + ", " + msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msUserEmail,80)) + "," +
								DataTools.gsStr2Sql(varAddrTitle) + "," +
								DataTools.gsStr2Sql(sEmployeeNumber) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msStreet,50)) + "," +
								DataTools.gsStr2Sql(msPostalCode) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCity,50)) + "," +
								DataTools.gsStr2Sql(msCountry);
				sTableName = "INSERT INTO tdContacts (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);

				// Ressource für ClearDesk anlegen
				lResourceID = RecordID.glGetNextRecordID(oClientInfo,"tdResources");
				string sResourceDesc = msLastName + ", " + msFirstName;
				// For a current database whose name starts with "wfdata", in any case, the
				// resource is described as the translated "Ressource" plus the initials instead of
				// the person's name.
				if (oClientInfo.oClientProperties.get_sCurrentDatabase(false).ToLower().StartsWith("wfdata")) {
					sResourceDesc = Dictionary.gsTranslate(oClientInfo, "Ressource") + " " + msUserInitials;
				}
				sFields = "ResourceID,ResourceTypeID,ResourceDesc,UserInitials";
				// The resource is written with type ID 1 and linked to the user through the
				// initials.
				sValues = lResourceID.ToString() + ",1," + sResourceDesc.gs2Sql(50) + "," + DataTools.gsStr2Sql(msUserInitials);
				sTableName = "INSERT INTO tdResources (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);

			}
		}
		
		private bool mbCheckEmployeeGroup(ClientInfo oClientInfo, string sGroupName) {
			string sSQL;
				// Inserts the group with its name as the description when it is missing. Returns
				// true in both cases.
				if (!DataMethods.gbDBExists(oClientInfo,"EmployeeGroupName","tdEmployeeGroups","EmployeeGroupName=" + DataTools.gsStr2Sql(sGroupName),PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
      sSQL = "INSERT INTO tdEmployeeGroups(EmployeeGroupName, EmployeeGroupDesc) VALUES (" +
             DataTools.gsStr2Sql(sGroupName) + "," +
             DataTools.gsStr2Sql(sGroupName) + ")";
      DataMethods2.glDBExecute(oClientInfo, sSQL);
				}
			return true;
		}

        private string msGetAppName(ClientInfo oClientInfo) {
            // The application name comes from the HostingAppName setting, with a fixed default.
            string sAppName = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='HostingAppName'", "dorrador", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return sAppName;
        }

        private ClientInfo moCreateClientInfo(string sAppName) {
            // Opens a session on the hosting database. Returns null when login fails.
            string sClientID = "";
            string sClientLang = "D";
            string sDatabase = "";
            ClientInfo oReturn;
            try {
                // The database name is read from the registry value Options\Hosting\HostingDB. A
                // read exception or an empty value falls back to a fixed database name.
                dorrador.Sys.Tools.RegistryFunctions.gbGetRegistryValueString("Options\\Hosting", "HostingDB", ref sDatabase, true, "");
            } catch {
                sDatabase = "wfUser_Hosting";
            }
            if (string.IsNullOrEmpty(sDatabase)) { 
                sDatabase = "wfUser_Hosting";
            }
            try {
                // Logs in with a fixed service account on that database.
                oReturn = dorrador.Sys.Main.Tools.goLoginUser("WebShop", "<hosting-password>", sDatabase, sAppName);
                if (string.IsNullOrEmpty(sClientLang)) 
                    sClientLang = oReturn.oClientProperties.sCurrentLanguage;
                // sClientLang is "D", so the session language is switched to "D" whenever it
                // differs.
                if (oReturn.oClientProperties.sCurrentLanguage != sClientLang)
                    dorrador.Sys.Main.User.gbSetUserLanguage(oReturn, sAppName, sClientLang);
                sClientID = oReturn.sClientID;
            } catch {
                // Any login error yields null instead of an exception.
                oReturn = null;
            }
            return oReturn;
        }

        #region Editions and Packages
        /// <summary>
        /// Checks whether a new user of edition sEdition fits the current database's seats. On
        /// refusal it fills sMsg and returns false.
        /// </summary>
        public bool bCheckEdition(ClientInfo oClientInfo, string sEdition, ref string sMsg) {
            string sType, sWhere;
            int lValue, lPackageID, lUserCount, lUserCount1;
            // sType is the edition of package 1, whose seats are counted separately as UserCount1
            // × 3.
            sType = ToolFunctions.gsDetermineEdition(1);
            string sDatabaseName = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            // Package, MaxUserCount and UserCount1 come from the tsDatabases row of the current
            // database; a missing value gives 0.
            lPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName), 0);
            lUserCount = DataMethods.glGetDBValue(oClientInfo, "MaxUserCount", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName), 0);
            lUserCount1 = DataMethods.glGetDBValue(oClientInfo, "UserCount1", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName), 0);
            sWhere = "tsUsers.AspDatabaseName=" + DataTools.gsStr2Sql(sDatabaseName);
            sWhere = DataTools.gsClauseAnd(sWhere, "tsUsers.InActive=0");
            // First, all active users of this database are counted.
            lValue = DataMethods.glGetDBCount(oClientInfo, "tsUsers", sWhere);
            sWhere = DataTools.gsClauseAnd(sWhere, "tsUserEditions.Edition=" + DataTools.gsStr2Sql(sType));
            // The overall cap comes first: with MaxUserCount 10 and 10 active users, nothing more
            // can be added.
            if (lUserCount <= lValue) {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Sie können keine weiteren Benutzer mehr anlegen.");
                return false;
            }
            // For edition sType the cap is UserCount1 × 3: with UserCount1 2, a seventh sType user
            // is refused once 6 exist.
            if (lPackageID > 1 && lUserCount1 > 0 && sEdition == sType) {
                lValue = DataMethods.glGetDBCount(oClientInfo, "tsUsers INNER JOIN tsUserEditions ON tsUsers.UserInitials = dbo.tsUserEditions.UserName", sWhere, "tsUserEditions.Edition");
                if (lValue >= lUserCount1 * 3) {
                    // Standard-Nutzung!
                    sMsg = StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Sie können keinen weiteren Benutzer mit Abo-Umfang $1 anlegen"), "$1", ToolFunctions.gsGetPackageName(1), true);
                    return false;
                }
            }
            // For other editions the count of sType users is compared with MaxUserCount −
            // UserCount1 × 3. With 10 and 2 that is 4, so the add is refused once 4 sType users
            // exist.
            if (lPackageID > 1 && lUserCount1 > 0 && sEdition != sType) {
                lValue = DataMethods.glGetDBCount(oClientInfo, "tsUsers INNER JOIN tsUserEditions ON tsUsers.UserInitials = dbo.tsUserEditions.UserName", sWhere, "tsUserEditions.Edition");
                if (lUserCount - lUserCount1 * 3 <= lValue) {
                    sMsg = StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Sie können keinen weiteren Benutzer mit Abo-Umfang $1 anlegen"), "$1", ToolFunctions.gsGetPackageName(lPackageID), true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Variant for assigning edition sEdition to the existing user sUserInitials. That user is
        /// left out of the edition count, and there is no overall cap check up front.
        /// </summary>
        public bool bCheckEdition(ClientInfo oClientInfo, string sUserInitials, string sEdition, ref string sMsg) {
            int lValue, lPackageID, lUserCount, lUserCount1;
            string sType = ToolFunctions.gsDetermineEdition(1);
            string sDatabaseName = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            string sWhere;
            lPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName), 0);
            lUserCount = DataMethods.glGetDBValue(oClientInfo, "MaxUserCount", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName), 0);
            lUserCount1 = DataMethods.glGetDBValue(oClientInfo, "UserCount1", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName), 0);
            sWhere = "tsUsers.AspDatabaseName=" + DataTools.gsStr2Sql(sDatabaseName);
            sWhere = DataTools.gsClauseAnd(sWhere, "tsUsers.InActive=0");
            lValue = DataMethods.glGetDBCount(oClientInfo, "tsUsers", sWhere);
            sWhere = DataTools.gsClauseAnd(sWhere, "tsUserEditions.Edition=" + DataTools.gsStr2Sql(sType));
            // Excluding the user means a user who already holds sType is not counted against its
            // own reassignment.
            sWhere = DataTools.gsClauseAnd(sWhere, "tsUserEditions.UserName<>" + DataTools.gsStr2Sql(sUserInitials));
            if (lPackageID > 1 && lUserCount1 > 0 && sEdition == sType) {
                lValue = DataMethods.glGetDBCount(oClientInfo, "tsUsers INNER JOIN tsUserEditions ON tsUsers.UserInitials = dbo.tsUserEditions.UserName", sWhere, "tsUserEditions.Edition");
                if (lValue >= lUserCount1 * 3) {
                    // Standard-Nutzung!
                    sMsg = StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Sie können keinem weiteren Benutzer den Abo-Umfang $1 zuweisen."), "$1", ToolFunctions.gsGetPackageName(1), true);
                    return false;
                }
            }
            if (lPackageID > 1 && lUserCount1 > 0 && sEdition != sType) {
                // Here lValue is still the count of all active users from the query above,
                // compared with MaxUserCount.
                if (lUserCount <= lValue) {
                    sMsg = StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Sie können keinem weiteren Benutzer den Abo-Umfang $1 zuweisen."), "$1", ToolFunctions.gsGetPackageName(lPackageID), true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks whether package lPackageID has a free seat for sUserInitials. Package 0 always
        /// passes.
        /// </summary>
        public bool gbCheckPackageID(ClientInfo oClientInfo, string sUserInitials, int lPackageID, ref string sMsg) {
            int lValue, lUserCount, lDBPackageID;
            Recordset ors;
            string sDesc;
            if (lPackageID == 0) 
                return true;
            // Capacity is the sum of UserCount over the active tsSaaSPackages rows with this ID; 0
            // means the package is not available.
            lUserCount = DataMethods.glGetDBValue(oClientInfo, "SUM(UserCount)", "tsSaaSPackages", "PackageID=" + lPackageID + " AND InActive=0");
            if (lUserCount == 0) {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Dieser Abo-Umfang steht nicht zur Verfügung und kann daher nicht zugewiesen werden. Bitte erwerben Sie dazu ein neues Nutzerpaket.");
                return false;
            }
            lDBPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)), 0);
            // Databases whose own package ID lies between 21 and 29 skip the seat count.
            if (lDBPackageID > 20 && lDBPackageID < 30)
                return true;
            lValue = 0;
            ors = DataMethods.grsGetDBRecordset(oClientInfo, "UserName", "tsSaaSPackageUsers", "PackageID=" + lPackageID);
            // Counts the users assigned to the package other than this user. With capacity 5 and 5
            // others assigned, the check refuses, while the user's own row never counts against
            // itself.
            while (!ors.EOF) {
                if (ors.get_Item("UserName").sValue != sUserInitials)
                    lValue++;
                ors.MoveNext();
            }
            if (lValue >= lUserCount) {
                sDesc = DataMethods.gsGetDBValue(oClientInfo, "PackageDesc", "tsSaaSPackages", "PackageID=" + lPackageID, "");
                sMsg = StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Sie können keinem weiteren Benutzer den Abo-Umfang $1 zuweisen. Bitte erwerben Sie dazu ein neues Nutzerpaket."), "$1", sDesc, true);
                return false;
            }
            return true;
        }

        public bool gbSetPackageID(ClientInfo oClientInfo, string sUserInitials, int lPackageID) {
            // Replaces the user's package assignment. The delete runs first so the user keeps a
            // single row, and gsGetEdition runs after the insert so it sees the new package.
            string sSQL = "INSERT INTO tsSaaSPackageUsers(UserName,PackageID) VALUES (" + DataTools.gsStr2Sql(sUserInitials) + ", " + lPackageID + ")";
            DataMethods2.glDBDelete(oClientInfo, "tsSaaSPackageUsers", "UserName=" + DataTools.gsStr2Sql(sUserInitials));
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            // The recomputed edition string, or "x" when it is empty, is written into the user's
            // tsUserEditions row.
            string sEditions = gsGetEdition(oClientInfo, sUserInitials);
            if (sEditions.bIsNullOrEmpty())
                sEditions = "x";
            sSQL = "Edition=" + DataTools.gsStr2Sql(sEditions);
            if (sSQL.bIsNotNullOrEmpty())
                DataMethods2.glDBUpdate(oClientInfo, "tsUserEditions", sSQL, "Username = " + DataTools.gsStr2Sql(sUserInitials), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return true;
        }

        public string gsGetEdition(ClientInfo oClientInfo, string sUserInitials) {
            int lPackageID;
            string sReturn = "";
            // Starts from the Edition string of the user's package. A missing assignment gives
            // package 0 and usually an empty start.
            lPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsSaaSPackageUsers", "UserName=" + DataTools.gsStr2Sql(sUserInitials), 0);
            sReturn = DataMethods.gsGetDBValue(oClientInfo, "Edition", "tsSaaSPackages", "PackageID=" + lPackageID, "");
            // Each active module of the user, in ModuleID order, adds or merges an EditionString
            // plus its EditionFlags.
            Recordset ors = DataMethods.grsGetDBRecordset(oClientInfo, "ModuleID", "tsSaaSModules", "UserName=" + DataTools.gsStr2Sql(sUserInitials) + " AND InActive=0", "", "ModuleID");
            while (!ors.EOF) {
                string sEditionType = DataMethods.gsGetDBValue(oClientInfo, "EditionString", "tsSaaSEditions", "EditionID=" + ors.get_Item(0).lValue);
                int lEditionFlags = DataMethods.glGetDBValue(oClientInfo, "EditionFlags", "tsSaaSEditions", "EditionID=" + ors.get_Item(0).lValue);
                // An edition type not yet in the list is appended as type plus flags, for example
                // "CRM" with flags 2 becomes "CRM2".
                if (StringFunctions.InStr(-1, sReturn, sEditionType, true) == 0) {
                    //Die NeededEditions prüfen
                    if (sEditionType == "CRM" || sEditionType == "ERP") {
                        // CRM and ERP are appended only when their NeededEditions value is empty;
                        // otherwise they are skipped.
                        string sNeededEditions = DataMethods.gsGetDBValue(oClientInfo, "NeededEditions", "tsSaaSEditions", "EditionID=" + ors.get_Item(0).lValue);

                        if (sNeededEditions.bIsNullOrEmpty()) {
                            if (sReturn.bIsNotNullOrEmpty())
                                sReturn += ",";
                            sReturn += sEditionType + lEditionFlags;
                        }
                    } else {
                        if (sReturn.bIsNotNullOrEmpty())
                            sReturn += ",";
                        sReturn += sEditionType + lEditionFlags;
                    }
                } else {
                    // An existing type has its flags OR-combined: "CRM1" plus flags 2 gives
                    // "CRM3". Entries are matched on their first three characters and the number
                    // starts at the fourth.
                    string[] arrEditions = StringFunctions.Split(sReturn, ",");
                    for (int lCount = 0; lCount <= BasicFunctions.UBound(arrEditions); lCount++) {
                        string sCheckEdition = StringFunctions.Left(StringFunctions.Trim(arrEditions[lCount]), 3);
                        if (sCheckEdition == sEditionType) {
                            int lCheckFlag = DataTypeFunctions.glCInt(StringFunctions.Mid(StringFunctions.Trim(arrEditions[lCount]), 4));
                            lCheckFlag = lCheckFlag | lEditionFlags;
                            arrEditions[lCount] = sCheckEdition + lCheckFlag;
                        }
                    }
                    sReturn = StringFunctions.Join(arrEditions, ",");
                }
                ors.MoveNext();
            }
            return sReturn;
        }
        #endregion

		/// <summary>
		/// Separate implementation chosen when the last two arguments are strings. It differs from
		/// the overload taking sLeadDescOverride in these ways: the country falls back only to
		/// "DE", the bank row is always written, the contract type is fixed at 2, contact names
		/// include the first name, and the lead transfer flag is false. The sales mail is sent only
		/// with bSendConfirmationEmail.
		/// </summary>
		public string gsAddNewMasterUser(ClientInfo oClientInfo, string sDatabaseName, int lHostingID, bool bSendConfirmationEmail, string sUserName, string sUserPwd) {
			DynamicObject oDyn;
			string sParams = "";
			Recordset ors;
			string sTableName, sFields, sValues, sMsg;
			string varAddrTitle;
			string sGroup = "";
			int lMailType = 2;
			int lAddressNumber, lAddressID, lContactID, lHostingLeadID = 0;
			int lCustomerGroup, lPaymentConditionID, lPriceListID;
			string varNextID, sOurCustomerNumber;
			int lCustomerID, lResourceID, lRecordID;
			string sCustomerGroup, sEmailSales;
			int lRecordCount;
			string varCustomerNr;
			int lWelcomeID, lEditionFlags, lContractVersionID;
			string sWelcomeTitle, sWelcomeDesc, sWelcomeName, sAddheadText;
			DateTime varStartDate, varEndDate;
			int lContractType;
			string sEdition;
			string sInitials, sCountFormat, varCounter;
			int lUserType;
			int lTransferBusinessLink;
			string sSubject, sBody;
			bool bHostingLogIn = false;
			ClientInfo oHostingClientInfo = null;

			try {
				oDyn = new DynamicObject();
				oDyn.set_Prop("DatabaseUser", this);
				// An empty sUserPwd yields a six-character generated password, stored in msPWD.
				if (sUserPwd.bIsNullOrEmpty()) {
					msPWD = BasicFunctions.gsCreatePassword(6);
				} else {
					msPWD = sUserPwd;
				}
				if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "AddNewMasterUser", "", oDyn, ref sParams)) {
					oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return sParams;
				}
				// Write new Address
				ors = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdHosting", "HostingID=" + DataTypeFunctions.gsCStr(lHostingID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// Login checks follow the same rules as the other overload, including the hosting
				// session.
				bHostingLogIn = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSStoreUserInside'", false, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (bHostingLogIn) {
					oHostingClientInfo = moCreateClientInfo(msGetAppName(oClientInfo));
					Hosting.bCheckUserName(oHostingClientInfo, sUserName);
					msUserID = msCheckUserID2(oClientInfo, sUserName);
				} else {
					if (sUserName.bIsNullOrEmpty()) {
                        msUserID = "Admin_" + ToolFunctions.sTrimALL(ors.get_Fields("Name1").sValue);
						msUserID = msCheckUserID(oClientInfo, msUserID);
					} else {
						msUserID = msCheckUserID2(oClientInfo, sUserName);
					}
				}
				// Gett Language
				msUserLanguage = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSUserLanguage'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (msUserLanguage.bIsNullOrEmpty()) {
					msUserLanguage = "D";
				}

				// Load Data from HostingTable
				msAddrTitle = ors.get_Fields("ContactAddrTitle").sValue;
				msFirstName = ors.get_Fields("ContactFirstName").sValue;
				msLastName = ors.get_Fields("ContactLastName").sValue;
				msUserPhone = ors.get_Fields("ContactPhoneNr").sValue;
				msUserMobile = ors.get_Fields("ContactMobilePhone").sValue;
				msUserEmail = ors.get_Fields("ContactEMail").sValue;
				msUserInitials = gsCalcInitials(oClientInfo,msFirstName,msLastName);
				mbNewsletter = true;
				msEdition = ToolFunctions.gsDetermineEdition(ors.get_Fields("PackageID").lValue);
				msBank = ors.get_Fields("Bank").sValue;
				msBankNumber = ors.get_Fields("BankNumber").sValue;
				msBankAccountNumber = ors.get_Fields("BankAccountNumber").sValue;
				msBankAccountOwner = ors.get_Fields("BankAccountOwner").sValue;
				msCompany = ors.get_Fields("Name1").sValue;
				msCompany2 = ors.get_Fields("Name2").sValue;
				msStreet = ors.get_Fields("Street").sValue;
				msPostalCode = ors.get_Fields("PostalCode").sValue;
				msCity = ors.get_Fields("City").sValue;
				msPhoneNr = ors.get_Fields("PhoneNr").sValue;
				msFaxNr = ors.get_Fields("FaxNr").sValue;
				msWebsite = ors.get_Fields("WebSite").sValue;
				msCompanyEmail = ors.get_Fields("Email").sValue;
				msPackageName = ToolFunctions.gsGetPackageName(ors.get_Fields("PackageID").lValue);
				mlPackageID = ors.get_Fields("PackageID").lValue;
				mlUserCount = ors.get_Fields("UserCount").lValue;
				mlUserCount1 = ors.get_Fields("UserCount1").lValue;
				mlUserCount3 = ors.get_Fields("UserCount3").lValue;
				mlUserCount5 = ors.get_Fields("UserCount5").lValue;
				mlUserCount10 = ors.get_Fields("UserCount10").lValue;
				var portalID = ors.get_Fields("PortalID").sValue;
				msTypeString = ors.get_Item("TypeString").sValue;
				mlHostingID = lHostingID;
				msPackagePrice = ToolFunctions.gsGetPriceCalc(ors.get_Fields("PackageID").lValue, mlUserCount1, mlUserCount3, mlUserCount5, mlUserCount10, true);
				
				// SaaS10 => Edition verteilen
				if (ors.get_Fields("PackageID").lValue == 10) {
					DataMethods2.glDBUpdate(
						oClientInfo, 
						"tsDatabases", 
						"Edition=" + DataTools.gsStr2Sql(msEdition),
						"DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName)
					);
				}

				// Write new User
				sFields = "UserName,UserPWD,UserDesc,UserInitials,UserEMail,UserLanguage,UserNewsletter,MasterUser,AspDatabaseName,UserAddrTitle,UserName1,UserName2";
				sValues = DataTools.gsStr2Sql(msUserID) + "," +DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo,msUserInitials,msPWD)) + "," +
								DataTools.gsStr2Sql(msFirstName + " " + msLastName) + "," +
								DataTools.gsStr2Sql(msUserInitials) + "," +
								DataTools.gsStr2Sql(msUserEmail) + "," +
								DataTools.gsStr2Sql(msUserLanguage) + "," +
								DataTypeFunctions.glCInt(mbNewsletter) + "," +
								DataTools.gsStr2Sql(sDatabaseName) + "," +
								DataTools.gsStr2Sql(sDatabaseName) + "," +
								DataTools.gsStr2Sql(msAddrTitle) + "," +
								DataTools.gsStr2Sql(msFirstName) + "," +
								DataTools.gsStr2Sql(msLastName);
				sTableName = "INSERT INTO tsUsers (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName, PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				//Adresse
				lAddressNumber = 1;
				sOurCustomerNumber = "Abo-A";
				// The country falls back directly to "DE", without reading SaaSCountryDefault.
				if (msCountry.bIsNullOrEmpty()) {
					msCountry = "DE";
				}
				varNextID = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Addresses");
				lAddressID = RecordID.glGetNextRecordID(oClientInfo,"tdAddresses");
				sFields = "AddressID,AddressNumber,Name1,Name2,Matchcode,Street,PostalCode,City, PhoneNr,FaxNr,Homepage,EMail,CreationDate,CreationUser,Country,DivisionNr,MarketingAttribute,PortalID";
				sValues = DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(varNextID) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany2,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany + ", " + msCity,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msStreet,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msPostalCode,10)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCity,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msPhoneNr,30)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFaxNr,30)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msWebsite,255)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompanyEmail,80)) + "," +
								DataTools.gsDate2Sql(DateTime.Today)+ "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCountry,5)) + "," +
								lAddressNumber.ToString()+ "," +
								DataTools.gsStr2Sql(sOurCustomerNumber) + "," +
								DataTools.gsStr2Sql(portalID);
				sTableName = "INSERT INTO tdAddresses (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo, sTableName); 

				//Customers
				sCustomerGroup = DataMethods.gsGetDBValue(oClientInfo,"TOP 1 CustomerGroupName","tdCustomerGroups","","",PublicEnums.wfEnumDataSources.wfDataSourceClient);
				sGroup = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='HostingCustomerGroup'",sCustomerGroup,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (sGroup.bIsNullOrEmpty()) {
					oClientInfo.LogSysEvent("There is no HostingCustomerGroup-entry in tsSettings!");
				}
				lPaymentConditionID = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSPaymentConditionID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (lPaymentConditionID == 0) {
					oClientInfo.LogSysEvent("There is no SaaSPaymentConditionID-entry in tsSettings!");
				}
				lPriceListID = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSPriceListID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (lPriceListID == 0) {
					oClientInfo.LogSysEvent("There is no SaaSPriceListID-entry in tsSettings!");
				}
				varCustomerNr = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"*","Customers");
				lCustomerID = RecordID.glGetNextRecordID(oClientInfo,"tdCustomers");
				sFields = "CustomerID,AddressID,CustomerNumber,CustomerGroup,MatchcodeAdd,CurrencyUnit,PaymentConditions,PriceListID,CreationDate,CreationUser,ReminderCondition,Taxation,GroupAccount,RevenueCode,CostCenter";
				string sReminder = "1";
				string sTaxation = "1";
				string sGroupAccount = "0";
				string sRevenue = "91";
				string sCostCenter = "226";
				sValues = DataTypeFunctions.gsCStr(lCustomerID) + "," +
								DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(varCustomerNr) + "," +
								DataTools.gsStr2Sql(sGroup) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msCompany + ", " + msCity,50)) + "," +
								DataTools.gsStr2Sql("EUR") + "," +
								(lPaymentConditionID).ToString() + "," +
								(lPriceListID).ToString() + "," +
								DataTools.gsDate2Sql(DateTime.Today) + "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
								sReminder + "," +
								sTaxation + "," +
								sGroupAccount + "," +
								sRevenue + "," +
								sCostCenter;
				sTableName = "INSERT INTO tdCustomers (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);

				// Bank of Customer
				lRecordID = RecordID.glGetNextRecordID(oClientInfo,"tdBankData");
				sFields = "BankDataID,CustomerID,Bank,BankNumber,BankAccountNumber,BankAccountOwner";
				sValues = DataTypeFunctions.gsCStr(lRecordID) + "," +
										DataTypeFunctions.gsCStr(lCustomerID) + "," +
										DataTools.gsStr2Sql(msBank) + "," +
										DataTools.gsStr2Sql(msBankNumber) + "," +
										DataTools.gsStr2Sql(msBankAccountNumber) + "," +
										DataTools.gsStr2Sql(msBankAccountOwner);
				sTableName = "INSERT INTO tdBankData (" + sFields + ") VALUES (" + sValues + ")";
				try {
					DataMethods2.glDBExecute(oClientInfo, sTableName);
				} catch (Exception ex) {
					oClientInfo.LogSysEvent("wfASPRegistration.DatabaseUser.gsAddNewMasterUser:" + ex.Message);
				}				

				lRecordCount = DataMethods.glGetDBCount(oClientInfo,"tdContacts","AddressID=" + DataTypeFunctions.gsCStr(lAddressID),"*",PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// ContactNumber uses the same address number + "." + count + "1" scheme, for
				// example "10023.01".
				string sInitToND = varNextID + "." + lRecordCount.ToString() + ("1");

				// The contact name includes the first name, for example "Herrn" + first + last
				// name, cut to 50.
				switch (StringFunctions.LCase(msAddrTitle)) {
					case "herr":
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrter Herr") + " " + msLastName, 50);
						sWelcomeTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Herrn") + " " + msFirstName + " " + msLastName, 50);
						break;

					case "frau":
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrte Frau") + " " + msLastName, 50);
						sWelcomeTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Frau") + " " + msFirstName + " " + msLastName, 50);
						break;

					default:
						varAddrTitle = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo,"Sehr geehrte Damen und Herren"), 50);
						sWelcomeTitle = "";
						break;
				}

				lContactID = RecordID.glGetNextRecordID(oClientInfo,"tdContacts");
				sFields = "ContactID,AddressID,ContactNumber,Matchcode,FirstName,LastName,PhoneNr,MobilePhone,FaxNr,EMail,Homepage,Street,PostalCode,City,AddrTitle,FormOfAddress,ContactName,CreationDate,CreationUser";
				sValues = DataTypeFunctions.gsCStr(lContactID) + "," +
								DataTypeFunctions.gsCStr(lAddressID) + "," +
								DataTools.gsStr2Sql(sInitToND) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName + ", " + msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msFirstName,50)) + "," +
								DataTools.gsStr2Sql(StringFunctions.Left(msLastName,50)) + "," +
								DataTools.gsStr2Sql(msUserPhone) + "," +
								DataTools.gsStr2Sql(msUserMobile) + "," +
								DataTools.gsStr2Sql(msFaxNr) + "," +
								DataTools.gsStr2Sql(msUserEmail) + "," +
								DataTools.gsStr2Sql(msWebsite) + "," +
								DataTools.gsStr2Sql(msStreet) + "," +
								DataTools.gsStr2Sql(msPostalCode) + "," +
								DataTools.gsStr2Sql(msCity) +   "," +
								DataTools.gsStr2Sql(msAddrTitle) + "," +
								DataTools.gsStr2Sql(varAddrTitle) + "," +
								DataTools.gsStr2Sql(sWelcomeTitle) + "," +
								DataTools.gsDate2Sql(DateTime.Today) + "," +
								DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
				sTableName = "INSERT INTO tdContacts (" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo, sTableName);
      
				//SalesOrderContract
				lContractType = 2;
				// lContractType is fixed at 2 in this overload and used only for the gross price
				// call.
				lWelcomeID = RecordID.glGetNextRecordID(oClientInfo,"tdSalesOrderContracts");
				sWelcomeName = StringFunctions.Left(BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,"SAAS" + lWelcomeID.ToString(),"Contracts"),30);
				sFields = "ContractID,ContractDesc,ContractNumber,ContractTypeName,CustomerID,OrderID,CancelID,StartDate,EndDate,Active,PositionType,AddheadText,CreationDate,CreationUser,DocumentsSent,DocumentsReceived,ContractVersionID";
				sWelcomeDesc = StringFunctions.Left("SaaS " + msPackageName + " - " + msCompany,50);
				string sContractTypeName = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSContractTypeName'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem),10);
				string nOrderID = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSOrderID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem));
				string nCancelID = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSCancelID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem));
				string nPositionType = DataTypeFunctions.gsCStr(DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSPositionType'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem));
				sAddheadText = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSAddheadText'","",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				lContractVersionID = DataMethods.glGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='SaaSContractVersionID'",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				varEndDate = DateTime.MinValue;
				// vertragsbeginn ist immer der erste im Monat
				varStartDate = new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);
				if(DateTime.Today.Day != 1) {
					varStartDate = DataTypeFunctions.DateAdd("m",1,varStartDate);
				}
				if(lPackageID == 10) {
					varStartDate = DateTime.Today;
					varEndDate = varStartDate.AddMonths(3);
				}
				sValues = DataTypeFunctions.gsCStr(lWelcomeID) + "," +
										DataTools.gsStr2Sql(sWelcomeDesc) + "," +
										DataTools.gsStr2Sql(sWelcomeName) + "," +
										DataTools.gsStr2Sql(sContractTypeName) + "," +
							DataTypeFunctions.gsCStr(lCustomerID) + "," +
										nOrderID + "," +
										nCancelID + "," +
										DataTools.gsDate2Sql(varStartDate) + "," +
							DataTools.gsDate2Sql(varEndDate) + "," +
										"-1," + // Active
										DataTools.gsStr2Sql(nPositionType) + "," +
										DataTools.gsStr2Sql(sAddheadText) + "," +
										DataTools.gsDate2Sql(DateTime.Today) + "," +
										DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
										DataTools.gsDate2Sql(DateTime.Today) + "," +
										DataTools.gsDate2Sql(DateTime.Today) + "," +
										lContractVersionID.ToString();
				sTableName = "INSERT INTO tdSalesOrderContracts(" + sFields + ") VALUES (" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo,sTableName);

				sEmailSales  = DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tsSettings","Setting='Email_UserAccounts'","abo@portal.example",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				DataMethods2.glDBExecute(oClientInfo,"INSERT INTO tsUserDatabases (UserID,DatabaseName) VALUES (" + DataTools.gsStr2Sql(msUserInitials) + "," + sDatabaseName.gs2Sql()+ ")",PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				
				DataTools.gbBuildInsertExpression(gsXml(),oClientInfo.sAppPath + "\\ie50\\useraccounts\\tableUserAccountData.xml",ref sFields,ref sValues,ref sParams);
				if (sParams.bIsNotNullOrEmpty()) { 
					return sParams;
				}
				lRecordID = DataMethods.glGetDBValue(oClientInfo,"MAX(ID)","tsUserAccountData","",0,PublicEnums.wfEnumDataSources.wfDataSourceSystem) + 1;
				sTableName = "INSERT INTO tsUserAccountData(ID," + sFields + ") VALUES(" + lRecordID.ToString() + "," + sValues + ")";
				if (DataMethods2.glDBExecute(oClientInfo,sTableName,PublicEnums.wfEnumDataSources.wfDataSourceSystem) > 0) {
					DataMethods2.glDBUpdate(oClientInfo,"tsUserAccountData","UserAccountCreated=1","ID=" + lRecordID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					DataMethods2.glDBUpdate(oClientInfo,"tsUserAccountData","UserPwd=" + DataTools.gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo,msUserInitials,msPWD)),"ID=" + lRecordID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					
					// Bruttopreis für die MasterMail ermitteln
					string sBruttoPrice = msPackagePrice;
					try {
						DataTools.gbCalcListPrice(oClientInfo,ref sBruttoPrice,lContractType.ToString(),lWelcomeID.ToString(),0,0,0,0,0,0,0,0,0);
					} catch (Exception ex) {
						oClientInfo.LogSysEvent("Error");
					}

					// Welcome Mail 
					switch (StringFunctions.LCase(msAddrTitle)) {
						case "herr":
							sWelcomeTitle = "Sehr geehrter Herr";
							oMember.set_Prop("UserTitle","Herr");
							break;

						case "frau":
							sWelcomeTitle = "Sehr geehrte Frau";
							oMember.set_Prop("UserTitle","Frau");
							break;

						default:
							sWelcomeTitle = "Sehr geehrte(r) Herr/Frau";
							oMember.set_Prop("UserTitle","Herr/Frau");
							break;
					}

					sSubject = "dorrador.com - in Zukunft sind Sie sicher";
					sWelcomeTitle = Dictionary.gsTranslate(oClientInfo,sWelcomeTitle) + " " + sLastName;
					sSubject = Dictionary.gsTranslate(oClientInfo,sSubject);
					
					// Create the MailBody
					if (mbNewsHTMLFormat) {
						sWelcomeTitle += ",<BR>";
					}
					sBody = gsCreateBody(oClientInfo,sWelcomeTitle,msUserID,msPWD,lMailType,0,true,msPackageName);

					if (bSendConfirmationEmail) { 
							gSendMail(oClientInfo,msUserEmail,sSubject,sBody,true,0);
					}
					if (msEdition.bIsNullOrEmpty()) {
						msEdition = "x";
					}
					if (!DataMethods.gbDBExists(oClientInfo,"UserName","tsUserEditions","UserName=" + msUserInitials.gs2Sql(),PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
						if (lMailType == 2) { 
							sFields = "UserName,UserType,Edition";
							sValues = msUserInitials.gs2Sql() +",0," + msEdition.gs2Sql();
							sTableName = "INSERT INTO tsUserEditions (" + sFields + ") VALUES (" + sValues + ")";
							DataMethods2.glDBExecute(oClientInfo,sTableName,PublicEnums.wfEnumDataSources.wfDataSourceSystem);
						}
					} else { 	
						sFields = "UserType=0" + ",Edition=" + msEdition.gs2Sql();
						DataMethods2.glDBUpdate(oClientInfo, "tsUserEditions", sFields,"UserName=" + msUserInitials.gs2Sql(),PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					}
				}
				// The lead is created without a description override, and bTransferLead gets false
				// as its last flag.
				lTransferBusinessLink = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSTransferBusinessLink'", 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				//Business-Track lead
				if (lTransferBusinessLink == -1) {
					//Create Lead in 60
					lHostingLeadID = ToolFunctions.lCreateLead(oClientInfo, lHostingID, lAddressID);

					//Haken an Lead, dass dieser nach 20 weitergereicht wird (Hosting-Sales)
					ToolFunctions.bTransferLead(oClientInfo, lHostingLeadID, lHostingID, false);
				}
				//Info mail to sales
				sSubject = "Neuer Hosting-Anwender " + sCompany;
				sBody = "Neuer Hosting-Anwender " + sCompany;
				sSubject = Dictionary.gsTranslate(oClientInfo,sSubject);
				sBody = Dictionary.gsTranslate(oClientInfo,sBody);
				sBody = gsCreateBody(oClientInfo,sSubject,msUserID,msPWD,lMailType,1,true,msPackageName);
				// The sales mail is sent only when a confirmation is requested; there is no
				// abo-only option here.
				if (bSendConfirmationEmail) { 
					gSendMail(oClientInfo,msUserEmail,sSubject,sBody,true,1);
				}
				if (bHostingLogIn) {
					Recordset orsuser = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUsers", "UserName=" + DataTools.gsStr2Sql(msUserID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					string sXmlData = "<tsUsers>" + DataTools.gsRecord2Xml(orsuser) + "</tsUsers>";
					msUserID = Hosting.sCreateUser(oHostingClientInfo, sXmlData);
					if (StringFunctions.Left(msUserID, 5) == "ERROR") {
						return msUserID;
					}
					ClientLogin.gbLogoff(oHostingClientInfo);
				}
				
				oDyn = new DynamicObject();
				oDyn.set_Prop("DatabaseUserXML", gsXml());
				if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "DatabaseUser", "AddNewMasterUser", "", oDyn, ref sParams)) {
					oClientInfo.oErrors.bAdd(0, sParams, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return sParams;
				}
				return "OK";
			} catch (Exception ex) { 
				return ex.Message;
			}
		}
	} // class
}// namespace
