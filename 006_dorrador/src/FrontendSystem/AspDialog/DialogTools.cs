/*
 * Builds the XML that drives server-rendered dialogs and resolves the placeholder tokens used in
 * their default values and parameters. The template loader takes a file path or inline XML, then
 * merges extra fragments from the tsXmlDialogs table and an optional after-event into one
 * wfDialogPage document. Default-value resolution runs through msGetDefaultValue. A before-event
 * may supply the value first; otherwise $...$ tokens map to the booking date, period, user,
 * general properties, SQL results or nodes of a values document. The clause and combo helpers
 * apply it to each ';'-separated item, and collapsible dialog sections read their open state from
 * a per-user preference.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using PublicEnums = dorrador.Sys.Main.PublicEnums;

namespace dorrador.FrontendSystem.AspDialog
{
    public class DialogTools

    {
	
	    /// <summary>
	    /// Returns the dialog template for a path or inline XML, or null when any load or parse
	    /// fails, after logging the failure. sReplaceDialog holds the "$$" sentinel until it first
	    /// receives text, then accumulates the merged body. bExists marks that the result must be
	    /// rebuilt; otherwise the base document is returned as loaded.
	    /// </summary>
	    internal static XmlDocument moGetDialogTemplate (ClientInfo oClientInfo, string sFileName)
	    {
		    XmlDocument oRet = new XmlDocument();
		    XmlDocument oCust;
		    Recordset oRs;
		    string sWhere;
		    string sReplaceDialog;
		    string sContent;
		    string sCust;
		    string sFileNameShort;
		    string sEventContent = "";

		    sReplaceDialog = "$$";


		    // XML content passed directly
		    if (StringFunctions.Left(sFileName, 1) == "<")
		    {
			    if (!oRet.loadXML(sFileName))
			    {
				    oClientInfo.LogSysEvent("XML Syntax CustomDialog " + sFileName + "\r\n" + oRet.parseError.reason);
				    return null;
			    }
			    return oRet;
		    }


		    // Paths beginning with "/webin" (any case) are made absolute under the application
		    // path with backslash separators.
		    if (StringFunctions.LCase(StringFunctions.Left(sFileName, 6)) == "/webin")
		    {
			    sFileName = oClientInfo.sAppPath + StringFunctions.Replace(sFileName, "/", "\\", true);
		    }

		    if (!oRet.load(sFileName))
		    {
			    oClientInfo.LogSysEvent("XML Syntax " + sFileName + "\r\n" + oRet.parseError.reason);
			    return null;
		    }

		    // The path relative to the application root, with forward slashes, is the key for both
		    // the tsXmlDialogs lookup and the dialog event, so stored paths must use that form.
		    sFileNameShort = StringFunctions.Replace(sFileName, oClientInfo.sAppPath, "", false);
		    sFileNameShort = StringFunctions.Replace(sFileNameShort, "\\", "/", true);


		    // read customer dialogs
		    sWhere = "DialogPath=" + DataTools.gsStr2Sql(sFileNameShort);
		    // Rows arrive in DialogIndex order, which decides the order in which fragments are
		    // prepended or appended.
		    oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsXmlDialogs", sWhere, "", "DialogIndex", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

		    bool bExists = false;
		    bool bShow;

		    while (!oRs.EOF)
		    {
			    // A row applies only if its module is permitted and its edition matches the user;
			    // skipped rows leave the result untouched.
			    bShow = AddInModules.gbModulePermission(oClientInfo,	oRs.get_Item("PartnerID").sValue, oRs.get_Item("ModuleID").sValue,	"");

			    if (bShow)	bShow = Editions.gbCheckUserEditions(oClientInfo, oRs.get_Item("Edition").sValue);

			    if (bShow)
			    {
				    sContent = "";
				    // ReplaceDialog discards everything gathered so far, including the base
				    // template and earlier rows' fragments, so only this and later fragments
				    // remain.
				    if (oRs.get_Item("ReplaceDialog").bValue == true)
				    {
					    sReplaceDialog = "";
				    }

				    // Override From Database
				    switch (oRs.get_Item("ActionType").lValue)
				    {
					    case 0: // File
						    oCust = new XmlDocument();
						    // A file that fails to load is logged and contributes nothing, but the
						    // row still counts as applied and triggers the rebuild.
						    if (!oCust.load(oClientInfo.sAppPath + oRs.get_Item("ActionSource").sValue))
						    {
							    oClientInfo.LogSysEvent("Error loading Customdialog " +  oRs.get_Item("ActionSource").sValue + "\r\n" + oCust.parseError.reason);
						    }
						    else
						    {
							    sContent = oCust.innerXml;
						    }
						    oCust = null;
						    break;
					    case 1: // XML direct
						    sContent = oRs.get_Item("ActionSource").sValue;
						    // The wfDialogPage wrapper is stripped so the fragment can sit inside
						    // the single root added at the end.
						    sContent = StringFunctions.Replace(sContent, "<wfDialogPage>", "", false);
						    sContent = StringFunctions.Replace(sContent, "</wfDialogPage>", "", false);
						    break;
					    case 2: // Parent Path
						    sWhere = "DialogPath=" + DataTools.gsStr2Sql(oRs.get_Item("ActionSource").sValue);
						    // Parent rows come from the client data source rather than the system
						    // one and are filtered by module permission only, without the edition
						    // check. Their fragments are concatenated into sContent in DialogIndex
						    // order.
						    Recordset oRsS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsXmlDialogs", sWhere, "", "DialogIndex", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						    while (!oRsS.EOF)
						    {
							    if (AddInModules.gbModulePermission(oClientInfo, oRsS.get_Item("PartnerID").sValue, oRsS.get_Item("ModuleID").sValue, ""))
							    {
								    sCust = "";
								    if (oRsS.get_Item("ActionType").lValue == 1) // if XML content directly in Database
								    {
									    // A replacing parent row drops both the accumulated dialog
									    // and the parent fragments collected before it.
									    if (oRsS.get_Item("ReplaceDialog").bValue == true)
									    {
										    sReplaceDialog = "";
										    sContent = "";
									    }

									    sCust = oRsS.get_Item("ActionSource").sValue;
									    sCust = StringFunctions.Replace(sCust, "<wfDialogPage>", "", false);
									    sCust = StringFunctions.Replace(sCust, "</wfDialogPage>", "", false);

								    }
								    else
								    {
									    oCust = new XmlDocument();
									    if (!oCust.load(oClientInfo.sAppPath + oRsS.get_Item("ActionSource").sValue))
									    {
										    oClientInfo.LogSysEvent("Error loading Customdialog " + oRs.get_Item("ActionSource").sValue + "\r\n"	+ oCust.parseError.reason);
									    }
									    else
									    {
										    sCust = oCust.innerXml;
									    }
									    oCust = null;
								    }
								    sContent = sContent + sCust;
							    }

							    oRsS.MoveNext();
						    }
						    oRsS.Close();
						    break;
				    }

				    // The base template text is taken in only once: the first time a row applies
				    // and nothing has replaced it.
				    if (sReplaceDialog == "$$")
				    {
					    sReplaceDialog = oRet.innerXml;
				    }

				    // TopPosition puts this row's fragment before the current text; otherwise it
				    // is appended. Example: base B, then row X on top and row Y below, gives X B
				    // Y.
				    if (oRs.get_Item("TopPosition").bValue == true)
				    {
					    sReplaceDialog = sContent + sReplaceDialog;
				    }
				    else
				    {
					    sReplaceDialog = sReplaceDialog + sContent;
				    }
				    bExists = true;
			    }

                oRs.MoveNext();
		    }

		    oRs.Close();



		    // dialog event
		    if (SysEvents.gbExistsEvent(oClientInfo, "XmlDialog", sFileNameShort, (short) PublicEnums.wfEnumEvents.wfevtRaiseAfterEvent))
		    {
			    if (sReplaceDialog == "$$")
			    {
				    sReplaceDialog = oRet.innerXml;
			    }

			    SysEvents.gbRaiseAfterEvent(oClientInfo, "XmlDialog", sFileNameShort, sReplaceDialog, ref sEventContent);

			    if (sEventContent.bIsNotNullOrEmpty())
			    {
				    sReplaceDialog = sEventContent;
				    bExists = true;
			    }
		    }


		    if (bExists)
		    {
			    // The merged text is wrapped in one wfDialogPage root and reparsed into oRet, so
			    // one malformed fragment makes the whole call return null.
			    sReplaceDialog = "<wfDialogPage>" + sReplaceDialog + "</wfDialogPage>";

			    if (!oRet.loadXML(sReplaceDialog))
			    {
				    oClientInfo.LogSysEvent("Error loading Customdialog " + sFileName + "\r\n" + oRet.parseError.reason);
				    return null;
			    }
		    }

		    return oRet;
	    }

	    /// <summary>
	    /// Replaces $P1, $P2, ... in the clause with the resolved value of the matching
	    /// ';'-separated parameter. Example: clause "Year=$P1" with params "$Year$" and period
	    /// 20003 gives "Year=20".
	    /// </summary>
	    internal static string msGetClauseParams (ClientInfo	oClientInfo, string sClause, string sClauseParams, XmlNode oValues)
	    {
		    int lPos;

		    string[] sParams = StringFunctions.Split(sClauseParams, ";");

		    for (lPos = 0; lPos <= BasicFunctions.UBound(sParams); lPos++)
		    {
			    sClause = StringFunctions.Replace(sClause, "$P" + (lPos + 1).ToString(),	msGetDefaultValue(oClientInfo, sParams[lPos], oValues), true);
		    }

		    return sClause;
	    }

	    public static string gsGetDialogDefaultValue (ClientInfo oClientInfo, string sDefault, string sXmlValues)
	    {
		    string sValues;
		    // Without values an empty A root is used, so $Value$ tokens resolve to an empty string
		    // and $AllValues$ to that empty root's XML.
		    if (sXmlValues.bIsNullOrEmpty())
		    {
			    sValues = "<A></A>";
		    }
		    else
		    {
			    sValues = sXmlValues;
		    }

		    XmlDocument oRoot = new XmlDocument();
		    // Unparsable values are logged and yield an empty string instead of an exception.
		    if (!oRoot.loadXML(sValues))
		    {
			    oClientInfo.LogSysEvent("Error loading XmlDialogValues " + "\r\n" + sXmlValues + "\r\n" + oRoot.parseError.reason + "\r\n" + sValues);
			    return "";
		    }

		    return gsGetDialogDefaultValue(oClientInfo, sDefault, oRoot.documentElement);
	    }

	    public static string gsGetDialogDefaultValue (ClientInfo oClientInfo, string sDefault, XmlNode oValues)
	    {
		    string sRet;
		    sRet = msGetDefaultValue(oClientInfo, sDefault, oValues);

		    return sRet;
	    }

	    /// <summary>
	    /// Returns the header of a collapsible section: a clickable div with the toggle icon and an
	    /// optional translated caption, followed by the content div. That content div is left open
	    /// for the caller to fill and close. The onClick calls gXmlDialogRowSwitch with the switch
	    /// ID, and the wfHideImage and wfShowImage attributes give that script both icons.
	    /// </summary>
	    public static string gsDrawSwitch (ClientInfo oClientInfo, string sSwitchID, bool bSwitchOptional, string sSwitchDesc)
	    {
		    bool bShow;

		    string sCmd = "";
		    string sHideContent = "";
		    string sImage;
		    string sHideImage;
		    string sShowImage;
		    string sEvent;
		    string sJs;

		    FastString oHTML = new FastString();

		    bShow = gbShowSwitchContent(oClientInfo, sSwitchID, bSwitchOptional);

		    sHideImage = oClientInfo.sWebPageRoot + "/images/workplace50/minus11.png";
		    sShowImage = oClientInfo.sWebPageRoot + "/images/workplace50/plus11.png";

		    sEvent = "";

		    sJs = " wfHideImage = \"" + sHideImage + "\" wfShowImage=\"" + sShowImage + "\" ";

		    // Open sections show the minus icon; closed ones show the plus icon and get
		    // display:none on the content div.
		    if (bShow)
		    {
			    sImage = "<img " + sEvent + " id=\"divDlgSwitchImg" + sSwitchID + "\" src=\"" + sHideImage + "\" " + sJs + " >";
		    }
		    else
		    {
			    sImage = "<img " + sEvent + " id=\"divDlgSwitchImg" + sSwitchID + "\" src=\"" + sShowImage + "\" " + sJs + " >";
			    sHideContent = " style=\"display:none\" ";
		    }

		    sCmd = " onClick=\"gXmlDialogRowSwitch('" + sSwitchID + "')\" ";

		    if (!sSwitchDesc.bIsNullOrEmpty())
		    {
			    sSwitchDesc = Dictionary.gsTranslate(oClientInfo, sSwitchDesc);

			    sSwitchDesc = "<span class=\"clsInfoTextSmall\" style=\"padding-left:3px;\" >" + sSwitchDesc + "</span>";
		    }

		    oHTML.bAppend("<div id=\"divDlgSwitchCmd" + sSwitchID + "\" " + sCmd + " >" + sImage + sSwitchDesc + "</div>");
		    oHTML.bAppend("<div id=\"divDlgSwitch" + sSwitchID + "\" " + sHideContent + " >");

		    return oHTML.sString;
	    }


	    /// <summary>
	    /// Reads the user preference XmlDialogSwitch_ plus the ID. With no stored value, optional
	    /// sections start closed and the others open; otherwise the stored text is converted to a
	    /// bool.
	    /// </summary>
	    public static bool gbShowSwitchContent (ClientInfo oClientInfo, string sSwitchID, bool bSwitchOptional)
	    {
		    string sValue;
		    bool bShow;

		    sValue = User.gsGetUserPreference(oClientInfo, "XmlDialogSwitch_" + sSwitchID, true, false, "");
		    if (sValue.bIsNullOrEmpty()) {
			    bShow = !bSwitchOptional;
		    }
		    else
		    {
			    bShow = DataTypeFunctions.gbCBool(sValue);
		    }

		    return bShow;
	    }

	    internal static string msGetDefaultValue (ClientInfo oClientInfo, string sDefault, XmlNode oValues)
	    {
		    return msGetDefaultValue(oClientInfo, sDefault, oValues, "");
	    }

	    
	    /// <summary>
	    /// Resolves one default-value token. A before-event receives the values node and the token
	    /// and may set a non-empty Value, which wins outright. Otherwise exact tokens are matched
	    /// first, then the prefixed ones in the default branch, and any other text is returned
	    /// unchanged.
	    /// </summary>
	    internal static string msGetDefaultValue (ClientInfo oClientInfo, string sDefault, XmlNode oValues, string sInputType)
	    {
		    string sRet = "";
		    string sDefaultValue;
		    Recordset oRs;
		    DateTime dtCalc;
		    int lRet;

		    DynamicObject oParams;



		    oParams = new DynamicObject();
		    oParams.set_Prop("Values", oValues);
		    oParams.set_Prop("Default", sDefault);

		    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AspDialog", "GetDefaultValue", "", oParams);


		    if (oParams.get_sProp("Value", "").bIsNotNullOrEmpty())
		    {
			    return oParams.get_sProp("Value", "");
		    }

		    switch (sDefault)
		    {
			    case "$Date$":
				    sRet = DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.dtBookingDate);
				    break;
			    case "$Year$":
				    // The current period is read as year*1000 plus period number, so integer
				    // division drops the period: 20003 gives year 20.
				    sRet = DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.lCurrentPeriod / 1000);
				    break;
			    case "$CalYear$":
				    lRet = DataTypeFunctions.Year(oClientInfo.oClientProperties.dtBookingDate);
				    sRet = lRet.ToString("0");
				    break;
			    case "$Division$":
				    sRet = DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.lDivisionNr);
				    break;
			    case "$User$":
				    sRet = oClientInfo.oClientProperties.sCurrentUser;
				    break;
			    case "$Database$":
				    sRet = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
				    break;
			    case "$SysDate$":
				    sRet = DataTypeFunctions.gsCStr(DateTime.Today);
				    break;
			    case "$SysTime$":
				    dtCalc = DateTime.Now;
				    sRet = dtCalc.ToShortTimeString();
				    break;
			    case "$YearFirstPeriod$":
				    lRet = oClientInfo.oClientProperties.lCurrentPeriod / 1000;
				    // Appending "001" forms the first period of that year, so 20003 gives "20001";
				    // "012" elsewhere forms period 12.
				    sRet = lRet.ToString("0") + "001";
				    break;
			    case "$DatabaseEncrypt$":
				    sRet = StringFunctions.gsEncryptString(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
				    break;
			    case "$CalYearFirstDate$":
				    dtCalc = DataTypeFunctions.DateSerial(DataTypeFunctions.Year(oClientInfo.oClientProperties.dtBookingDate), 1, 1);
				    sRet = dtCalc.ToShortDateString();
				    break;
			    case "$CalYearLastDate$":
				    dtCalc = DataTypeFunctions.DateSerial(DataTypeFunctions.Year(oClientInfo.oClientProperties.dtBookingDate), 12, 31);
				    sRet = dtCalc.ToShortDateString();
				    break;
			    case "$CurrentLanguage$":
				    sRet = oClientInfo.oClientProperties.sCurrentLanguage;
				    break;
			    case "$YearLastPeriod$":
				    lRet = oClientInfo.oClientProperties.lCurrentPeriod / 1000;
				    sRet = lRet.ToString("0") + "012";
				    break;
			    case "$MonthFirstDate$":
				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    dtCalc = DataTypeFunctions.DateSerial(DataTypeFunctions.Year(dtCalc), DataTypeFunctions.Month(dtCalc), 1);
				    sRet = dtCalc.ToShortDateString();
				    break;
			    case "$LastYearLastPeriod$":
				    // Subtracting 1000 steps back one year: 20003 gives 19, then "19012".
				    lRet = (oClientInfo.oClientProperties.lCurrentPeriod - 1000) / 1000;
				    sRet = lRet.ToString("0") + "012";
				    break;
			    case "$NextMonthFirstDate$":
				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    dtCalc = DataTypeFunctions.DateSerial(DataTypeFunctions.Year(dtCalc), DataTypeFunctions.Month(dtCalc), 1);
				    dtCalc = dtCalc.AddMonths(1);
				    sRet = dtCalc.ToShortDateString();
				    break;
			    case "$YearFirstDate$":
				    // The start and end come from the period calendar via gdtPeriod2Date rather
				    // than the calendar year, passing true for period 001 and false for period
				    // 012.
				    sRet = DataTypeFunctions.gsCStr(Period.gdtPeriod2Date(oClientInfo, DataTypeFunctions.glCInt(((oClientInfo.oClientProperties.lCurrentPeriod / 1000)).ToString() + "001"), true));
				    break;
			    case "$MonthLastDate$":
				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    dtCalc = DataTypeFunctions.DateSerial(DataTypeFunctions.Year(dtCalc), DataTypeFunctions.Month(dtCalc), 1);
				    dtCalc = dtCalc.AddMonths(1);
				    // The first of the month plus one month minus one day is the month's last day,
				    // so month lengths and leap years need no special case.
				    dtCalc = dtCalc.AddDays(-1);
				    sRet = dtCalc.ToShortDateString();
				    break;
			    case "$WeekFirstDate$":
				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    // Remaps the weekday so that Monday is 0 and Sunday is 6, then steps back that
				    // many days to Monday. Example: for a Sunday, (0-1+7)%7 = 6, so six days back.
				    int lWochentag = ((int) dtCalc.DayOfWeek - 1 + 7) % 7;
				    dtCalc = dtCalc.AddDays((double) (-1 * lWochentag));
				    dtCalc = dtCalc.Date;
				    if (oClientInfo.bTabletMode)
				    {
					    // On tablets a DATE input receives year-month-day text instead of the
					    // culture's short date.
					    if (sInputType.ToUpper() == "DATE")
					    {
						    sRet = msGetDateInMobileFormat(dtCalc);
					    }
					    else
					    {
						    sRet = dtCalc.ToShortDateString();
					    }
				    }
				    else
				    {
					    sRet = dtCalc.ToShortDateString();
				    }
				    break;
			    case "$YearLastDate$":
				    sRet = DataTypeFunctions.gsCStr(Period.gdtPeriod2Date(oClientInfo, DataTypeFunctions.glCInt(((oClientInfo.oClientProperties.lCurrentPeriod / 1000)).ToString() + "012"), false));
				    break;
			    case "$WeekLastDate$":
				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    lWochentag = ((int) dtCalc.DayOfWeek - 1 + 7) % 7;
				    dtCalc = dtCalc.AddDays((double) (-1 * lWochentag));
				    // Monday plus six days gives the Sunday that ends the week.
				    dtCalc = dtCalc.AddDays(6);
				    dtCalc = dtCalc.Date;
				    if (oClientInfo.bTabletMode)
				    {
					    if (sInputType.ToUpper() == "DATE")
					    {
						    sRet = msGetDateInMobileFormat(dtCalc);
					    }
					    else
					    {
						    sRet = dtCalc.ToShortDateString();
					    }
				    }
				    else
				    {
					    sRet = dtCalc.ToShortDateString();
				    }
				    break;
			    case "$InternalCurrUnit$":
				    sRet = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
				    break;
			    case "$AllValues$" :
				    if (oValues != null)
				    {
					    sRet = oValues.xml;
				    }
				    break;
			    case "$Month$":
				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    lRet = DataTypeFunctions.Month(dtCalc);
				    sRet = lRet.ToString("0");
				    break;
			    case "$Period$":
				    sRet = DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.lCurrentPeriod);
				    break;
			    case "$NextMonthLastDate$":

				    dtCalc = oClientInfo.oClientProperties.dtBookingDate;
				    dtCalc = DataTypeFunctions.DateSerial(DataTypeFunctions.Year(dtCalc), DataTypeFunctions.Month(dtCalc), 1);
				    // Two months after the first of the month, minus one day, is the last day of
				    // the next month.
				    dtCalc = dtCalc.AddMonths(2);
				    dtCalc = dtCalc.AddDays(-1);
				    sRet = dtCalc.ToShortDateString();

				    break;
			    case "$PrevPeriod$":
				    // The day before the current period's start is mapped back to a period, which
				    // gives the previous period even across a year boundary.
				    lRet = Period.glDate2Period(oClientInfo, Period.gdtPeriod2Date(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, true).AddDays(-1));
				    sRet = lRet.ToString("0");
				    break;
			    case "$LastYearFirstPeriod$":
				    lRet = (oClientInfo.oClientProperties.lCurrentPeriod - 1000) / 1000;
				    sRet = lRet.ToString("0") + "001";
				    break;
			    default:
				    // Prefixed tokens carry their argument after the prefix, so
				    // "$GeneralProperty$Name" looks up Name. The Div variant passes the current
				    // division number.
				    if (StringFunctions.Left(sDefault, 17) == "$GeneralProperty$")
				    {
					    sDefaultValue = StringFunctions.Mid(sDefault, 18);
					    sRet = GeneralProperties.gsGetGeneralProperty(oClientInfo, sDefaultValue, "", 0, 0);
				    }
				    else if (StringFunctions.Left(sDefault, 20) == "$GeneralPropertyDiv$")
				    {
					    sDefaultValue = StringFunctions.Mid(sDefault, 21);
					    sRet = GeneralProperties.gsGetGeneralProperty(oClientInfo, sDefaultValue, "", oClientInfo.oClientProperties.lDivisionNr, 0);
				    }
				    else if (StringFunctions.Left(sDefault, 21) == "$GeneralPropertyDiv2$")
				    {
					    sDefaultValue = StringFunctions.Mid(sDefault, 22);
					    sRet = GeneralProperties.gsGetGeneralProperty(oClientInfo, sDefaultValue, "", oClientInfo.oClientProperties.lDivisionNr, 0);
					    // An empty division value falls back to the lookup with division 0.
					    if (sRet.bIsNullOrEmpty())
					    {
						    sRet = GeneralProperties.gsGetGeneralProperty(oClientInfo, sDefaultValue, "", 0, 0);
					    }
				    }
				    else if (StringFunctions.Left(sDefault, 7) == "$Query$")
				    {
					    sDefaultValue = StringFunctions.Mid(sDefault, 8);
				        // Runs the rest of the token as SQL and returns the first column of the
				        // first row, or an empty string when there are no rows.
				        oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sDefaultValue);
					    if (!oRs.EOF)
					    {
						    sRet = oRs.get_Fields(0).sValue;
					    }
					    oRs.Close();
				    }
				    else if (StringFunctions.Left(sDefault, 7) == "$Value$")
				    {
					    sDefaultValue = StringFunctions.Mid(sDefault, 8);
					    try
					    {
						    // "//" plus the name matches any descendant of that name. A missing
						    // node or a null values node throws; the exception is swallowed and
						    // the result stays empty.
						    sRet = oValues.selectSingleNode("//" + sDefaultValue).text;
					    }
					    catch
					    {
					    }
				    }
				    else if (StringFunctions.Left(sDefault, 6) == "$Date$")
				    {
                        sDefaultValue = StringFunctions.Mid(sDefault, 7);
					    // A signed day count after $Date$ offsets the booking date, so "$Date$-1"
					    // gives the day before. A bare "$Date$" is already handled by the exact
					    // case.
					    dtCalc = DataTypeFunctions.DateAdd("d", (double) DataTypeFunctions.glCInt(sDefaultValue), oClientInfo.oClientProperties.dtBookingDate);
					    sRet = dtCalc.ToShortDateString();
				    }
				    else
				    {
					    sRet = sDefault;
				    }

				    break;
		    }        
		    return sRet;
	    }


	    /// <summary>
	    /// Resolves each ';'-separated parameter and rejoins the results with ';'. Each item is
	    /// prefixed with ';', and the first character is dropped at the end. Example: "$Year$;A"
	    /// with period 20003 gives "20;A".
	    /// </summary>
	    internal static string msGetComboParams(ClientInfo oClientInfo, string sParams, XmlNode oValues)
	    {
		    int lPos;
		    string sRet;
		    string[] sFilterParams;

		    sRet = "";
		    sFilterParams = StringFunctions.Split(sParams, ";");
		    for (lPos = 0; lPos <= BasicFunctions.UBound(sFilterParams); lPos++)
		    {
			    sRet = sRet + ";" + msGetDefaultValue(oClientInfo, sFilterParams[lPos], oValues);
		    }


		    return StringFunctions.Mid(sRet, 2);
	    }

	    /// <summary>
	    /// Uses two parallel ';'-lists: the position of sValue in sValues selects the entry of
	    /// sDesc. Example: sDesc "One;Two", sValues "1;2", sValue "2" gives "Two". No match, or
	    /// running past the end of sValues, gives an empty string.
	    /// </summary>
	    internal static string msGetComboEntryDesc (ClientInfo oClientInfo, string sDesc, string sValues, string sValue)
	    {
		    int lPos;
		    string[] sReturnValues;
		    string[] sReturnParameter;

		    sReturnValues = StringFunctions.Split(sDesc, ";");
		    sReturnParameter = StringFunctions.Split(sValues, ";");
		    for (lPos = 0; lPos <= BasicFunctions.UBound(sReturnValues); lPos++)
		    {
			    if (lPos > BasicFunctions.UBound(sReturnParameter))
			    {
				    return "";
			    }
			    else if (sValue == sReturnParameter[lPos])
			    {
				    return sReturnValues[lPos];
			    }
		    }
		    return "";
	    }

	    private static string msGetDateInMobileFormat (DateTime dtDate)
	    {
		    string sRet;
		    // Month and day are padded to two digits and the year is not; year 5, month 3, day 7
		    // gives "5-03-07".
		    sRet = dtDate.Year + "-" + dtDate.Month.ToString("00") + "-" + dtDate.Day.ToString("00");
		    return sRet;
	    }
    }
}
