/*
 * Deletes web portal log entries whose user agent marks them as robot traffic. bGetItemList
 * selects up to 5000 matching log IDs, newest first, and returns them as one semicolon-separated
 * string. bProcessItem then takes one of those IDs and removes its rows from the two position
 * tables and the log table. The batch and process open and close hooks do no work and always
 * return true.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
  public class ClearLogRobots : IServerProcess  
  {
    // Items holen

    public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
    {
      FastRecordset oItemList;
      string Where = "";
      FastString sItemIDs = new dorrador.Sys.Tools.FastString();
      bool bColonCheck = false;

      // If the general property WebportalNoRobotPlaceholders is true, only user agents listed in
      // tdCMSRobots match. Otherwise, agents containing "bot" or "crawler" also match.
      if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalNoRobotPlaceholders", false))
        Where = "l.UserAgent IN (SELECT RobotUserAgent FROM tdCMSRobots)";
      else
        Where = "(l.UserAgent Like '%bot%' OR l.UserAgent Like '%crawler%' OR l.UserAgent IN (SELECT RobotUserAgent FROM tdCMSRobots) )";

      //Get item list for processing
      oItemList = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(
                                    oClientInfo,
                                    "TOP 5000 l.LogID",     // Fields
                                    "tdWPLog l",         // Tables
                                    Where,      // Where-Statement
                                    "",          // Group-By
                                    "l.LogID DESC",        // Order by
                                    PublicEnums.wfEnumDataSources.wfDataSourceClient
                                    );

      // Generate string with all IDs
      while (!oItemList.EOF)
      {
        // A separator goes before every ID except the first, so rows 7, 5 and 2 yield "7;5;2".
        if (bColonCheck) sItemIDs.bAppend(";"); else bColonCheck = true;
        sItemIDs.bAppend(oItemList[0].sValue);
        oItemList.MoveNext();
      }

      // Return IDs
      sItemList = sItemIDs.sString;
      
      return true;
    }

    // Item verarbeiten

    public bool bProcessItem(ClientInfo oClientInfo, string sParams,
                             DynamicObject oParams, string sItemID)
    {
      // The ID is converted to an int before it goes into the WHERE text, so only its numeric form
      // reaches the clause.
      int iItemID = DataTypeFunctions.glCInt(sItemID);
      string sWhere = "LogID=" + iItemID.ToString();

      // Rows in tdWPLogPosInfos and tdWPLogPos that share this LogID are deleted before the
      // tdWPLog row itself.
      DataMethods2.glDBDelete(oClientInfo, "tdWPLogPosInfos", sWhere);
      DataMethods2.glDBDelete(oClientInfo, "tdWPLogPos", sWhere);
      DataMethods2.glDBDelete(oClientInfo, "tdWPLog", sWhere);
      
      return true;
    }

    // Batch abschließen

    public bool bCloseBatch(ClientInfo oClientInfo, string sParams, 
                                    DynamicObject oParams)
    {
      return true;
    }

    // Prozess abschließen

    public bool bCloseServerProcess(ClientInfo oClientInfo, 
                                        string sParams, bool bCancel)
    {
      return true;
    }

    // Batch öffnen

    public bool bOpenBatch(ClientInfo oClientInfo, string sParams, 
                                    DynamicObject oParams)
    {
      return true;
    }

    // Prozess öffnen

    public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
    {
      return true;
    }
  }
}
