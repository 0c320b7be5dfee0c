///-------------------------------------------------------------
/// <summary>
/// Klasse für Prozess Rückschritt PPS-Aufträge (erstelle 
/// Produktion: PPSProcessActions.cs)
/// </summary>
///-------------------------------------------------------------
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
  /// <summary>
  /// Server process that moves the selected PPS orders to a new production state. It refuses a
  /// finish report for orders that have had manual stock withdrawals.
  /// </summary>
  public class ProcessPPSSetState : IServerProcess
  {
    /// <summary>
    /// Liefert alle Artikel fuer die Bearbeitung
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <param name="sItemList">Liste mit ItemIDs (in ; getrennt)</param>
    /// <returns></returns>
    public Boolean bGetItemList(ClientInfo oClientInfo, String sParams, ref String sItemList)
    {
      DynamicObject oParams = new DynamicObject();
      oParams = moGetParams(oClientInfo, sParams);
      sItemList = oParams.sProp("PPSOrderIDs");

      // A missing or zero State makes the item list call fail, so no items are processed.
      Int32 lState = oParams.lProp("State");
      DateTime dtPreStartdate = oParams.dtProp("NextStartdate"); //ersten Aufruf setzen wir hier nicht
      if (lState == 0) return false;
      return true;
    }

    /// <summary>
    /// Diese Funktion wird im Dialog aufgerufen...
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bOpenBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
    {
      // These values are written into the caller's oParams, which is the object the per-item calls
      // read from.
      XmlDocument oDoc = new XmlDocument();
      oDoc.loadXML(sParams);
      XmlNode oNode = oDoc.selectSingleNode("//*/State");
      if (oNode != null) oParams.set_Prop("State", oNode.text);
      oNode = oDoc.selectSingleNode("//*/PPSOrderIDs");
      if (oNode != null) oParams.set_Prop("PPSOrderIDs", oNode.text);
      oNode = oDoc.selectSingleNode("//*/NextStartdate");
      if (oNode != null) oParams.set_Prop("NextStartdate", oNode.text);

      // This only reassigns the local variable, so the values set above are what remain in the
      // caller's object.
      oParams = moGetParams(oClientInfo, sParams);
      return true;
    } //function


    /// <summary>
    /// Diese Funktion wird beim Start des ServerProcess aufgerufen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bOpenServerProcess(ClientInfo oClientInfo, String sParams)
    {
      return true;
    } //function


    /// <summary>
    /// Diese Funktion wird für jedes Item aufgerufen, der Cursor muss zur Business-Tabelle positioniert sein
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <param name="sItemID">ItemID der Businesstabelle</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bProcessItem(ClientInfo oClientInfo, String sParams, DynamicObject oParams, String sItemID)
    {
      //***********************************************
      // einzelnes Auftrags-Item setzen
      //-----------------------------------------------
      Int32 lPPSOrderID = DataTypeFunctions.glCInt(sItemID);

      //bei mehreren Aufträgen kurz warten
      Int32 lOrderCount = BasicFunctions.UBound(StringFunctions.Split(oParams.sProp("PPSOrderIDs"), ";"));
      // UBound gives the highest index, so with more than four IDs each item first waits one
      // second.
      if (lOrderCount > 3) BasicFunctions.Sleep(1000);

      //und die gemeldeten Mengen holen
      Int32 lState        = oParams.lProp("State");
      Int32 lChangeAction = oParams.lProp("ChangeAction");
      // The entered quantity is read from the column named after the target state, e.g. OpenState5
      // for state 5. Reading it through glGetDBValue truncates the value to a whole number.
      Decimal cQty        = (Decimal)DataMethods.glGetDBValue(oClientInfo, "OpenState" + lState.ToString(),
        "tsTempPPSOrderEdit", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) +
        " and PPSOrderID=" + DataTypeFunctions.glCInt(sItemID), 0, wfEnumDataSources.wfDataSourceClient);
      // These session-cache values are set for every item before the state change is made.
      oClientInfo.oSessionCache.gbSetValue("PPSGeneralProperties", "PropertyValue", "AutoScheduling", "-1");
      oClientInfo.oSessionCache.gbSetValue("PPSGeneralProperties", "PropertyValue", "AutoStockIn", "-1");

      //Prepared...
      if (oParams.sProp("NextStartdate").bIsNotNullOrEmpty() || cQty == Decimal.Zero)
      {
        PPSOrder oPPSOrder = new PPSOrder();
        oPPSOrder.bLoad(oClientInfo, lPPSOrderID, true, true);

        if (oParams.sProp("NextStartdate").bIsNotNullOrEmpty())
        {
          oPPSOrder.oMember.set_Prop("NextStartdate", oParams.sProp("NextStartdate"));
          if (!oPPSOrder.bSave(oClientInfo)) return false;
        }

        if (cQty == Decimal.Zero)
        {
          if (lChangeAction == 0)
          {
            // With ChangeAction 0 the quantity is State1 minus the target state, and target states
            // 5 and 3 are then redirected to 7 and 6. For example, State1=10 and State5=4 gives 6
            // reported to state 7.
            cQty = oPPSOrder.oStates.cProp("State1") - oPPSOrder.oStates.cProp("State" + lState.ToString());
            if (lState == 5) lState = 7;
            if (lState == 3) lState = 6;
          }
          else if (lState == 5)
            cQty = oPPSOrder.oStates.cProp("State3") - oPPSOrder.oStates.cProp("State" + lState.ToString());
          else
            cQty = oPPSOrder.oStates.cProp("State" + (lState - 1).ToString()) - oPPSOrder.oStates.cProp("State" + lState.ToString());
        }
      } //if

      //bei Fertigmeldung keine manuellen Entnahmen zulassen
      Boolean bSetState5 = DataMethods.gbGetDBValue(oClientInfo, "SetState5", "tdPPSStateTypes",
        "PPSStateTypeID=" + lState.ToString(), false, wfEnumDataSources.wfDataSourceClient);
      // The SetState5 check uses the state after any redirection above.
      if (bSetState5)
      {
        Boolean bManualRemoving = DataMethods.gbGetDBValue(oClientInfo, "IsManualRemoving", "tdPPSOrders",
          "PPSOrderID=" + lPPSOrderID.ToString(), false, wfEnumDataSources.wfDataSourceClient);
        if (bManualRemoving)
        {
          String sMessage = "Für den Produktionsauftrag $1 wurden bereits manuelle Entnahmen durchgeführt. Er kann daher nicht über den automatischen Prozess fertig gemeldet werden.\n\nBitte verwenden Sie dazu die Fertigmelden-Funktion aus der Liste im Dialog 'Produktionsaufträge bearbeiten'.\n";
          sMessage = Dictionary.gsTranslate(oClientInfo, sMessage);
          sMessage = StringFunctions.Replace(sMessage, "$1", DataMethods.gsGetDBValue(oClientInfo, "PPSOrderNumber", "tdPPSOrders",
            "PPSOrderID=" + lPPSOrderID.ToString(), "", wfEnumDataSources.wfDataSourceClient), true);
          oClientInfo.oErrors.bAdd(sMessage);
          return false;
        }
      }

      //Statusänderung durchführen...
      if (!PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lPPSOrderID, lState, cQty, false)) return false;

      // The temporary quantities are removed only after a successful state change, so a failed
      // item keeps its entered values.
      DataMethods2.glDBDelete(oClientInfo, "tsTempPPSOrderEdit", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID);
      // This realigns each workplan's start and end with the earliest start and latest end of its
      // positions after the state change.
      DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderWorkplans",
        "StartDate=(SELECT MIN(StartDate) FROM tdPPSOrderWorkplanPositions WHERE tdPPSOrderWorkplans.PPSOrderWorkplanID=PPSOrderWorkplanID)," +
        "EndDate=(SELECT MAX(EndDate) FROM tdPPSOrderWorkplanPositions WHERE tdPPSOrderWorkplans.PPSOrderWorkplanID=PPSOrderWorkplanID)",
        "PPSOrderID=" + lPPSOrderID);
      return true;
    } //function

    /// <summary>
    /// Diese Funktion wird beim Schliesen des KSP im Dialog aufgerufen...
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bCloseBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
    {
      return true;
    } //function


    /// <summary>
    /// Diese Funktion wird am Ende des Serverprocess (nach dem Aufruf des KSP-Stapels) aufgerufen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bCloseServerProcess(ClientInfo oClientInfo, String sParams, Boolean bCancel)
    {
      return true;
    } //function

    /// <summary>
    /// Hilfsfunktionen
    /// </summary>
    private DynamicObject moGetParams(ClientInfo oClientInfo, String sParams)
    {
      XmlDocument oDoc = new XmlDocument();
      DynamicObject oParams = new DynamicObject();
      oDoc.loadXML(sParams);
      // Unlike the batch-print version, these nodes are required. A missing State, ChangeAction or
      // PPSOrderIDs node makes selectSingleNode return null, and .text then throws.
      oParams.set_Prop("State", oDoc.selectSingleNode("//*/State").text);
      oParams.set_Prop("ChangeAction", oDoc.selectSingleNode("//*/ChangeAction").text);
      oParams.set_Prop("PPSOrderIDs", oDoc.selectSingleNode("//*/PPSOrderIDs").text);
      return oParams;
    }//func

  } //class
} //namespace
