/*
 * Lists asset bookings per general-ledger account, with group sums per account and a grand total.
 * msGetTables turns each asset booking into signed account lines: the debit side is positive, the
 * credit side is negated. msGetClause filters those lines, and the page count, body, group footer
 * and report footer all use the same tables and clause, so totals and rows agree. The body groups
 * on the account, and the group header resolves that account number to its description.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Assets
{
  public class AssetsByAccount : IRptInterface
  {
		#region IRptInterface Members

    //===============================================================
    public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
    //===============================================================
    {
      // Uses the same default page size as grsGetRptBody, so the page count matches the pages
      // actually fetched.
      int lPageSize = Settings.glGetPageSize(oClientInfo);
      int lRecordCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(oClientInfo, sParams));
      // Ceiling division, e.g. 41 lines at page size 20 give 40 / 20 + 1 = 3 pages. Zero lines
      // return zero pages.
      if (lRecordCount > 0)
        return (lRecordCount - 1) / lPageSize + 1;
      else
        return 0;
    }

    /// <summary>Footer des Reports (mit eventuellen Gesamt-Summen)</summary>
    //===============================================================
    public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    //===============================================================
    {
      var oRptFooter = new clsRptFooter();

      // Two empty cells and a label come before the currency and the sum, so the total lines up
      // under the last of the five header columns.
      oRptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem(Currencies.gsCurrUnitInternal(oClientInfo), PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

      string sWhere = msGetClause(oClientInfo, sParams);
      // Sums the signed amounts over every filtered line, not just the current page. Debits and
      // credits therefore offset each other.
      decimal cAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)", msGetTables(), sWhere);
      oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cAmount, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

      return oRptFooter;
    }

    /// <summary>Footer der Gruppe.</summary>
    //===============================================================
    public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
    //===============================================================
    {
      var oRptFooter = new clsRptFooter();

      oRptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem(Currencies.gsCurrUnitInternal(oClientInfo), PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

      string sWhere = msGetClause(oClientInfo, sParams);
      // msGetClause puts an account filter first, so a clause starting with "Account=" is already
      // limited to the group's account. Otherwise the group value is appended, e.g. group 4830
      // adds the condition Account=4830.
      if (!sWhere.StartsWith("Account="))
        sWhere = sWhere.gsClauseAnd("Account=") + DataTypeFunctions.glCInt(vntGroupValue);

      decimal cAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)", msGetTables(), sWhere);
      oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cAmount, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

      return oRptFooter;
    }

    /// <summary>Header des Reports.</summary>
    //===============================================================
    public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
    //===============================================================
    {
      var oHeaders = new clsRptHeader();

      oHeaders.gAddItem("150", "Buchungstyp", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("50", "Bewegungsdatum",  PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("100", "Anlagennummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("100", "Anlagenbeschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeaders.gAddItem("80","Betrag (Netto)", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

      oHeaders.gbTranslateDescriptions(oClientInfo, "");

      return oHeaders;
    }

    /// <summary>DATENBEREICH des Reports.</summary>
    //===============================================================
    public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
    //===============================================================
    {
      // Account is exposed as the group column. Ordering by account first keeps each account's
      // lines together across pages.
      string sClause = "Account AS RptGroupValue,bt.BookingText,PosDate,a.AssetNumber,a.AssetDesc,Amount";
      string sTables = msGetTables();
      string sWhere = msGetClause(oClientInfo, sParams);
      string sOrderBy = "Account,a.AssetNumber,PosDate";
      string sAddMembers = string.Empty;

      int pageSize = Settings.glGetPageSize(oClientInfo);
      var rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, pageSize, sClause, sTables, sWhere, sAddMembers, sOrderBy);
      return rs;
    }

    /// <summary>nur für Spalten mit dem Schlüsselwort @Info1-5 in goGetRptHeader !</summary>
    //===============================================================
    public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
    //===============================================================
    {
      return Dictionary.gsTranslate(oClientInfo, "AnBu nach Sachkonto");
    }

    /// <summary>Texte in Überschrift, Info-Feld.</summary>
    //===============================================================
    public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
    //===============================================================
    {
      switch (nInfoString)
      {
        case PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
          // The group value is parsed as an account number (0 if missing) and resolved to that
          // ledger account's description.
          int iImpersonalAccount = XmlFunctions.glGetXMLTextValue(sParams, "RptGroupValue", 0);
          return Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", iImpersonalAccount, 3);
          
        case PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
          return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");

        default:
          return string.Empty;
      }
    }

    #endregion

    //===============================================================
    private string msGetTables()
    //===============================================================
    {
      // Derived table t: each booking whose debit side is account type 1 with an account above 0
      // yields a line with a positive net amount on that account.
      var sbTables = new System.Text.StringBuilder("(select DebitAccount as Account,(BookingAmountInternal-TaxAmountInternal) as Amount,BookingType,PosDate,AssetID from");

      //getting booking amounts in debit column
      sbTables.Append(" tdAssetBookings where DebitAccountType=1 and DebitAccount>0");
      // UNION ALL keeps both sides, so a booking can yield two lines. For example, a net amount of
      // 100 on debit account A and credit account B gives (A, 100) and (B, -100).
      sbTables.Append(" union all ");

      //getting booking amounts in credit column and negate them
      sbTables.Append("select CreditAccount as Account,-(BookingAmountInternal-TaxAmountInternal) as Amount,BookingType,PosDate,AssetID from");
      // The credit-side lines are negated so that an account's sum is its debit minus its credit.
      sbTables.Append(" tdAssetBookings where CreditAccountType=1 and CreditAccount>0 ) t");
      // The join to tdAssets supplies the asset number, description and division, and the join to
      // the booking types supplies the booking text shown in the body.
      sbTables.Append(" INNER JOIN tdAssets a ON a.AssetID=t.AssetID");
      sbTables.Append(" INNER JOIN tdAssetBookingTypes bt ON t.BookingType=bt.TypeID");

      return sbTables.ToString();
    }

    //===============================================================
    private string msGetClause(ClientInfo oClientInfo, string sParams)
    //===============================================================
    {
      string sWhere = string.Empty;

      int ImpersonalAccount = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtImpersonalAccount"));
      if (ImpersonalAccount != 0)
      {
        // This is set first, as a bare assignment, so the clause begins with "Account=".
        // goGetRptGroupFooter relies on that prefix to detect an account filter.
        sWhere = "Account=" + ImpersonalAccount.ToString();
      }

      int AssetBookingTypeID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboAssetBookingTypeID"));
      if (AssetBookingTypeID != 0)
      {
        sWhere = DataTools.gsClauseAnd(sWhere, "t.BookingType=" + AssetBookingTypeID);
      }

      //Mandanten-Objekt
      if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
      {
        // The division is taken from the joined asset, and the filter is skipped when the
        // all-divisions checkbox parameter is non-empty.
        sWhere = DataTools.gsClauseAnd(sWhere, "a.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
      }

      return sWhere;
    }

  }
}
