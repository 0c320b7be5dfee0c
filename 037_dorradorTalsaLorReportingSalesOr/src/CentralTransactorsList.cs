/*
 * Lists customers assigned to a central transactor, grouped by that transactor and fetched page by
 * page with the reporting page size. msGetClause builds one filter from the transactor and
 * customer ranges, the customer group option and the customer permission clause. The body and the
 * page count both apply that filter over the same three-table join, so their row counts match.
 * Each group header looks up the transactor named by the group value and can force a new page, and
 * the report has no footers.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
  public class CentralTransactorsList : wfIRptInterface.IRptInterface
  {
    public string gsGetRptCaption(Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      return (Sys.Main.Dictionary.gsTranslate(oClientInfo, "Zentralregulierer-Kundenliste"));
    }

    public string gsGetRptInfoString(Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
    {
      string sRet = "";
      if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
      {
        //wenn GROUP BY, dann Beschriftung setzen
        Sys.Data.Recordset rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "TransactorName,TransactorDesc", "tdCentralTransactors", "TransactorID=" + Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue").gs2Sql(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if ((rs.EOF == false))
        {
          string[] oColDesc = { "Zentralregulierer" };
          Sys.Main.Dictionary.gbTranslateArray(oClientInfo, ref oColDesc);
          // Builds the translated label, a colon, the transactor name, the
          // $entityCentralTransactors$ token as it stands, and the description.
          sRet = oColDesc[0] + ": " + rs.Fields[0].sValue + " $entityCentralTransactors$, " + rs.Fields[1].sValue;
          rs = null;
        }
        // The page break marker is added whenever chkNewPage is -1, even when no transactor row
        // was found and the header text is otherwise empty.
        if ((Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkNewPage") == ("-1")))
        {
          sRet = "$PageBreak$" + sRet;
        }
      }
      if ((sRet.bIsNotNullOrEmpty())) { return sRet; }
      else { return (""); }
    }

    public wfIRptInterface.clsRptHeader goGetRptHeader(Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      wfIRptInterface.clsRptHeader oReturn = new wfIRptInterface.clsRptHeader();
      // Six columns match CustomerNumber through PhoneNr; RptGroupValue and EntityCustomers are
      // selected without a heading.
      oReturn.gAddItem("100", "Kundennummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("100", "Strasse", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("100", "PLZ", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("100", "Ort", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("100", "Telefon", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gbTranslateDescriptions(oClientInfo, "", "*");
      return oReturn;
    }

    public Sys.Data.Recordset grsGetRptBody(Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
    {
      Sys.Data.Recordset rs;
      int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
      //Create Recordset
      string sSQL;
      string sClause;
      string sOrder;

      sSQL = "SELECT c.CentralTransactor AS RptGroupValue, c.CustomerID AS EntityCustomers"
        + ", c.CustomerNumber, ac.Matchcode, ac.Street, ac.PostalCode"
        + ", ac.City, ac.PhoneNr"
        + " FROM tdCustomers c "
        + " INNER JOIN tdAddresses ac ON ac.AddressID = c.AddressID INNER JOIN tdCentralTransactors ct ON c.CentralTransactor = ct.TransactorID";
      sClause = msGetClause(oClientInfo, sParams);
      if ((sClause.bIsNotNullOrEmpty())) { sSQL = sSQL + " WHERE " + sClause; }
      sOrder = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder");
      // The group value always sorts first so the customers of one transactor stay together, and
      // the comma and cboOrder are added only when a sort field was chosen. The resulting string
      // is never empty, so the check below always appends it.
      sClause = " ORDER BY RptGroupValue" + Sys.Tools.BasicFunctions.IIf(sOrder.bIsNotNullOrEmpty(), ", " + sOrder, "");
      if ((sClause.bIsNotNullOrEmpty())) { sSQL = sSQL + (sClause) ; }
      rs = Sys.Data.DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSQL);

      return rs;
    }

    public wfIRptInterface.clsRptFooter goGetRptFooter(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    {
      // Neither the report nor its groups get a footer.
      return null;
    }

    public wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      return null;
    }

    public int glGetRptPageCount(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
    {
      //# Ermitteln Datensätze
      int lEntries;
      int lPageSize;

      // Uses the same joins and filter as the body, so the page count agrees with what
      // grsGetRptBody returns.
      lEntries = Sys.Data.DataMethods.glGetDBCount(oClientInfo, " tdCustomers c "
        + " INNER JOIN tdAddresses ac ON ac.AddressID = c.AddressID INNER JOIN tdCentralTransactors ct ON c.CentralTransactor = ct.TransactorID", msGetClause(oClientInfo, sParams), "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (lEntries > 0)
      {
        //# Ermitteln Datensätze pro Seite und Seitenanzahl
        lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
        // For example, 101 customers at 50 per page give (100 / 50) + 1 = 3 pages.
        return ((lEntries - 1) / lPageSize + 1);
      }
      else
      {
        return 0;
      }
    }

    private string msGetClause(Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      string msClause = "";

      string sClause;
      string sClauseSub;
      string sCustGroup = "";

      //# Zentralregulierer
      sClause = "txtCentralTransactorFromExt:ct.TransactorName>='$1'; txtCentralTransactorToExt:ct.TransactorName<='$1'";
      msClause = msClause.gsClauseAnd(Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sClause, sParams));
      //# Kunde
      sClause = "txtCustomerFromExt:c.CustomerNumber>='$1';txtCustomerToExt:c.CustomerNumber<='$1';txtMatchcodeCustomerFrom:c.Matchcode>='$1';txtMatchcodeCustomerTo:c.Matchcode<='$1'";
      msClause = msClause.gsClauseAnd(Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sClause, sParams));
      //# Kundengruppe
      sCustGroup = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup");
      if ((sCustGroup.bIsNotNullOrEmpty()))
      {
        // Without chkSubCustomerGroups only the exact group matches. With it, the group's
        // CustomerGroupTree value T selects every group whose tree begins with T, the group itself
        // included, and an empty tree falls back to the exact match.
        if ((Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubCustomerGroups").bIsNullOrEmpty()))
          { msClause = msClause.gsClauseAnd("CustomerGroup="+sCustGroup.gs2Sql()); }
        else
        {
          sClauseSub = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustGroup.gs2Sql(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if ((sClauseSub.bIsNotNullOrEmpty()))
            { msClause = msClause.gsClauseAnd("CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sClauseSub+"%").gs2Sql() + ")"); }
          else
            { msClause = msClause.gsClauseAnd("CustomerGroup=" + sCustGroup.gs2Sql()); }
        }
      }
      //# Berechtigung
      string oPermission = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
      if ((oPermission.bIsNotNullOrEmpty()))
      {
        // Any tdCustomers. prefix in the permission clause is rewritten to the alias c that the
        // body and count queries use.
        oPermission = oPermission.Replace("tdCustomers.", "c.");
        msClause = msClause.gsClauseAnd(oPermission);
      }

      return msClause;
    }
  }
}
