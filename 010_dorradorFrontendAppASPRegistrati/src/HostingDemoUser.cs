/*
 * Holds the profile of a demo hosting account and registers it in two places: with a partner
 * system and in the local tdHostingUsers table. bCreateUserData fills in a generated password, the
 * demo database, the edition and the language, then calls bCreateUser, which turns all properties
 * into one DlgParams XML string through msGetXml. That string goes first to the partner method
 * "CreateUser"; only if that call succeeds does bSaveHostingUser parse the same string, change the
 * user name if it is already taken, assign unique initials and insert the tsUsers record.
 * bCheckUserName lets callers test a name against tdHostingUsers beforehand.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.ASPRegistration
{
  /// <summary>
  /// Objekt für das Demoaccounts
  /// </summary>
  public class HostingDemoUser
  {
    public HostingDemoUser()
    {
    }

    /// <summary>
    /// Interest type written into the XML by name, not by number, because msGetXml uses ToString();
    /// a value of 1 becomes "mlUser".
    /// </summary>
    public enum UserInterestTypes
    {
      mlUser = 1,
      mlPartner = 2
    }

    private string msUserID;
    public string sUserID
    {
      get { return this.msUserID; }
      set { this.msUserID = value; }
    }

    private string msPWD;
    public string sPWD
    {
      get { return this.msPWD; }
      set { this.msPWD = value; }
    }

    private string msEmail;
    public string sEmail
    {
      get { return this.msEmail; }
      set { this.msEmail = value; }
    }

    private string msFirstName;
    public string sFirstName
    {
      get { return this.msFirstName; }
      set { this.msFirstName = value; }
    }

    private string msLastName;
    public string sLastName
    {
      get { return this.msLastName; }
      set { this.msLastName = value; }
    }

    private string msUserTitle;
    public string sUserTitle
    {
      get { return msUserTitle; }
      set { this.msUserTitle = value; }
    }

    private string msStreet;
    public string sStreet
    {
      get { return this.msStreet; }
      set { this.msStreet = value; }
    }

    private string msPostalCode;
    public string sPostalCode
    {
      get { return this.msPostalCode; }
      set { this.msPostalCode = value; }
    }

    private string msCity;
    public string sCity
    {
      get { return this.msCity; }
      set { this.msCity = value; }
    }

    private string msCountry;
    public string sCountry
    {
      get { return this.msCountry; }
      set { this.msCountry = value; }
    }

    private bool mbNewsletter;
    public bool bNewsletter
    {
      get { return this.mbNewsletter; }
      set { this.mbNewsletter = value; }
    }

    private bool mbNewsHTMLFormat;
    public bool bNewsHTMLFormat
    {
      get { return this.mbNewsHTMLFormat; }
      set { this.mbNewsHTMLFormat = value; }
    }

    /// <summary>
    /// Starts as 0, which neither member uses, so if it is never set ToString() writes "0" into
    /// UserType and UserInterestType.
    /// </summary>
    private UserInterestTypes mlUserInterestType;
    public UserInterestTypes lUserInterestType
    {
      get { return this.mlUserInterestType; }
      set { this.mlUserInterestType = value; }
    }

    private int mlUserIndustrySectorID;
    public int lUserIndustrySectorID
    {
      get { return this.mlUserIndustrySectorID; }
      set { this.mlUserIndustrySectorID = value; }
    }

    private string msUserIndustrySector;
    public string sUserIndustrySector
    {
      get { return this.msUserIndustrySector; }
      set { this.msUserIndustrySector = value; }
    }

    private string msUserLanguage;
    public string sUserLanguage
    {
      get { return this.msUserLanguage; }
      set { this.msUserLanguage = value; }
    }

    private string msWebsite;
    public string sWebsite
    {
      get { return this.msWebsite; }
      set { this.msWebsite = value; }
    }

    private string msCompany;
    public string sCompany
    {
      get { return this.msCompany; }
      set { this.msCompany = value; }
    }

    private string msUserPhone;
    public string sUserPhone
    {
      get { return this.msUserPhone; }
      set { this.msUserPhone = value; }
    }


    private string msPosition;
    public string sPosition
    {
      get { return this.msPosition; }
      set { this.msPosition = value; }
    }

    private string msWhoPointedTo;
    public string sWhoPointedTo
    {
      get { return this.msWhoPointedTo; }
      set { this.msWhoPointedTo = value; }
    }

    /// <summary>
    /// Created on the first read of oMember and kept from then on; there is no setter, so callers
    /// change the instance they get back rather than replace it.
    /// </summary>
    private DynamicObject moDynamic;
    public DynamicObject oMember
    {
      get
      {
        if (moDynamic == null)
          moDynamic = new DynamicObject();
        return this.moDynamic;

      }
    }

    private string msUserEditions;
    public string sUserEditions
    {
      get { return msUserEditions; }
      set { msUserEditions = value; }
    }

    private string msUserDatabase;
    public string sUserDatabase
    {
      get { return msUserDatabase; }
      set { msUserDatabase = value; }
    }


    /// <summary>
    /// Turns null into an empty element and escapes the XML special characters (&lt;, &gt;, &amp;,
    /// " and ') through SecurityElement.Escape, so a value such as "A&amp;B" is written as
    /// "A&amp;amp;B" and the document stays parseable.
    /// </summary>
    private static string msXmlText(string sValue)
    {
      return sValue == null ? "" : System.Security.SecurityElement.Escape(sValue);
    }

    /// <summary>
    /// Builds the DlgParams document by string concatenation with four RECORD blocks: tsUsers,
    /// tsUserEditions, tsUserDatabases and tsUserAccountData. Fields with no matching property are
    /// written as empty elements; InActive, UserAccountCreated and PackageID are fixed values.
    /// </summary>
    private string msGetXml(ClientInfo oClientInfo)
    {
      string sXml = "";
      sXml = "<DlgParams>";
      // UserDesc joins first and last name with one space, so "Anna" and "Meier" give "Anna
      // Meier"; UserInitials stays empty here and is filled later by bSaveHostingUser.
      sXml += "<tsUsers><RECORD>" +
                "<UserName>" + msXmlText(this.sUserID) + "</UserName>" +
                "<UserPwd>" + msXmlText(this.sPWD) + "</UserPwd>" +
                "<UserDesc>" + msXmlText(this.sFirstName) + " " + msXmlText(this.sLastName) + "</UserDesc>" +
                "<UserInitials></UserInitials>" +
                "<UserEMail>" + msXmlText(this.sEmail) + "</UserEMail>" +
                "<UserLanguage>" + msXmlText(this.sUserLanguage) + "</UserLanguage>" +
                "<UserNewsletter>" + dorrador.Sys.Tools.DataTypeFunctions.glCInt(this.bNewsletter) + "</UserNewsletter>" +
                "<UserName1>" + msXmlText(this.sFirstName) + "</UserName1>" +
                "<UserFunction></UserFunction>" +
                "<PSANumber></PSANumber>" +
                "<PSAID></PSAID>" +
                "<UserTelephone>" + msXmlText(this.sUserPhone) + "</UserTelephone>" +
                "<UserFax></UserFax>" +
                "<UserDivisionDesc></UserDivisionDesc>" +
                "<UserDivision></UserDivision>" +
                "<InActive>0</InActive>" +
                "<UserName2>" + msXmlText(this.sLastName) + "</UserName2>" +
                "<AspDatabaseName></AspDatabaseName>" +
                "<UserAddrTitle>" + msXmlText(this.sUserTitle) + "</UserAddrTitle>" +
             "</RECORD></tsUsers>";
      // UserName is left empty in this record, and UserType holds the enum name of
      // lUserInterestType.
      sXml += "<tsUserEditions><RECORD>" +
                "<UserName></UserName>" +
                "<UserType>" + this.lUserInterestType.ToString() + "</UserType>" +
                "<Edition>" + msXmlText(this.sUserEditions) + "</Edition>" +
             "</RECORD></tsUserEditions>";
      //Datenbank am I-Server für Demo-Datenbank
      sXml += "<tsUserDatabases><RECORD>" +
                "<UserID></UserID>" +
                "<DatabaseName>" + msXmlText(this.sUserDatabase) + "</DatabaseName>" +
             "</RECORD></tsUserDatabases>";
      // UserLanguage in this record is always the literal "D", unlike the tsUsers record, which
      // takes sUserLanguage. UserCreationDate is today's date at midnight in the format of the
      // current culture.
      sXml += "<tsUserAccountData><RECORD>" +
                "<UserLogin>" + msXmlText(this.sUserID) + "</UserLogin>" +
                "<UserPwd>" + msXmlText(this.sPWD) + "</UserPwd>" +
                "<UserTitle>" + msXmlText(this.sUserTitle) + "</UserTitle>" +
                "<UserFirstName>" + msXmlText(this.sFirstName) + "</UserFirstName>" +
                "<UserLastName>" + msXmlText(this.sLastName) + "</UserLastName>" +
                "<UserCompany>" + msXmlText(this.sCompany) + "</UserCompany>" +
                "<UserStreet>" + msXmlText(this.sStreet) + "</UserStreet>" +
                "<UserPostalCode>" + msXmlText(this.sPostalCode) + "</UserPostalCode>" +
                "<UserCity>" + msXmlText(this.sCity) + "</UserCity>" +
                "<UserCountry>" + msXmlText(this.sCountry) + "</UserCountry>" +
                "<UserTelephone>" + msXmlText(this.sUserPhone) + "</UserTelephone>" +
                "<UserFax></UserFax>" +
                "<UserEmail>" + msXmlText(this.sEmail) + "</UserEmail>" +
                "<UserEdition>" + msXmlText(this.sUserEditions) + "</UserEdition>" +
                "<UserNewsletter>" + dorrador.Sys.Tools.DataTypeFunctions.glCInt(this.bNewsletter) + "</UserNewsletter>" +
                "<UserBranch></UserBranch>" +
                "<UserTurnOver></UserTurnOver>" +
                "<UserEmployees></UserEmployees>" +
                "<UserReferrer></UserReferrer>" +
                "<UserPayment></UserPayment>" +
                "<UserBank></UserBank>" +
                "<UserCardCompany></UserCardCompany>" +
                "<UserBLZ></UserBLZ>" +
                "<UserCardNumber></UserCardNumber>" +
                "<UserAccount></UserAccount>" +
                "<UserCardMonth></UserCardMonth>" +
                "<UserCardYear></UserCardYear>" +
                "<UserAltOwner></UserAltOwner>" +
                "<UserAccountCreated>1</UserAccountCreated>" +
                "<UserCreationDate>" + DateTime.Today.ToString() + "</UserCreationDate>" +
                "<PartnerID></PartnerID>" +
                "<Advisor></Advisor>" +
                "<ForeignUser></ForeignUser>" +
                "<Reminders></Reminders>" +
                "<Monition></Monition>" +
                "<MaxUsers></MaxUsers>" +
                "<UserHTMLMail>" + dorrador.Sys.Tools.DataTypeFunctions.glCInt(this.bNewsHTMLFormat) + "</UserHTMLMail>" +
                "<UserLanguage>D</UserLanguage>" +
                "<UserInterestType>" + this.lUserInterestType.ToString() + "</UserInterestType>" +
                "<SystemPartner></SystemPartner>" +
                "<UserPosition>" + msXmlText(this.sPosition) + "</UserPosition>" +
                "<UserWebsite>" + msXmlText(this.sWebsite) + "</UserWebsite>" +
                "<UserWhoPointedTo>" + msXmlText(this.sWhoPointedTo) + "</UserWhoPointedTo>" +
                "<UserIndustrySectorID>" + this.lUserIndustrySectorID + "</UserIndustrySectorID>" +
                "<UserIndustrySector>" + msXmlText(this.sUserIndustrySector) + "</UserIndustrySector>" +
                "<PackageID>1</PackageID>" +
                "</RECORD></tsUserAccountData>";
      sXml += "</DlgParams>";
      return sXml;
    }

    /// <summary>
    /// Anlage HostingUser 
    /// </summary>
    public bool bCreateUser(ClientInfo oClientInfo, ref string sResult)
    {
      // Cleared first so that a caller never sees text from an earlier call when the method leaves
      // before the partner call.
      sResult = "";
      string sXml = msGetXml(oClientInfo);

      // Reads SettingValue from the tsSettings row named SaaSDemoPartnerID; 0 is the default,
      // returned when the value cannot be read.
      int lPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSDemoPartnerID"), 0, (PublicEnums.wfEnumDataSources)3);
      // A partner ID of 0 is treated as a missing setting: the message is logged, returned in
      // sResult, and nothing is sent or saved.
      if (lPartnerID == 0)
      {
        sResult = "Entry 'SaaSDemoPartnerID' in tsSettings does not exists!";
        oClientInfo.LogSysEvent(sResult);
        return false;
      }
      // The partner call receives the XML exactly as msGetXml built it and may write its answer
      // into sResult.
      bool bRetVal = BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "CreateUser", sXml, 0, 0, ref sResult);
      // The local insert runs only after the partner has accepted the user, so a partner failure
      // leaves tdHostingUsers unchanged.
      if (bRetVal) bRetVal = bSaveHostingUser(oClientInfo, sXml);
      return bRetVal;
    }

    /// <summary>
    /// Anlage HostingUserdaten
    /// </summary>
    public bool bCreateUserData(ClientInfo oClientInfo)
    {
      string sResult = "";
      string sDemoDB = "";
      // A failed registry read and an empty value both fall back to the database name "wfData".
      try
      {
        RegistryFunctions.gbGetRegistryValueString(@"Options\Hosting", "DemoDB", ref sDemoDB);
      }
      catch
      {
        sDemoDB = "wfData";
      }
      if (string.IsNullOrEmpty(sDemoDB))
        sDemoDB = "wfData";

      // Sets the fields the caller does not supply before bCreateUser serialises them: a new
      // 6-character password, the demo database, the edition from gsDetermineEdition(0) and
      // language "DE".
      this.sPWD = BasicFunctions.gsCreatePassword(6);
      this.sUserDatabase = sDemoDB;
      this.sUserEditions = ToolFunctions.gsDetermineEdition(0);
      this.sUserLanguage = "DE";
      // The partner's answer in sResult is dropped; the caller only gets the bool.
      return this.bCreateUser(oClientInfo, ref sResult);
    }


    /// <summary>
    /// Prüfung, ob User-ID bereits verbraucht
    /// </summary>
    public bool bCheckUserName(ClientInfo oClientInfo)
    {
      bool bResult;
      // Looks for a tdHostingUsers row with the same UserName in the client data source.
      bResult = DataMethods.gbDBExists(oClientInfo, "UserName", "tdHostingUsers", "UserName=" + DataTools.gsStr2Sql(this.sUserID), PublicEnums.wfEnumDataSources.wfDataSourceClient);
      // Inverted, so true means the name is still free and false means it is taken.
      return !bResult;
    }


    /// <summary>
    /// Speichern Hostingdatensatz
    /// </summary>
    private bool bSaveHostingUser(ClientInfo oClientInfo, string sXML)
    {
      dorrador.Sys.Xml.XmlDocument oDocXml;
      dorrador.Sys.Xml.XmlNode oRecordNode;

      string sUserID;
      string sUserFirstName;
      string sUserLastName;
      string sFieldList = "", sValueList = "";
      string sSQL;
      string sUserInitials;
      string sDescription = "";


      // Any exception while parsing, naming or inserting is logged and turned into false rather
      // than passed to the caller.
      try
      {
        oDocXml = new dorrador.Sys.Xml.XmlDocument();
        if (!oDocXml.loadXML(sXML))
        {
          sDescription = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Error - Fehler bei der Parameterübergabe ");
          oClientInfo.LogSysEvent(sDescription);
          return false;
        }

        // Only the tsUsers record is taken from the document; the other three records play no part
        // in the local insert.
        oRecordNode = oDocXml.documentElement.selectSingleNode("//DlgParams/tsUsers/RECORD");

        sUserID = oRecordNode.selectSingleNode("UserName").text;
        sUserFirstName = oRecordNode.selectSingleNode("UserName1").text;
        sUserLastName = oRecordNode.selectSingleNode("UserName2").text;
        // The free name is written back into the parsed node only, so it reaches the INSERT but
        // not the string already sent to the partner.
        sUserID = msCheckUserID(oClientInfo, sUserID);
        oRecordNode.selectSingleNode("UserName").text = sUserID;
        sUserInitials = msCalcInitials(oClientInfo, sUserFirstName, sUserLastName);
        oRecordNode.selectSingleNode("UserInitials").text = sUserInitials;

        // The table definition tableUsers.xml under the application path maps the record's
        // elements to a column list and a matching value list for tdHostingUsers.
        if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, oRecordNode.xml, oClientInfo.sAppPath + "/ie50/Transfer/UserData/tableUsers.xml", ref sFieldList, ref sValueList, ref sDescription))
        {
          sDescription = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei Generierung INSERT:") + sDescription;
          oClientInfo.LogSysEvent("HostingDemoUser:" + sDescription);
          return false;
        }
        else
        {
          // If no fields were mapped no row is inserted, yet the method still returns true.
          if (sFieldList.bIsNotNullOrEmpty())
          {

            sSQL = "INSERT INTO tdHostingUsers(" + sFieldList + ")VALUES (" + sValueList + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
          }
        }
      }
      catch (Exception exc)
      {
        sDescription = "Fehler bei HostingDemoUser.bSaveHostingUser: " + exc.Message;
        oClientInfo.LogSysEvent(sDescription);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Prüfen, ob UserID existiert
    /// </summary>
    private string msCheckUserID(ClientInfo oClientInfo, string sUserID)
    {
      // Returned unchanged when the name is free, and also when it is taken but does not end in a
      // digit.
      string sRetVal = sUserID;

      //Prüfung, ob UserID schon vorhanden
      if (DataMethods.gbDBExists(oClientInfo, "UserName", "tdHostingUsers", "UserName=" + DataTools.gsStr2Sql(sUserID), PublicEnums.wfEnumDataSources.wfDataSourceClient))
      {
        // Only a trailing digit can be counted up; for example "demo" stays "demo" even if it
        // exists.
        if (DataTypeFunctions.IsNumeric(StringFunctions.Right(sUserID, 1)))
        {
          string sNewUserID;
          // Only the last character is incremented, then the check repeats until a free name is
          // found: "demo1" taken gives "demo2". From "demo9" the result is "demo10"; if that is
          // also taken, the trailing "0" becomes "1", giving "demo11".
          int lNum = DataTypeFunctions.glCInt(StringFunctions.Right(sUserID, 1)) + 1;
          sNewUserID = StringFunctions.Left(sUserID, StringFunctions.Len(sUserID) - 1) + lNum.ToString();

          //rekursiv weitermachen
          sRetVal = msCheckUserID(oClientInfo, sNewUserID);
        }
      }
      return sRetVal;
    }

    /// <summary>
    /// Kürzel berechnen
    /// </summary>
    private string msCalcInitials(ClientInfo oClientInfo, string sFirstName, string sLastName)
    {
      // Initials are two upper-case letters followed by a three-digit counter that is unique in
      // tdHostingUsers, for example "AM001".
      string sRetVal;
      //Initialen erstellen
      sRetVal = StringFunctions.UCase(StringFunctions.Mid(sFirstName, 1, 1)) + StringFunctions.UCase(StringFunctions.Mid(sLastName, 1, 1));
      // Umlauts and ß become plain letters, so "Örtel" and "Ärmel" give the initials "OA".
      sRetVal = StringFunctions.Replace(sRetVal, "Ä", "A", true);
      sRetVal = StringFunctions.Replace(sRetVal, "Ö", "O", true);
      sRetVal = StringFunctions.Replace(sRetVal, "Ü", "U", true);
      sRetVal = StringFunctions.Replace(sRetVal, "ß", "S", true);

      // An underscore in the prefix is escaped as [_] so that LIKE matches it literally and not as
      // a wildcard.
      string sFilterIni = StringFunctions.Replace(sRetVal, "_", "[_]", true);
      // The three trailing underscores match exactly three characters after the prefix, and the
      // rows come back sorted by UserInitials; with the zero-padded counter, text order equals
      // numeric order.
      var oRS = DataMethods.grsGetDBRecordset(oClientInfo, "UserInitials", "tdHostingUsers", "UserInitials LIKE " + (sFilterIni + "___").gs2Sql(), "", "UserInitials", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      int lMaxValue = 0;
      int lActValue = 0;
      // Walks the sorted counters and stops at the first gap, so the gap is reused. With AM001,
      // AM002 and AM004, the loop ends with lMaxValue 2 and the result is AM003; with no rows the
      // result is AM001.
      while (!oRS.EOF)
      {
        // Takes the characters from position 3 onward, which is the counter after the two-letter
        // prefix.
        lActValue = StringFunctions.Mid(oRS[0].sValue, 3).glCInt();
        // No gap is checked against the first row, so if the lowest existing counter is AM005 the
        // result is AM006, not AM001.
        if (lMaxValue != 0)
        {
          if (lMaxValue + 1 < lActValue)
          {
            break;

          }
        }
        lMaxValue = lActValue;
        oRS.MoveNext();
      }
      // Pads the next counter to three digits. For 1 the length is 1, lNull is -1 and the loop
      // runs for i = 0 and -1, adding two zeros, giving "001". For 10, lNull is 0 and one zero
      // gives "010". For 100 or more no zero is added.
      var lNull = StringFunctions.Len(Convert.ToString(lMaxValue + 1)) - 2;
      for (int i=0; i>=lNull; i+=-1)
         sRetVal = sRetVal + "0";
      return sRetVal + DataTypeFunctions.gsCStr(lMaxValue + 1);
    }



  }


}
