///-------------------------------------------------------------
/// <summary>
///  Klasse ProcessPPSSetBatchPrint
///  Server-Task zum setzen des Druckstapels der PPS-Aufträge
///  Table-Column: -na-
/// </summary>
///-------------------------------------------------------------
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.PrintServices;
using dorrador.FrontendApp.Print;
using dorrador.FrontendSystem.AspReports;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
  /// <summary>
  /// For each PPS order handed in, this server process creates a print job. It then either prints
  /// the reports of the job's print variant directly on the server or adds them as entries to a
  /// print batch. When a variant has no default batch, the ID of the batch created for it is kept
  /// in the client value ProcessPPSSetBatchPrintBatchID so later items can reuse it, and
  /// bCloseServerProcess clears it.
  /// </summary>
  public class ProcessPPSSetBatchPrint : IServerProcess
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
      //im Schrittlistenmodus alle ausgesuchten Aufträge setzen,
      //bei normalem Modus kommen die PPS-Orders auch über die Parameter
      Boolean bWorkstepMode = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSBatchPrintOrder") != 0;
      // The parameters come from the XML in sParams, read by moGetParams below.
      DynamicObject oParams = moGetParams(oClientInfo, sParams);
      // This is a semicolon-separated list of order IDs, for example "12;7;30".
      String sIDs = oParams.sProp("PPSOrderIDs");

      //wenn alles  druchgewinkt:
      if (bWorkstepMode)
      {
        //Filter bauen
        if (String.IsNullOrEmpty(sIDs)) sItemList = String.Empty;
        else
        {
          // The filter text is built from integers: each piece of the list is converted with
          // glCInt first, so "12;7;30" gives "PPSOrderID IN (12,7,30," before the last character
          // is replaced.
          StringBuilder oFilter = new StringBuilder("PPSOrderID IN (");
          foreach (String sID in StringFunctions.Split(sIDs, ";"))
          {
            Int32 lID = DataTypeFunctions.glCInt(sID);
            oFilter.Append(lID);
            oFilter.Append(",");
          }
          // This replaces the trailing comma with the closing parenthesis, turning "PPSOrderID IN
          // (12,7,30," into "PPSOrderID IN (12,7,30)".
          oFilter.Replace(",", ")", oFilter.Length - 1, 1);

          //aussuchen der entsprechenden PPSOrders und Aufbau der Itemliste
          FastString oItems = new FastString();
          Boolean bFirst = true;
          // The IDs are read back from tdPPSOrders sorted by PPSOrderNumber. The item list
          // therefore follows order number, not the sequence in the parameter, and IDs with no row
          // in the table drop out.
          Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "PPSOrderID", "tdPPSOrders", oFilter.ToString(),
            "", "PPSOrderNumber ASC", wfEnumDataSources.wfDataSourceClient);
          while (!oRS.EOF)
          {
            // The separator goes only between entries, so three rows give "7;12;30" with no
            // leading or trailing semicolon.
            if (!bFirst) oItems.bAppend(";");
            oItems.bAppend(oRS.RowValue(0).lValue);
            bFirst = false;
            oRS.MoveNext();
          }
          sItemList = oItems.sString;
        } //if wenn es überhaupt welche gibt
      }
      else sItemList = sIDs;
      // Returns true in every case, including when the item list is empty.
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
      oParams = moGetParams(oClientInfo, sParams);
      // Returns true after parsing the parameters.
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
      // Nothing to prepare when the process starts.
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
      // oDoc is reused in the batch branch below, where sParam holds the Params XML loaded into it
      // for each queued entry.
      String sParam; XmlDocument oDoc = new XmlDocument();
      //***********************************************
      // einzelnes Artikel-Item setzen
      //-----------------------------------------------

      //globale Daten...
      Int32 lPPSOrderID = DataTypeFunctions.glCInt(sItemID);
      // The loaded order supplies the states used for the fallback quantity and the member values
      // PPSOrderConfigID and PPSOrderNumber used below.
      PPSOrder oPPSOrder = new PPSOrder();
      oPPSOrder.bLoad(oClientInfo, lPPSOrderID, true, true);
      // The parameters are parsed again for each item. The batch branch reads BatchID from them.
      oParams = moGetParams(oClientInfo, sParams);

      //alles erst mal mit der neuen Menge...
      Decimal cQty = DataMethods.gcGetDBValue(oClientInfo, "OpenStatePrint", "tsTempPPSOrderEdit", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + oPPSOrder.lPPSOrderID, Decimal.Zero, wfEnumDataSources.wfDataSourceClient);
      // When the current user's temporary edit row holds no print quantity or zero, State3 minus
      // State5 is used instead. For example, State3 = 10 and State5 = 4 gives 6.
      if (cQty == Decimal.Zero) cQty = oPPSOrder.oStates.cProp("State3") - oPPSOrder.oStates.cProp("State5"); //Komissionierung-Assemblierung

      //Druckvariante mit Formular
      Int32 lPrintVariantID = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSDefaultBatchPrintVariantID", 0, oPPSOrder.oMember.lProp("PPSOrderConfigID"));

      //Jetzt die Orders anhand der angegebenen Menge generieren und die Ausdrucke vorbereiten.
      Boolean bPrintWithSubOrders = PPSOrderPrintFunctions.gbPrintPPSWithSubOrders(oClientInfo, oPPSOrder.lPPSOrderID);

      //Der Druckjob wird erzeugt...
      Int32 lPrintJobID = PPSOrderPrintFunctions.glCreatePrintEntries(oClientInfo, oPPSOrder.lPPSOrderID, 0,
        cQty, 0, 0, bPrintWithSubOrders, lPrintVariantID);

      // A job ID of 0 ends the item with false before any event is raised or anything is printed
      // or queued.
      if (lPrintJobID == 0) return false;

      //was nun wozu gehört entscheidet die Druckvariante...
      String sOutputMedia = "";
      // The before event for the whole item gets the order, job ID, variant ID and quantity as
      // properties.
      DynamicObject oReportParams = new DynamicObject();
      oReportParams.set_Prop("PPSOrder", oPPSOrder);
      oReportParams.set_Prop("PPSPrintJobID", lPrintJobID);
      oReportParams.set_Prop("PPSPrintVariantID", lPrintVariantID);
      oReportParams.set_Prop("Quantity", cQty);

      //EventSchnittstelle... 
      SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PPSOrder", "BatchPrintOrder", "", oReportParams);

      // Each row is one report of the print variant. A row can name a custom report, a smart
      // report or both, together with a default batch and a quantity method.
      Recordset oPrintVariants = DataMethods.grsGetDBRecordset(oClientInfo, "CustomReportID,DefaultBatchID,SmartReportID,PrintQuantityMethod", "tdPPSPrintVariantReports", 
        "PrintVariantID=" + lPrintVariantID, "", "", wfEnumDataSources.wfDataSourceClient);

      Int32 lPrintQuantityMethod = 0;
      Int32 lPrintCount = 0;

      // This property, looked up for the order's PPSOrderConfigID, chooses between printing
      // directly on the server (this branch) and queuing entries in a print batch (the else
      // branch).
      Boolean bServerPrint = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSBatchPrintAsServerPrint", oPPSOrder.oMember.sProp("PPSOrderConfigID")) != 0;
      if (bServerPrint)
      {
        while (!oPrintVariants.EOF)
        {
          // The count is reset for each variant row, so one row's count never carries into the
          // next.
          lPrintCount = 0;
          lPrintQuantityMethod = oPrintVariants.RowValue("PrintQuantityMethod").lValue;
          //Die Quelle/Länge der Liste kommt aus der Variante
          if (lPrintQuantityMethod == 1 || lPrintQuantityMethod == 3) //Für jeden Auftrag (Auftragsdrucke, Gesamtmenge) 
          {
            // Methods 1 and 3 take the quantity from the newest tdStockSessionPos row (highest
            // PosID) of movement type 19 that references this order.
            Recordset oRSStock = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity", "tdStockSessionPos", 
              "ReferenceEntity = 'PPSOrders' AND ReferenceInfo = " + sItemID.gs2Sql() + " AND MovementType = 19", //kommt
              "", "PosID DESC", wfEnumDataSources.wfDataSourceClient);
            // If there is no matching stock row, the count stays 0.
            if (!oRSStock.EOF)
            {
              lPrintCount = oRSStock.RowValue("Quantity").lValue;
            }
          }
          else if (lPrintQuantityMethod == 2 || lPrintQuantityMethod == 4) //für Einzelstck (Gebindeauflösung, Einzelstücke)
          {
            // Methods 2 and 4 read the newest row of movement type 21 instead.
            Recordset oRSStock = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity", "tdStockSessionPos",
              "ReferenceEntity = 'PPSOrders' AND ReferenceInfo = " + sItemID.gs2Sql() + " AND MovementType = 21", //geht
              "", "PosID DESC", wfEnumDataSources.wfDataSourceClient);
            if (!oRSStock.EOF) 
            {
              lPrintCount = oRSStock.RowValue("Quantity").lValue;
            }
          } //

          //bei den Methoden 1 und 2 gibt es mindestens 1 Ausdruck
          if (lPrintQuantityMethod < 3)
          {
            // Methods 1 and 2, and any other value below 3 such as 0, get at least one print.
            // Methods 3 and 4 keep a count of 0 when no stock row is found, and then both print
            // loops run zero times. For example, method 0 runs no query, so its count 0 becomes 1.
            if (lPrintCount == 0)
            {
              lPrintCount = 1;
            }
          } //if
          //eventschnittstelle...
          oReportParams = new DynamicObject();
          oReportParams.set_Prop("PPSOrder", oPPSOrder);
          oReportParams.set_Prop("PPSPrintJobID", lPrintJobID);
          oReportParams.set_Prop("PPSPrintVariantID", lPrintVariantID);
          oReportParams.set_Prop("Quantity", cQty);
          oReportParams.set_Prop("CustomReportID", oPrintVariants.RowValue("CustomReportID").lValue);
          oReportParams.set_Prop("SmartReportID", oPrintVariants.RowValue("SmartReportID").lValue);
          // sOutputMedia is passed by reference to the before event here and again to the after
          // event below, and one variable serves all rows.
          SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PPSOrder", "BatchPrintOrder_ReportServerPrint", "", oReportParams, ref sOutputMedia);

          // Custom reports are printed through ToolFunctions.gsCreateServerPrint, using the FormID
          // and ReportingPage stored for the report in tdCustomReports.
          if (oPrintVariants.RowValue("CustomReportID").lValue > 0)
          {
            Int32 lFormID = DataMethods.glGetDBValue(oClientInfo, "FormID", "tdCustomReports", 
              "ReportID=" + oPrintVariants.RowValue("CustomReportID").lValue, 0, wfEnumDataSources.wfDataSourceClient);
            String sReportingPage = DataMethods.gsGetDBValue(oClientInfo, "ReportingPage", "tdCustomReports",
              "ReportID=" + oPrintVariants.RowValue("CustomReportID").lValue, "", wfEnumDataSources.wfDataSourceClient);

            //Aufbau der Report-Parameter
            String sReportParams = "<DlgParams><REPORT>$0$</REPORT><PPSPrintJobID>$1$</PPSPrintJobID><txtPPSPrintJobID>$1$</txtPPSPrintJobID><txtPPSOrderID>$2$</txtPPSOrderID><PPSOrderID>$2$</PPSOrderID></DlgParams>";
            // The placeholders are $0$ for the reporting page, $1$ for the job ID and $2$ for the
            // order ID. $1$ and $2$ each appear twice, so each value fills both of its tags.
            sReportParams = StringFunctions.Replace(sReportParams, "$0$", sReportingPage, false);
            sReportParams = StringFunctions.Replace(sReportParams, "$1$", lPrintJobID, false);
            sReportParams = StringFunctions.Replace(sReportParams, "$2$", oPPSOrder.lPPSOrderID, false);
            // The server print takes its parameters from the ReportParams client value, so this
            // value is set before the print loop.
            ClientValues.gbSetClientValue(oClientInfo, "ReportParams", sReportParams);

            //Hier direkt drucken...
            for (Int32 i = 0; i < lPrintCount; i++)
            {
              // The custom report is printed once for each unit of lPrintCount.
              String sDocuments = dorrador.FrontendApp.Print.ToolFunctions.gsCreateServerPrint(oClientInfo, oPrintVariants.RowValue("CustomReportID").lValue, lFormID, "Report");
            }
          }

          //Smartreport beweisen...
          if (oPrintVariants.RowValue("SmartReportID").lValue > 0)
          {
            Int32 lReportID = oPrintVariants.RowValue("SmartReportID").lValue;
            for (Int32 j = 0; j < lPrintCount; j++)
            {
              SmartReport oReport = new SmartReport();
              // If a smart report cannot be initialized, the whole item ends with an error. Later
              // rows, the PDF step and both after events are skipped, but prints already made
              // remain.
              if (!oReport.bInitReport(oClientInfo, lReportID, false))
              {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Report konnte nicht gelesen werden"));
                return false;
              }

              // The smart report's data parameter carries only the print job ID.
              String sDataParams = "<DlgParams><txtPPSPrintJobID>" + lPrintJobID.ToString() + "</txtPPSPrintJobID></DlgParams>";
              IEnumerable<ReportSection> oSections = from oSec in oReport.ReportSections where oSec.SectionType == wfReportSectionTypes.wfReportSectionDataSet select oSec;
              // Each dataset section gets that parameter through a client value named after its
              // section ID, for example SmartReportDataParams_4, before the report is printed.
              foreach (ReportSection oSec in oSections)
                ClientValues.gbSetClientValue(oClientInfo, "SmartReportDataParams_" + oSec.lSectionID.ToString(), sDataParams);

              oReport.gsServerPrint();

            } //for j
          } //Smartreport

          //eventschn...
          oReportParams = new DynamicObject();
          oReportParams.set_Prop("PPSOrder", oPPSOrder);
          oReportParams.set_Prop("PPSPrintJobID", lPrintJobID);
          oReportParams.set_Prop("PPSPrintVariantID", lPrintVariantID);
          oReportParams.set_Prop("Quantity", cQty);
          oReportParams.set_Prop("CustomReportID", oPrintVariants.RowValue("CustomReportID").lValue);
          oReportParams.set_Prop("SmartReportID", oPrintVariants.RowValue("SmartReportID").lValue);
          // The after event for this variant row, with the same properties as its before event.
          SysEvents.gbRaiseAfterEventObject(oClientInfo, "PPSOrder", "BatchPrintOrder_ReportServerPrint", "", oReportParams, ref sOutputMedia);

          oPrintVariants.MoveNext();
        } //while

        // As an optional extra step, set per PPSOrderConfigID, the documents referenced to this
        // order in tdDocumentReferences with TypeID 36 are printed.
        if (PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSServerPrintPrintDocumentsPDF", 0, oPPSOrder.oMember.lProp("PPSOrderConfigID")) != 0)
        {
          Recordset oDocumentPDFs = DataMethods.grsGetDBRecordset(oClientInfo, "DocumentID", "tdDocumentReferences",
            "TypeID=36 AND ReferenceID=" + lPPSOrderID.ToString(),
            "","", wfEnumDataSources.wfDataSourceClient);
          // This check makes sure the builder is non-empty before the substring call below runs.
          if (!oDocumentPDFs.EOF)
          {
            StringBuilder sbPDFDocumentIDs = new StringBuilder();
            while (!oDocumentPDFs.EOF)
            {
              // Each ID is written with a leading ";". ToString(1, Length-1) then drops the first
              // character, so ";5;9" becomes "5;9".
              sbPDFDocumentIDs.Append(";");
              sbPDFDocumentIDs.Append(oDocumentPDFs.RowValue("DocumentID").lValue);
              oDocumentPDFs.MoveNext();
            }
            String sFilter = sbPDFDocumentIDs.ToString(1,sbPDFDocumentIDs.Length-1);
            // The semicolon list of document IDs is passed as the filter for the server print of
            // the order's documents.
            dorrador.FrontendApp.Print.ToolFunctions.gsCreateServerPrintPPSOrderDocuments(oClientInfo, lPPSOrderID, "", sFilter, "");
          }
        }

      }
      else //kein Serverdruck - Belege landen im Docmanager
      {
        // This is the dialog's BatchID. Every row that names a report replaces it with the
        // variant's batch, and a row with neither report queues nothing.
        Int32 lBatchID = oParams.lProp("BatchID");

        while (!oPrintVariants.EOF)
        {
          lPrintCount = 0;
          // In this branch only methods 1 and 2 read a stock quantity. Methods 3 and 4 run no
          // query.
          lPrintQuantityMethod = oPrintVariants.RowValue("PrintQuantityMethod").lValue;
          //Die Quelle/Länge der Liste kommt aus der Variante
          if (lPrintQuantityMethod == 1) //Für jeden Auftrag (Auftragsdrucke, Gesamtmenge)
          {
            Recordset oRSStock = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity", "tdStockSessionPos",
              "ReferenceEntity = 'PPSOrders' AND ReferenceInfo = " + sItemID.gs2Sql() + " AND MovementType = 19", //kommt
              "", "PosID DESC", wfEnumDataSources.wfDataSourceClient);
            if (!oRSStock.EOF)
            {
              lPrintCount = oRSStock.RowValue("Quantity").lValue;
            }
          }
          else if (lPrintQuantityMethod == 2) //für Einzelstck (Gebindeauflösung, Einzelstücke)
          {
            Recordset oRSStock = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity", "tdStockSessionPos",
              "ReferenceEntity = 'PPSOrders' AND ReferenceInfo = " + sItemID.gs2Sql() + " AND MovementType = 21", //geht
              "", "PosID DESC", wfEnumDataSources.wfDataSourceClient);
            if (!oRSStock.EOF)
            {
              lPrintCount = oRSStock.RowValue("Quantity").lValue;
            }
          } //if lPrintQuantityMethod

          // Unlike the server branch, every row here gets at least one entry, whatever its method.
          if (lPrintCount == 0)
          {
            lPrintCount = 1;
          }

          //Batch suchen bzw erzeugen.
          if (oPrintVariants.RowValue("CustomReportID").lValue > 0 ||
             oPrintVariants.RowValue("SmartReportID").lValue > 0)
          {
            // The variant row's DefaultBatchID comes first.
            lBatchID = oPrintVariants.RowValue("DefaultBatchID").lValue;
            //Wenn eine Varinate ohne Stapel angelegt wird nutzen wir den Stapel aus dem Pseudoparam...
            if (lBatchID == 0)
            {
              //neue Stapel für alle Papiere
              lBatchID = ClientValues.glGetClientValue(oClientInfo, "ProcessPPSSetBatchPrintBatchID");
              // Without a default batch, one new batch is created the first time it is needed. Its
              // ID is stored in the client value, so later rows and later items add to the same
              // batch.
              if (lBatchID == 0)
              {
                String sBatchLabel = Dictionary.gsTranslate(oClientInfo, "PPS Papiere") + DateTime.Now.ToString();
                // The type value 5 is the same one passed to gnAddBatchData below.
                lBatchID = dorrador.TalsaLor.PrintServices.ToolFunctions.glGetNewPrintBatchID(oClientInfo, sBatchLabel, 5, oClientInfo.oClientProperties.lDivisionNr);
                ClientValues.gbSetClientValue(oClientInfo, "ProcessPPSSetBatchPrintBatchID", lBatchID);
              }
            }
          } //if prints

          // lOrderID only ever keeps the last value that gnAddBatchData returns.
          Int32 lOrderID = 0;
          Int32 lFormID = 0;

          //Jetzt wird in Abhängigkeit des Druckquelle ein Belegstapel erzeugt
          if (oPrintVariants.RowValue("CustomReportID").lValue > 0)
          {
            lFormID = DataMethods.glGetDBValue(oClientInfo, "FormID", "tdCustomReports",
              "ReportID=" + oPrintVariants.RowValue("CustomReportID").lValue, 0, wfEnumDataSources.wfDataSourceClient);
            Int32 lReportID = oPrintVariants.RowValue("CustomReportID").lValue;
            //Aufbau des Params-Dokuents
            sParam = "<Call><Params>";
            // Custom report entry: RecordID is the report ID, and BatchDataDesc carries the order
            // number.
            sParam += "<OrderType>Report</OrderType>";
            sParam += "<RecordID>" + lReportID + "</RecordID>";
            sParam += "<PPSOrderID>" + sItemID + "</PPSOrderID>";
            sParam += "<PPSPrintJobID>" + lPrintJobID.ToString() + "</PPSPrintJobID>";
            sParam += "<BatchID>" + lBatchID.ToString() + "</BatchID>";
            sParam += "<BatchDataDesc>" + oPPSOrder.oMember.sProp("PPSOrderNumber") + "</BatchDataDesc>";
            sParam += "<FormID>" + lFormID + "</FormID>";
            sParam += "</Params></Call>";
            oDoc.loadXML(sParam);

            //Datenstapel anlegen
            for (Int32 i = 1; i <= lPrintCount; i++)
            {
              // Adds lPrintCount identical entries to the batch, all built from the same Params
              // document.
              lOrderID = dorrador.TalsaLor.PrintServices.ToolFunctions.gnAddBatchData(oClientInfo, 5, oDoc);
            }
          }

          if (oPrintVariants.RowValue("SmartReportID").lValue > 0)
          {
            //Aufbau des Params-Dokuments
            lFormID = oPrintVariants.RowValue("SmartReportID").lValue;
            Int32 lReportID = lFormID;
            sParam = "<Call><Params>";
            sParam += "<OrderType>SmartReport</OrderType>";
            sParam += "<ReportID>" + lFormID + "</ReportID>";
            sParam += "<EntityName>PPSPrintJobs</EntityName>";
            sParam += "<RecordID>" + lPrintJobID.ToString() + "</RecordID>";
            sParam += "<PPSOrderID>" + sItemID + "</PPSOrderID>";
            sParam += "<PPSPrintJobID>" + lPrintJobID.ToString() + "</PPSPrintJobID>";
            sParam += "<BatchID>" + lBatchID.ToString() + "</BatchID>";
            sParam += "<BatchDataDesc>" + oPPSOrder.oMember.sProp("PPSOrderNumber") + "</BatchDataDesc>";
            sParam += "<FormID>SR" + lFormID + "</FormID>";
            sParam += "</Params></Call>";
            oDoc.loadXML(sParam);

            //Datenstapel anlegen
            for (Int32 i = 1; i <= lPrintCount; i++)
            {
              // One entry is added for each unit of lPrintCount, as for custom reports.
              lOrderID = dorrador.TalsaLor.PrintServices.ToolFunctions.gnAddBatchData(oClientInfo, 5, oDoc);
            }
          } //Smartreport

          oPrintVariants.MoveNext();
        } //while
      } //else

      //eventschn...
      oReportParams = new DynamicObject();
      // The after event for the whole item, raised in both branches once every variant row has
      // been handled.
      oReportParams.set_Prop("PPSOrder", oPPSOrder);
      oReportParams.set_Prop("PPSPrintJobID", lPrintJobID);
      oReportParams.set_Prop("PPSPrintVariantID", lPrintVariantID);
      oReportParams.set_Prop("Quantity", cQty);
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "PPSOrder", "BatchPrintOrder", "", oReportParams);

      // The item succeeded, whichever branch ran.
      return true;
    } //function

    /// <summary>
    /// Diese Funktion wird im Dialog aufgerufen...
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bCloseBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
    {
      // Nothing is done when the batch closes.
      return true;
    } //function


    /// <summary>
    /// Diese Funktion wird am Ende des Serverprocess aufgerufen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo-Objekt</param>
    /// <param name="sParams">KSP-Parameter</param>
    /// <returns>0-Fehler 1-Ok</returns>
    public Boolean bCloseServerProcess(ClientInfo oClientInfo, String sParams, Boolean bCancel)
    {
      // Clearing the stored batch ID makes the next run create its own batch. This happens whether
      // or not bCancel is set.
      ClientValues.gbClearClientValue(oClientInfo, "ProcessPPSSetBatchPrintBatchID");
      return true;
    } //function

    ///--------------------------------------------------------------------
    /// <summary>
    /// Hilfsfunktionen
    /// </summary>
    ///--------------------------------------------------------------------
    private DynamicObject moGetParams(ClientInfo oClientInfo, String sParams)
    {
      XmlDocument oDoc = new XmlDocument();
      DynamicObject oParams = new DynamicObject();
      oDoc.loadXML(sParams);
      XmlNode oNode = oDoc.selectSingleNode("//*/PPSOrderIDs");
      if (oNode != null) oParams.set_Prop("PPSOrderIDs", oNode.text);
      oNode = oDoc.selectSingleNode("//*/BatchID");
      if (oNode != null) oParams.set_Prop("BatchID", oNode.text);
      oNode = oDoc.selectSingleNode("//*/FormTemplateName");
      if (oNode != null) oParams.set_Prop("FormTemplateName", oNode.text);

      //was für den Druck eingestellt is
      if (oParams.sProp("PrintVariantID").bIsNullOrEmpty()) oParams.set_Prop("PrintVariantID",
        PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSDefaultBatchPrintVariantID", "0"));
      // None of the tags read above sets PrintVariantID, so it is taken from the
      // PPSDefaultBatchPrintVariantID property. That variant's CreateTypeCheck becomes
      // PrintCreateType, and the property stays unset if the variant has no row.
      Recordset oVariant = DataMethods.grsGetDBRecordset(oClientInfo, "CreateTypeCheck", "tdPPSPrintVariants",
        "PrintVariantID=" + oParams.lProp("PrintVariantID"), "", "", wfEnumDataSources.wfDataSourceClient);
      if (!oVariant.EOF) oParams.set_Prop("PrintCreateType", oVariant.RowValue("CreateTypeCheck").lValue);
      // The result holds PPSOrderIDs, BatchID, FormTemplateName, PrintVariantID and
      // PrintCreateType, as far as they were found.
      return oParams;
    }//func

  } //class
} //namespace
