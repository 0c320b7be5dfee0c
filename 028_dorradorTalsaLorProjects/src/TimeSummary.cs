/*
 * Lists hiring time entries summed per time type and activity, grouped either by time type or by
 * resource, with optional calculated sale prices. The host calls the interface methods one at a
 * time: caption, header columns, page count, a page of body rows, group header text, group footers
 * and the report footer. The class has no fields, so each method rereads what it needs from the
 * XML parameter string, such as cboGroup, cboOrder, chkShowValues and the filter nodes.
 * msGetClause builds the WHERE condition all queries share and lets event handlers rewrite it, and
 * msGetTables supplies the joins for the count and footer queries. When chkShowValues is set,
 * extra product, hiring and entity columns are selected and grouped, and prices are looked up row
 * by row through SalesPrices.gcGetProductPrice after each query returns.
 */
using System;

namespace dorrador.TalsaLor.Projects
{

  /// <summary>
  /// Every method takes the client context and the XML parameter string and derives all it needs
  /// from them, so no call depends on an earlier one having run.
  /// </summary>
  public class TimeSummary : dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
  {
    #region Report Interface

    /// <summary>
    /// The caption is a fixed phrase run through the dictionary; sParams is not read.
    /// </summary>
    public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      string functionReturnValue = null;

      functionReturnValue = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Zeiten summiert");

      return functionReturnValue;
    }

    /// <summary>
    /// Only the group header info string gets text; every other nInfoString value, under either
    /// grouping, falls through to an empty string. The group value comes from the RptGroupValue
    /// node, which the body query fills with TimeTypeID when cboGroup is 0 and with ResourceID when
    /// it is 1, so the lookup table chosen here follows the same cboGroup value.
    /// </summary>
    public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
    {
      string functionReturnValue = null;

      string sRptGrpVal = null;
      string sDescription = null;

      int lGroup = 0;
      // A cboGroup value of 0 looks the group up as a time type; any other value looks it up as a
      // resource.
      lGroup = Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboGroup", "")); //Gruppierung

      if (lGroup == 0)
      {
        if (nInfoString == TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
        {
          sRptGrpVal = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "");
          // The group value passes through glCInt before it is put into the condition, so it
          // enters the SQL as an integer rather than as raw text. An empty lookup result falls
          // back to a translated default label.
          sDescription = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "TimeTypeDesc", "tdHiringTimeTypes", "TimeTypeID=" + Sys.Tools.DataTypeFunctions.glCInt(sRptGrpVal).ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (Sys.Data.Extensions.bIsNullOrEmpty(sDescription)) sDescription = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Alle Zeittypen");
          return sDescription;
        }
      }
      else
      {
        if (nInfoString == TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
        {
          sRptGrpVal = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "");
          // Same lookup against tdResources by ResourceID for resource grouping, with the same
          // translated fallback text as the time type branch.
          sDescription = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + Sys.Tools.DataTypeFunctions.glCInt(sRptGrpVal).ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (Sys.Data.Extensions.bIsNullOrEmpty(sDescription)) sDescription = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Alle Zeittypen");
          return sDescription;
        }
      }

      functionReturnValue = "";

      return functionReturnValue;
    }

    /// <summary>
    /// Builds the column header row. The five base columns are always present, and two amount
    /// columns are appended only when chkShowValues is set, under the same flag that makes the body
    /// add its Price and PriceSum columns.
    /// </summary>
    public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader functionReturnValue = null;

      //Hilfsobjekt erstellen
      functionReturnValue = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader();

