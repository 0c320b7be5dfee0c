/*
 * Builds a paged report of assets that belong to virtual asset pools, with one group per pool and
 * each member showing its purchase price, depreciation (AfA) sum and book value. glGetRptPageCount
 * must run first on the same instance, because it stores the page size that grsGetRptBody later
 * passes to the paging query. The page count and grsGetRptBody both filter tdAssets through
 * msGetClause, so counted and fetched rows match. Each body row then has its price and AfA
 * placeholders filled by per-asset lookups in tdAssetBookings. The group footer and group header
 * take the group value as an asset ID and show that asset's own row and description.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Assets
{
  public class AssetPools : IRptInterface
  {
    /// <summary>
    /// Page size for grsGetRptBody; it is set only in glGetRptPageCount.
    /// </summary>
    private int mlPageSize;

    /// <summary>Seitenanzahl des Reports.</summary>
    /// <param name="oClientInfo">Aktive clsClientInfo Instanz mit den Firmendaten mit SQL-Verbindung der Firma.</param>
    //===============================================================
    public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
    //===============================================================
    {
      // Stored in the field so that the later body calls page with the same size used to compute
      // the page count.
      mlPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

      int lCount = 0;
      lCount = DataMethods.glGetDBCount(oClientInfo, "tdAssets", msGetClause(oClientInfo, sParams));

      // Ceiling division, e.g. 45 matching assets at page size 20 give 44 / 20 + 1 = 3 pages, and
      // exactly 40 give 39 / 20 + 1 = 2. Zero matches return zero pages.
      if (lCount > 0)
        return (lCount - 1) / mlPageSize + 1;
      else
        return 0;
          
    }

    /// <summary>Footer des Reports (mit eventuellen Gesamt-Summen)</summary>
    //===============================================================
    public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    //===============================================================
    {
      // This report has no overall footer.
      return null;
    }

    /// <summary>Footer der Gruppe.</summary>
    //===============================================================
    public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
    //===============================================================
    {
      // AfASum is selected as an empty placeholder column so it can be filled with the computed
      // depreciation below.
      string sClause = "AssetNumber, AssetDesc, PurchaseDate, PurchasePrice, '' AS AfASum, CurrentValue";
      Recordset rsAssets = DataMethods.grsGetDBRecordset(oClientInfo,
                                                        sClause,
                                                        "tdAssets",
                                                        "AssetID=" + DataTypeFunctions.glCInt(vntGroupValue),
                                                        "");

      var oRptFooter = new clsRptFooter();

      // If no asset matches the group value, the footer is returned with no items.
      if (!rsAssets.EOF)
      {
        oRptFooter.gAddItem(rsAssets["AssetNumber"].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
        oRptFooter.gAddItem(rsAssets["AssetDesc"].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
        oRptFooter.gAddItem(rsAssets["PurchaseDate"].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
        oRptFooter.gAddItem(Currencies.gsCurrUnitInternal(oClientInfo), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
        oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(rsAssets["PurchasePrice"].sValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
        // Overwrites the placeholder with the decimal AfA sum and reads it back as a decimal for
        // formatting.
        rsAssets["AfASum"].Value = mcGetAfASum(oClientInfo, DataTypeFunctions.glCInt(vntGroupValue));
        oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(rsAssets["AfASum"].cValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
        oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(rsAssets["CurrentValue"].sValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
      }

      return oRptFooter;
    }

    /// <summary>Header des Reports.</summary>
    //===============================================================
    public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
    //===============================================================
    {
      // Seven columns, in the same order as the seven footer items and the visible body columns.
      var oHeaders = new clsRptHeader();
      oHeaders.gAddItem("100", "Anlagennummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("*", "Anlagenbeschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("100", "Anschaffungsdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("100", "Anschaffungspreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
      oHeaders.gAddItem("100", "AfA", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
      oHeaders.gAddItem("100", "Buchwert", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);

      oHeaders.gbTranslateDescriptions(oClientInfo, "");

      return oHeaders;
    }

    /// <summary>DATENBEREICH des Reports.</summary>
    //===============================================================
    public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
    //===============================================================
    {
      // The pool ID is exposed as the group column, and AssetID is carried along so the loop can
      // look up bookings per row. AfASum and UnitInternal are empty placeholders filled in the
      // loop.
      string sClause = "AssetIDVirtualPool AS RptGroupPosition, AssetID AS hiddenAssetID, AssetNumber,AssetDesc, PurchaseDate, '' AS UnitInternal, PurchasePrice, '' AS AfASum, CurrentValue ";
      string sWhere = msGetClause(oClientInfo, sParams);

      // Ordered by pool first so that each pool's members stay together across pages, then by
      // purchase date within a pool.
      var rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, mlPageSize, sClause, "tdAssets", sWhere, "", "AssetIDVirtualPool,PurchaseDate", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (!rs.EOF)
      {
        // The currency unit is the same for every row, so it is fetched once outside the loop.
        string unit = Currencies.gsCurrUnitInternal(oClientInfo);

        while (!rs.EOF)
        {
          // Each row costs two extra queries: one for the accrual net amount, stored as a
          // formatted string, and one for the transfer-retirement price.
          rs["AfASum"].Value = DataTypeFunctions.gsFormatNumber(mcGetAfASum(oClientInfo, rs["hiddenAssetID"].lValue), 2);
          // The selected PurchasePrice is replaced by the member's net transfer-retirement booking
          // amount.
          rs["PurchasePrice"].Value = mcGetPoolMemberPurchasePrice(oClientInfo, rs["hiddenAssetID"].lValue);
          rs["UnitInternal"].Value = unit;
          rs.MoveNext();
        }
      }

      return rs;
    }

    /// <summary>nur für Spalten mit dem Schlüsselwort @Info1-5 in goGetRptHeader !</summary>
    //===============================================================
    public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
    //===============================================================
    {
      // No caption columns are used.
      return string.Empty;
    }

    /// <summary>Texte in Überschrift, Info-Feld.</summary>
    //===============================================================
    public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
    //===============================================================
    {
      switch (nInfoString)
      {
        case PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
          // The group value is read from the parameters as an asset ID, and the header shows that
          // asset's description.
          string sValue1 = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue");
          return DataMethods.gsGetDBValue(oClientInfo, "AssetDesc", "tdAssets", "AssetID=" + DataTypeFunctions.glCInt(sValue1));

        case PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
          return dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");

        default:
          return string.Empty;
      }
    }

    /// <summary>'tdAssets'</summary>
    //===============================================================
    private string msGetClause(ClientInfo oClientInfo, string sParams)
    //===============================================================
    {
      // Builds the shared filter on tdAssets from the XML parameters. Every condition is appended
      // with gsClauseAnd.
      string sWhere = string.Empty;

      if (XmlFunctions.gsGetXMLText(sParams, "txtAsset") != string.Empty)
      {
        int lAssetID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAsset"));
        if (lAssetID != 0)
        {
          int lPoolID;
          // If the chosen asset is itself a pool (IsVirtualPool = -1), its own ID is used.
          // Otherwise the lookup uses the ID of the pool it belongs to. Either way, the report
          // lists all members of that pool.
          if (DataMethods.glGetDBValue(oClientInfo, "IsVirtualPool", "tdAssets", "AssetID=" + lAssetID) == -1)
            lPoolID = lAssetID;
          else
            lPoolID = DataMethods.glGetDBValue(oClientInfo, "AssetIDVirtualPool", "tdAssets", "AssetID=" + lAssetID);

          sWhere = DataTools.gsClauseAnd(sWhere, "AssetIDVirtualPool=" + lPoolID);
        }
      }

      if (DataTypeFunctions.gbDate(XmlFunctions.gsGetXMLText(sParams, "txtPurchaseDateFrom")))
        sWhere = DataTools.gsClauseAnd(sWhere, "PurchaseDate>=" + DataTools.gsDate2Sql(XmlFunctions.gsGetXMLText(sParams, "txtPurchaseDateFrom")));

      // One day is added and a strict less-than is used, so bookings made at any time on the "to"
      // date are still included.
      if (DataTypeFunctions.gbDate(XmlFunctions.gsGetXMLText(sParams, "txtPurchaseDateTo")))
        sWhere = DataTools.gsClauseAnd(sWhere, "PurchaseDate<" + DataTools.gsDate2Sql(DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtPurchaseDateTo")).AddDays(1)));

      // These two conditions are always added: they keep only assets assigned to a pool and
      // exclude the pool records themselves.
      sWhere = DataTools.gsClauseAnd(sWhere, "AssetIDVirtualPool<>0");
      sWhere = DataTools.gsClauseAnd(sWhere, "IsVirtualPool=0");

      //Mandanten-Objekt
      if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
        sWhere = DataTools.gsClauseAnd(sWhere, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

      return sWhere;
		}

    //===============================================================
    private decimal mcGetAfASum(ClientInfo oClientInfo, int lAssetID)
    //===============================================================
    {
      // Net amount (booking minus tax) of the asset's accrual-type booking, as returned by
      // gcGetDBValue for this condition.
      string sWhere = "AssetID=" + lAssetID;
      sWhere = DataTools.gsClauseAnd(sWhere, "BookingType=" + (int)dorrador.TalsaLor.Accounting.Assets.wfEnumAssetBookingType.wfBookingTypeAccrual);
      return DataMethods.gcGetDBValue(oClientInfo, "(BookingAmountInternal-TaxAmountInternal)", "tdAssetBookings", sWhere);
    }

    //===============================================================
    private decimal mcGetPoolMemberPurchasePrice(ClientInfo oClientInfo, int lAssetID)
    //===============================================================
    {
      // Net amount of the asset's transfer-retirement booking. This is used as the member's
      // purchase price in the body.
      string sWhere = "AssetID=" + lAssetID;
      sWhere = DataTools.gsClauseAnd(sWhere, "BookingType=" + (int)dorrador.TalsaLor.Accounting.Assets.wfEnumAssetBookingType.wfBookingTypeTransferRetirement);
      string retirementPrefix = GeneralProperties.gsGetGeneralProperty(oClientInfo, "TransferRetirementDocumentNumberPrefix");
      // When the general property is set, only bookings whose document number starts with that
      // prefix are considered.
      if (!string.IsNullOrEmpty(retirementPrefix))
        sWhere = DataTools.gsClauseAnd(sWhere, "DocumentNumber like " + (retirementPrefix + "%").gs2Sql());
      return DataMethods.gcGetDBValue(oClientInfo, "(BookingAmountInternal-TaxAmountInternal)", "tdAssetBookings", sWhere);
    }
  }
}