      //Kopfzeile formatieren
      functionReturnValue.gAddItem("40", "Zeittyp", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
      functionReturnValue.gAddItem("80", "Beschreibung", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
      functionReturnValue.gAddItem("*", "Aktivität", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
      functionReturnValue.gAddItem("40", "Berechnen", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
      functionReturnValue.gAddItem("60", "Menge (Std.)", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);

      // chkShowValues is read with the same gbCBool conversion as in the body, page count, footer
      // and table methods, so this one flag decides the extra columns everywhere.
      bool bShowValues = Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowValues", ""));
      if (bShowValues)
      {
        functionReturnValue.goAddItem("100", "Einzelbetrag", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
        functionReturnValue.goAddItem("100", "Gesamtbetrag", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
      }

      //Zur Übersetzung vorsehen
      functionReturnValue.gbTranslateDescriptions(oClientInfo, "", "*");

      return functionReturnValue;
    }

    /// <summary>
    /// Returns one page of summed time rows. The SELECT list, FROM list, condition and GROUP BY
    /// list are built as strings, and the page is fetched through grsGetDBRecordsetPage using the
    /// page size from the reporting settings. When chkShowValues is set, each fetched row's Price
    /// and PriceSum are filled in afterwards.
    /// </summary>
    public dorrador.Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
    {
      dorrador.Sys.Data.Recordset functionReturnValue = null;


      string sClause = "";
      int lPageSize = 0;
      int lOrder = 0;
      int lGroup = 0;
      string sTables = null;
      string sFields = null;
      string sGroupFields = "";


      dorrador.FrontendSystem.Calendar.Day oDay = new FrontendSystem.Calendar.Day();
      string sGroupFields2 = "";

      //Seitengrösse ermitteln
      lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

      //Bestimmen der Gruppierung
      lGroup = Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboGroup", "")); //Gruppierung

      //Bestimmen der Sortierung
      lOrder = Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder", "")); //Sortierung

      //Alle benötigten Datenfelder zusammentragen
      sFields = "";
      // Every non-aggregated column here must also appear in sGroupFields2 below, because the
      // query groups by that list and SUM(Amount) is the only aggregate. The CASE column shows X
      // for rows whose activity setting has Calculation -1 and an empty string otherwise, which
      // includes rows with no matching activity setting.
      sFields = sFields +
                  " tdHiringTimes.TimeTypeID as ENTITYHiringTimeTypes, " +
                  "TimeTypeShort," +
                  "TimeTypeDesc," +
                  "tdProjectActivities.ProjectActivityDesc, " +
                  "CASE WHEN tdHiringTimeTypeActivities.Calculation=-1 THEN 'X' ELSE '' END," +
                  "SUM(Amount) as WorkingTimeSum";

      //Alle benötigten Tabellen zusammentragen
      sTables = "";
      // This FROM list is written out here instead of coming from msGetTables. It joins
      // tdProjectActivities through tdHiringTimeTypeActivities.ActivityID and has no tdDivisions
      // join. tdResources must stay joined because msGetClause may filter on
      // tdResources.DivisionID.
      sTables = sTables +
                  "  tdHiringTimes " +
                  "LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID" +
                  "  LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID" +
                  "  LEFT JOIN tdProjectActivities ON tdProjectActivities.ProjectActivityID=tdHiringTimeTypeActivities.ActivityID " +
                  "  LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID " +
                  "  ";

      //SQL für Grösse der Seite erstellen
      sClause = msGetClause(oClientInfo, sParams);

      //Gruppieren
      switch (lGroup)
      {
        // sGroupFields is ResourceID for resource grouping and TimeTypeDesc for time type
        // grouping, and it is handed to the paging call after the GROUP BY list. For cboGroup
        // values other than 0 and 1, both this and the GROUP BY list stay empty.
        case 1:
          sGroupFields = "tdHiringTimes.ResourceID";
          break;
        case 0:
          sGroupFields = "tdHiringTimeTypes.TimeTypeDesc";
          break;
      }

      //Alle benötigten Gruppierungsfelder zusammentragen
      switch (lGroup)
      {
        // RptGroupValue carries the grouping key on each row. For cboGroup 0 it is TimeTypeID,
        // which gsGetRptInfoString and moGetRptGrpFooters then treat as a time type key.
        case 0:
          sFields += ", tdHiringTimes.TimeTypeID as RptGroupValue ";
          sGroupFields2 = " tdHiringTimes.TimeTypeID, TimeTypeShort, TimeTypeDesc, tdProjectActivities.ProjectActivityDesc, tdHiringTimeTypeActivities.Calculation";
          break;
        // For resource grouping, ResourceID is added to both the select and group lists, so the
        // same time type and activity can appear once per resource.
        case 1:
          sFields += " ,tdHiringTimes.ResourceID as RptGroupValue ";
          sGroupFields2 = " tdHiringTimes.TimeTypeID, TimeTypeShort, TimeTypeDesc, tdProjectActivities.ProjectActivityDesc,  tdHiringTimeTypeActivities.Calculation, tdHiringTimes.ResourceID";
          break;
      }

      //check chkShowValues
      bool bShowValues = Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowValues", ""));
      if (bShowValues)
      {
        // Price and PriceSum are empty placeholder columns, so the recordset has fields to write
        // the computed amounts into after the fetch. The remaining columns feed the price lookup
        // and are also added to the GROUP BY list, which splits the sums further, for example into
        // one row per working date and record.
        sFields += ", '' AS Price, '' AS PriceSum";
        sFields += ", tdHiringTimeTypeActivities.Calculation";
        sFields += ", tdHiringTimes.EntityID, tdHiringTimes.RecordID, tdHiringTimeTypes.ProductID, tdProducts.BaseDecimals, tdProducts.ProductGroup, tdProducts.BaseUnit, tdHiringTimes.WorkingDate, tdHirings.Division";
        // tdProducts and tdHirings are joined only in this mode, because only the price columns
        // read from them.
        sTables += " LEFT JOIN tdProducts ON tdProducts.ProductID = tdHiringTimeTypes.ProductID " +
                        " LEFT JOIN tdHirings ON tdHiringTimes.HiringID = tdHirings.HiringID ";

        sGroupFields2 += ", tdHiringTimes.EntityID, RecordID, tdHiringTimeTypes.ProductID, BaseDecimals, ProductGroup, BaseUnit, WorkingDate, tdHirings.Division";
      }

      //Hole Daten für aktuelle Seite
      functionReturnValue = Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroupFields2, sGroupFields, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);


      //Rechne Preis kalkuliert
      if (bShowValues)
      {
        // Walks every row of the fetched page. The loop ends with the cursor at EOF, and the
        // recordset is returned in that position.
        while (!functionReturnValue.EOF)
        {
          // Only rows whose activity setting has Calculation -1 get a price; every other row has
          // both price fields set to empty text.
          if (functionReturnValue.get_Item("Calculation").lValue == -1)        //nur wenn verrechenbar
          {
            //hole zusätzliche Informationen
            int lProjectID = 0;
            int lDivision = 0;
            string sCurrency = "";
            // lCustomerID and lProjectID stay 0 and sCurrency stays empty when EntityID is none of
            // the three values tested below, and the price lookup is still called with those
            // values.
            int lCustomerID = 0;



            //Get Currency
            if (functionReturnValue.get_Item("EntityID").lValue == 1100)        //Kunde
            {
              // For EntityID 1100 the RecordID itself is the customer key, and the currency is
              // read from that customer.
              lCustomerID = functionReturnValue.get_Item("RecordID").lValue;
              sCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // For EntityID 3100 the RecordID is an OrderID. The customer is read from
            // tdSalesOrders first, defaulting to 0, and its currency from tdCustomers, so two
            // lookups run for each such row.
            if (functionReturnValue.get_Item("EntityID").lValue == 3100)        //Auftrag
            {
              lCustomerID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + functionReturnValue.get_Item("RecordID").lValue.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
              sCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // For EntityID 6100 the RecordID is a ProjectID. The currency comes from the project's
            // customer through a join, and lProjectID goes to the price lookup while lCustomerID
            // stays 0.
            if (functionReturnValue.get_Item("EntityID").lValue == 6100)        //Projekt
            {
              lProjectID = functionReturnValue.get_Item("RecordID").lValue;
              sCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdProjects LEFT JOIN tdCustomers ON tdProjects.CustomerID = tdCustomers.CustomerID", "ProjectID=" + lProjectID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            //Get Product for calculation
            int lProductID;
            // Product, division, base decimals and working date come from the extra columns
            // selected under chkShowValues, so those columns must stay in both the SELECT and
            // GROUP BY lists.
            lProductID = functionReturnValue.get_Item("ProductID").lValue;
            lDivision = functionReturnValue.get_Item("Division").lValue;
            int lBaseDecimals;
            lBaseDecimals = functionReturnValue.get_Item("BaseDecimals").lValue;
            string sBaseUnit;
            sBaseUnit = functionReturnValue.get_Item("BaseUnit").sValue;
            DateTime PriceDate;
            // The row's working date becomes the price date; because WorkingDate is a grouping
            // column, each row carries a single date.
            PriceDate = Sys.Tools.DataTypeFunctions.gdtCalcDate(functionReturnValue.get_Item("WorkingDate").sValue);


            string sPriceSingle;
            string sSalePriceSum;

            // The unit price is looked up for a quantity of 1 and formatted with the F format
            // string, which is fixed-point with the culture's default decimal digits.
            // lBaseDecimals is passed by reference, so this call may change it before the second
            // lookup below uses it.
            sPriceSingle = Sys.Tools.DataTypeFunctions.gcCCur(TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, lProductID, 1, sCurrency, false, PriceDate, 1000, ref lBaseDecimals, lProjectID, lDivision, 0, "", -1)).ToString("F");
            // The line total multiplies WorkingTimeSum by the price looked up for that same
            // quantity, so any quantity-dependent price applies. For example, 3.5 hours at a price
            // of 80 gives 280 before formatting.
            sSalePriceSum = Sys.Tools.DataTypeFunctions.gcCCur(functionReturnValue.get_Item("WorkingTimeSum").cValue * TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, lProductID, functionReturnValue.get_Item("WorkingTimeSum").cValue, sCurrency, false, PriceDate, 1000, ref lBaseDecimals, lProjectID, lDivision, 0, "", -1)).ToString("F");
            // The computed strings are written into the placeholder columns of the current row.
            functionReturnValue.get_Item("Price").Value = sPriceSingle;
            functionReturnValue.get_Item("PriceSum").Value = sSalePriceSum;
          }
          else
          {
            // Non-chargeable rows get empty text, so their amount columns print blank.
            functionReturnValue.get_Item("Price").Value = "";
            functionReturnValue.get_Item("PriceSum").Value = "";
          }

          //Nächster Satz
          functionReturnValue.MoveNext();
        }
      }

      return functionReturnValue;
    }

    /// <summary>
    /// The report footer is produced by moGetRptFooters.
    /// </summary>
    public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    {
      dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter functionReturnValue = null;

      //Fusszeile ermitteln
      functionReturnValue = moGetRptFooters(oClientInfo, sParams);

      return functionReturnValue;
    }

    #endregion

    /// <summary>
    /// The group footer is produced by moGetRptGrpFooters for the group key it is given.
    /// </summary>
    public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter functionReturnValue = null;

      //Gruppenfusszeile ermitteln
      functionReturnValue = moGetRptGrpFooters(oClientInfo, sParams, vntGroupValue);

      return functionReturnValue;
    }

    /// <summary>
    /// Builds the footer for one group. It reruns a grouped query restricted to the group's key,
    /// then totals all hours and the chargeable hours in two passes over the same recordset. With
    /// chkShowValues set, a third pass sums the computed line amounts.
    /// </summary>
    private dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter moGetRptGrpFooters(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      //Gruppenfussbereich

      dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter functionReturnValue = null;

      dorrador.Sys.Data.Recordset rsClient = default;
      string sField;
      string sClause;
      string sTables;
      // The GROUP BY list follows the body's time type grouping, one row per time type, activity
      // and Calculation value, so each row holds a single Calc value.
      string sGroupFields = " tdHiringTimes.TimeTypeID, TimeTypeShort, TimeTypeDesc, tdProjectActivities.ProjectActivityDesc, tdHiringTimeTypeActivities.Calculation";
      decimal cTotalSum;
      decimal cSum;

      // Calc is an alias of Calculation that the chargeable-hours pass reads; with chkShowValues
      // set, the column is also selected under its own name for the price pass.
      sField = "SUM(tdHiringTimes.Amount) AS AmountSum,tdHiringTimeTypeActivities.Calculation AS Calc";

      sClause = msGetClause(oClientInfo, sParams);

      bool bShowValues = Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowValues", ""));
      if (bShowValues)
      {
        // The extra columns follow those of the body, so the price pass below can read product,
        // entity and date on each row.
        sField += ", '' AS Price, '' AS PriceSum";
        sField += ", SUM(Amount) as WorkingTimeSum, tdHiringTimeTypeActivities.Calculation";
        sField += ", tdHiringTimes.EntityID, tdHiringTimes.RecordID, tdHiringTimeTypes.ProductID, tdProducts.BaseDecimals, tdProducts.ProductGroup, tdProducts.BaseUnit, tdHiringTimes.WorkingDate, tdHirings.Division";


        sGroupFields += ", tdHiringTimes.EntityID, RecordID, tdHiringTimeTypes.ProductID, BaseDecimals, ProductGroup, BaseUnit, WorkingDate, tdHirings.Division";
      }

      //Einschränkung der Liste nach Gruppenbedingung       
      object lGroup = Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboGroup", ""));     //Gruppierung
      // With resource grouping, a group key of -1 is treated as no resource and matched with IS
      // NULL; any other key is converted to an integer and compared. For example, vntGroupValue 17
      // appends AND tdHiringTimes.ResourceID=17. Any other cboGroup value restricts by TimeTypeID
      // instead.
      if (Sys.Tools.DataTypeFunctions.glCInt(lGroup) == 1)
      {
        //Gruppierung nach Mitarbeiter
        if (Sys.Tools.DataTypeFunctions.glCInt(vntGroupValue) == -1) //kein Mitarbeiter
        {
          sClause = sClause + " AND tdHiringTimes.ResourceID IS NULL";
        }
        else
        {
          sClause = sClause + " AND tdHiringTimes.ResourceID=" + Sys.Tools.DataTypeFunctions.glCInt(vntGroupValue).ToString();
        }
      }
      else
      {
        //Gruppierung nach Zeittyp
        sClause = sClause + " AND tdHiringTimes.TimeTypeID=" + Sys.Tools.DataTypeFunctions.glCInt(vntGroupValue).ToString();
      }
      // Tables come from msGetTables, which adds tdProducts and tdHirings under the same
      // chkShowValues flag that added their columns above.
      sTables = msGetTables(oClientInfo, sParams);

      // GROUP BY is appended to the condition text here rather than passed as a separate argument.
      rsClient = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sField, sTables, sClause + " GROUP BY " + sGroupFields, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);


      //Berechnen total der Zeit
      cTotalSum = 0;
      // The first pass sums the hours of every row in the group.
      while (!rsClient.EOF)
      {
        cTotalSum += rsClient.get_Item("AmountSum").cValue;
        rsClient.MoveNext();
      }

      //Berechnen verrechnete Zeit
      rsClient.MoveFirst();
      // The second pass starts again at the first row and adds only rows whose Calc reads as true.
      // For example, rows of 2, 3 and 1.5 hours where only the last is flagged give a total of
      // 6.50 and a chargeable sum of 1.50.
      cSum = 0;
      while (!rsClient.EOF)
      {
        if (rsClient.get_Item("Calc").bValue == true) cSum += rsClient.get_Item("AmountSum").cValue;
        rsClient.MoveNext();
      }

      //fertigstellen Hilfsobjekt

      functionReturnValue = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter();

      // Footer cells are added left to right: two empty cells, the translated label, the
      // chargeable sum and the total. Both sums use the #0.00 format, so zero prints as 0.00.
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, ""), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, ""), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summen(abrechnungsfähig / ges.)"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(cSum.ToString("#0.00"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
      functionReturnValue.gAddItem(cTotalSum.ToString("#0.00"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
      decimal cTotalSum1;
      // cTotalSum1 accumulates the money total across chargeable rows and stays 0 when
      // chkShowValues is off.
      cTotalSum1 = 0;
      // check chkShowValues
      if (bShowValues)
      {
        // An empty cell is added before the money total cell.
        functionReturnValue.gAddItem("", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
        // recordset an start
        rsClient.MoveFirst();

        while (!rsClient.EOF)
        {
          // The chargeable test matches the body: only rows with Calculation -1 add to the money
          // total, and the rest are skipped.
          if (rsClient.get_Item("Calculation").lValue == -1)        //nur wenn verrechenbar
          {
            //hole zusätzliche Informationen
            int iOrderID = 0;
            int iProjectID = 0;
            int iDivision = 0;
            // iOrderID receives the customer key in both the 1100 and 3100 branches and is passed
            // in the same argument position that grsGetRptBody uses for lCustomerID.
            string iSalesCurrency = "";

            //Get Currency
            if (rsClient.get_Item("EntityID").lValue == 1100)        //Kunde
            {
              iOrderID = rsClient.get_Item("RecordID").lValue;
              iSalesCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + iOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            if (rsClient.get_Item("EntityID").lValue == 3100)        //Auftrag
            {
              iOrderID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + rsClient.get_Item("RecordID").lValue.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
              iSalesCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + iOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            if (rsClient.get_Item("EntityID").lValue == 6100)        //Projekt
            {
              iProjectID = rsClient.get_Item("RecordID").lValue;
              iSalesCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdProjects LEFT JOIN tdCustomers ON tdProjects.CustomerID = tdCustomers.CustomerID", "ProjectID=" + iProjectID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            //Get Product for calculation
            int iProductID;
            iProductID = rsClient.get_Item("ProductID").lValue;
            iDivision = rsClient.get_Item("Division").lValue;
            int iBaseDecimals;
            iBaseDecimals = rsClient.get_Item("BaseDecimals").lValue;
            string sBaseUnit;
            sBaseUnit = rsClient.get_Item("BaseUnit").sValue;
            DateTime PriceDate;
            PriceDate = Sys.Tools.DataTypeFunctions.gdtCalcDate(rsClient.get_Item("WorkingDate").sValue);
          
            // Adds WorkingTimeSum times the price looked up for that quantity, after gcCCur.
            // Unlike in the body, the amount is summed as a number and formatted only once after
            // the loop.
            cTotalSum1 = cTotalSum1 + Sys.Tools.DataTypeFunctions.gcCCur(rsClient.get_Item("WorkingTimeSum").cValue * TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(oClientInfo, iOrderID, iProductID, rsClient.get_Item("WorkingTimeSum").cValue, iSalesCurrency, false, PriceDate, 1000, ref iBaseDecimals, iProjectID, iDivision, 0, "", -1));


          
          }

          //Nächster Satz
          rsClient.MoveNext();

        }
        // The money total is formatted with #0.00, so 1234.5 becomes 1234.50.
        functionReturnValue.gAddItem(cTotalSum1.ToString("#0.00"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

      }

      return functionReturnValue;
    }

    /// <summary>
    /// Builds the report-wide footer from one query over the whole filtered set, with no group
    /// restriction.
    /// </summary>
    private dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter moGetRptFooters(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      //Fussbereich

      dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter functionReturnValue = null;

      dorrador.Sys.Data.Recordset rsClient = default;
      string sField;
      string sClause;
      // Without chkShowValues the group list stays empty, so the query returns a single row
      // holding the overall sum. With it set, rows are split by the price columns, and the loop
      // below adds them back up.
      string sGroupFields = "";
      decimal cTotalSum = 0;
      decimal cTotalSum1 = 0;

      sField = "SUM(tdHiringTimes.Amount) AS AmountSum";

      sClause = msGetClause(oClientInfo, sParams);

      bool bShowValues = Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowValues", ""));
      if (bShowValues)
      {
        sField += ", SUM(Amount) as WorkingTimeSum, tdHiringTimeTypeActivities.Calculation";
        sField += ", tdHiringTimes.EntityID, tdHiringTimes.RecordID, tdHiringTimeTypes.ProductID, tdProducts.BaseDecimals, tdProducts.ProductGroup, tdProducts.BaseUnit, tdHiringTimes.WorkingDate, tdHirings.Division";

        sGroupFields += "tdHiringTimeTypeActivities.Calculation, tdHiringTimes.EntityID, RecordID, tdHiringTimeTypes.ProductID, BaseDecimals, ProductGroup, BaseUnit, WorkingDate, tdHirings.Division";
      }

      // Here the group list is passed as its own argument, whereas the group footer appends GROUP
      // BY to the clause.
      rsClient = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sField, msGetTables(oClientInfo, sParams), sClause, sGroupFields, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

      //Berechnen total der Zeit
      while (!rsClient.EOF)
      {
        cTotalSum += rsClient.get_Item("AmountSum").cValue;
        rsClient.MoveNext();
      }

      //fertigstellen Hilfsobjekt
      functionReturnValue = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter();

      // Three empty cells come first, then the label and the total. The total uses #.00, so a
      // value below one prints without a leading zero; for example, 0.5 becomes .50.
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, ""), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, ""), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, ""), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
      functionReturnValue.gAddItem(cTotalSum.ToString("#.00"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

      //check chkShowValues
      if (bShowValues)
      {
        // recordset an start
        rsClient.MoveFirst();

        while (!rsClient.EOF)
        {
          // Uses the same chargeable filter and the same per-entity currency lookup as the body
          // and the group footer.
          if (rsClient.get_Item("Calculation").lValue == -1)        //nur wenn verrechenbar
          {
            //hole zusätzliche Informationen
            int lCustomerID = 0;
            int lProjectID = 0;
            int lDivision = 0;
            string sCurrency = "";

            //Get Currency
            if (rsClient.get_Item("EntityID").lValue == 1100)        //Kunde
            {
              lCustomerID = rsClient.get_Item("RecordID").lValue;
              sCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            if (rsClient.get_Item("EntityID").lValue == 3100)        //Auftrag
            {
              lCustomerID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + rsClient.get_Item("RecordID").lValue.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
              sCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            if (rsClient.get_Item("EntityID").lValue == 6100)        //Projekt
            {
              lProjectID = rsClient.get_Item("RecordID").lValue;
              sCurrency = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdProjects LEFT JOIN tdCustomers ON tdProjects.CustomerID = tdCustomers.CustomerID", "ProjectID=" + lProjectID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            //Get Product for calculation
            int lProductID;
            lProductID = rsClient.get_Item("ProductID").lValue;
            lDivision = rsClient.get_Item("Division").lValue;
            int lBaseDecimals;
            lBaseDecimals = rsClient.get_Item("BaseDecimals").lValue;
            string sBaseUnit;
            sBaseUnit = rsClient.get_Item("BaseUnit").sValue;
            DateTime PriceDate;
            PriceDate = Sys.Tools.DataTypeFunctions.gdtCalcDate(rsClient.get_Item("WorkingDate").sValue);

            // Amounts are summed as decimals and formatted once after the loop.
            cTotalSum1 = cTotalSum1 + Sys.Tools.DataTypeFunctions.gcCCur(rsClient.get_Item("WorkingTimeSum").cValue * TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, lProductID, rsClient.get_Item("WorkingTimeSum").cValue, sCurrency, false, PriceDate, 1000, ref lBaseDecimals, lProjectID, lDivision, 0, "", -1));
          }

          //Nächster Satz
          rsClient.MoveNext();
        }

        // A blank cell comes before the money total, as in the group footer.
        functionReturnValue.gAddItem("", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
        functionReturnValue.gAddItem(cTotalSum1.ToString("#0.00"), dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
      }

      return functionReturnValue;
    }

    /// <summary>
    /// Counts the rows the grouped query returns and turns that number into pages. The SELECT and
    /// GROUP BY lists repeat those of grsGetRptBody for the same cboGroup and chkShowValues values,
    /// since each grouped row is one report line; the count is taken over grouped rows, not over
    /// raw time entries.
    /// </summary>
    public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
    {
      int functionReturnValue = 0;

      int lOrder;
      int lItemsPerPage;
      int lGroup;
      int lRecords;

      string sTables = "";
      string sClause = "";
      string sGroupFields = "";
      string sBreak = "";
      string sField = "";

      lGroup = Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboGroup", ""));
      lOrder = Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder", ""));

      // A cboOrder of 1 or 2 picks a sort column; any other value leaves the sort empty.
      switch (lOrder)
      {
        case 1:
          sBreak = "tdHiringTimes.ResourceID";
          break;
        case 2:
          sBreak = "tdHiringTimeTypes.TimeTypeDesc";
          break;
      }

      sField = sField +
                  " tdHiringTimes.TimeTypeID as ENTITYHiringTimeTypes, " +
                  "TimeTypeShort," +
                  "TimeTypeDesc," +
                  "tdProjectActivities.ProjectActivityDesc, " +
                  "CASE WHEN tdHiringTimeTypeActivities.Calculation=-1 THEN 'X' ELSE '' END ," +
                  "SUM(Amount) as WorkingTimeSum ";



      //Alle benötigten Gruppierungsfelder zusammentragen
      switch (lGroup)
      {
        case 0:
          sField += ", tdHiringTimes.TimeTypeID as RptGroupValue ";
          sGroupFields = " tdHiringTimes.TimeTypeID, TimeTypeShort, TimeTypeDesc, tdProjectActivities.ProjectActivityDesc, tdHiringTimeTypeActivities.Calculation";
          break;
        case 1:
          sField += ", tdHiringTimes.ResourceID as RptGroupValue ";
          sGroupFields = " tdHiringTimes.TimeTypeID, TimeTypeShort, TimeTypeDesc, tdProjectActivities.ProjectActivityDesc,  tdHiringTimeTypeActivities.Calculation, tdHiringTimes.ResourceID";
          break;
      }


      //Rausfinden wieviele Datensätze dieses Filter ergiebt
      lItemsPerPage = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
      sTables = msGetTables(oClientInfo, sParams);
      sClause = msGetClause(oClientInfo, sParams);
     
      bool bShowValues = Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowValues", ""));
      if (bShowValues)
      {
        // The extra columns and group fields follow the body's chkShowValues pattern, because they
        // change how many grouped rows there are.
        sField += ", '' AS Price, '' AS PriceSum";

        sField =  sField + ", SUM(Amount) as WorkingTimeSum, tdHiringTimeTypeActivities.Calculation";

        sField += ", tdHiringTimes.EntityID, tdHiringTimes.RecordID, tdHiringTimeTypes.ProductID, tdProducts.BaseDecimals, tdProducts.ProductGroup, tdProducts.BaseUnit, tdHiringTimes.WorkingDate, tdHirings.Division";
        sGroupFields = sGroupFields + ", tdHiringTimes.EntityID, RecordID, tdHiringTimeTypes.ProductID, BaseDecimals, ProductGroup, BaseUnit, WorkingDate, tdHirings.Division";
      }

      dorrador.Sys.Data.Recordset rs;
      // Only RecordCount is used, and the recordset is closed right after it is read.
      rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sField, sTables, sClause, sGroupFields, sBreak, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
      lRecords = rs.RecordCount;
      rs.Close();

      //berechnen Seitenzahl
      if (lRecords > 0)
      {
        // Ceiling division: with 45 rows and 20 per page, (45 - 1) / 20 + 1 = 2 + 1 = 3 pages,
        // while 40 rows give 39 / 20 + 1 = 2. Requires a positive page size.
        functionReturnValue = (lRecords - 1) / lItemsPerPage + 1;
      }
      else
      {
        // No matching rows means 0 pages.
        functionReturnValue = 0;
      }

      return functionReturnValue;
    }

    /// <summary>
    /// Builds the WHERE condition shared by the body, the page count and both footers. Each filter
    /// is read from its XML node and ANDed in through gsClauseAnd only when present. Numeric IDs
    /// pass through glCInt so they enter the SQL as integers, and dates pass through gsDate2Sql.
    /// </summary>
    private string msGetClause(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      //Erstellt eine SQL Clausel für die Where-Bedingung.

      string functionReturnValue = default;
      string sClause;
      string sValue;
      string sName;

      //Wird bei Joins benötigt (siehe gsDataCondition)
      sClause = "tdHiringTimes.EntryID>0";

      //Periode/Datum von
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
      // Both date bounds are inclusive, and either one may be given alone.
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.WorkingDate>=" + Sys.Data.DataTools.gsDate2Sql((object)sValue));

      //Periode/Datum bis
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.WorkingDate<=" + Sys.Data.DataTools.gsDate2Sql((object)sValue));

      //Mitarbeiter
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtResourceID", "");
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.ResourceID=" + Sys.Tools.DataTypeFunctions.glCInt(sValue).ToString());

      //Status
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboStatus", "");
      // cboStatus 1 keeps entries whose IsCalculated is 0 or NULL, and 2 keeps those at -1; any
      // other value adds no condition.
      switch (sValue)
      {
        case "1":       //offen
          sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "ISNULL(tdHiringTimes.IsCalculated,0)=0");
          break;
        case "2":       //verrechnet
          sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "ISNULL(tdHiringTimes.IsCalculated,0)=-1");
          break;
      }

      //Berechung
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCalculate", "");
      // cboCalculate compares the LEFT JOINed activity setting. An entry with no matching
      // tdHiringTimeTypeActivities row has a NULL Calculation, which fails both comparisons in
      // SQL, so it drops out whether 1 or 2 is chosen.
      switch (sValue)
      {
        case "2":       //nicht verrechenbar
          sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "(tdHiringTimeTypeActivities.Calculation<>-1)");
          break;
        case "1":       //verrechenbar
          sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "(tdHiringTimeTypeActivities.Calculation=-1)");
          break;
      }

      //Zeittyp
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboTimeTypeID", "");
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.TimeTypeID=" + Sys.Tools.DataTypeFunctions.glCInt(sValue).ToString());

      //Bereich
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDivisionID", "");
      // The division filter depends on tdResources being joined in every FROM list that uses this
      // clause.
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdResources.DivisionID=" + Sys.Tools.DataTypeFunctions.glCInt(sValue).ToString());

      //Tätigkeit (ehemals Projektaktivität)
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtActivityID", "");
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.ActivityID=" + Sys.Tools.DataTypeFunctions.glCInt(sValue).ToString());

      //Kunde
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtCustomerID", "");
      // The customer and project filters each fix EntityID, to 1100 and to 6100, so giving both
      // together matches no entry.
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.EntityID=1100 AND tdHiringTimes.RecordID=" + Sys.Tools.DataTypeFunctions.glCInt(sValue).ToString());

      //Projekt
      sValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtProjectID", "");
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID=" + Sys.Tools.DataTypeFunctions.glCInt(sValue).ToString());




      //Mandantensicht
      sValue = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Resources", "");
      // The permission clause for Resources is added after all user filters and before handlers
      // see the clause.
      if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue)) sClause = Sys.Data.DataTools.gsClauseAnd(sClause, sValue);

      //Cleint modify Clause
      dorrador.Sys.Tools.DynamicObject oContext = new dorrador.Sys.Tools.DynamicObject();

      // The parameters and the finished clause go into a context object that is passed to handlers
      // of the ReportClause event for the report named in the Report node.
      oContext.set_Prop("Params", sParams);
      oContext.set_Prop("Clause", sClause);

      //Kontext erstellen und weitergeben.

      sName = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "Report", "");
      // The event is raised only after every filter and the permission clause are in place, so
      // handlers see the complete condition and may rewrite it.
      dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sName, "", oContext);
      // Whatever the context holds under Clause after the event replaces the locally built text,
      // and that value is what every query uses.
      sClause = oContext.get_sProp("Clause", "");

      //Rückgabe
      functionReturnValue = sClause;

      return functionReturnValue;
    }

    /// <summary>
    /// Returns the FROM list for the page count and footer queries. tdHiringTimeTypeActivities is
    /// matched on both TimeTypeID and ActivityID, so an entry joins only the setting for its own
    /// time type and activity pair.
    /// </summary>
    private string msGetTables(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      string sTables = "tdHiringTimes LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID LEFT JOIN tdDivisions ON tdResources.DivisionID=tdDivisions.DivisionID LEFT JOIN tdProjectActivities ON tdHiringTimes.ActivityID=tdProjectActivities.ProjectActivityID LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID ";
      bool bShowValues = Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowValues", ""));
      // tdProducts and tdHirings are appended only under chkShowValues, the same flag that adds
      // their columns to the select lists. The leading and trailing spaces keep the joins
      // separated when the strings are concatenated.
      if (bShowValues)
      {
        sTables = sTables + "LEFT JOIN tdProducts ON tdProducts.ProductID = tdHiringTimeTypes.ProductID " +
                        " LEFT JOIN tdHirings ON tdHiringTimes.HiringID = tdHirings.HiringID ";
        
      }
      return sTables;
    }
  }
}
