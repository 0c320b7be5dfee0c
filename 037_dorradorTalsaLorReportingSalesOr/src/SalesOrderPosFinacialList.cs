/*
 * Builds a paged report of sales-order positions that carry revenue, grouped by one of six views
 * chosen with the cboReportView parameter: Order, CostCenter, CostObjective, TaxKey, Revenuecode
 * or Account. The same view key shapes the caption, the header columns, the body's select list and
 * its RptGroupValue column, the group header text, the group footer sum and the sort order, so
 * these pieces must change together. The body, the page count and the group footer all share
 * msTables and msGetClause, so rows, page totals and group sums cover the same positions. No state
 * is kept in fields; each method reads its settings again from the sParams XML.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;

using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    /// <summary>
    /// Report implementation behind IRptInterface; every method takes the same sParams string and
    /// derives its view from it, so calls need no particular order.
    /// </summary>
    public class SalesOrderPosFinacialList : IRptInterface
    {
        #region GetRptCaption

        /// <summary>
        /// Starts from the translated base title and appends a translated suffix for the selected
        /// view; an empty or unknown view key returns the base title alone.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRptName;

            // The view key is compared with exact, case-sensitive string equality here and in
            // every other method, so a different spelling falls through all branches.
            string sSelectedType = XmlFunctions.gsGetXMLText(sParams, "cboReportView", "");

            sRptName = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Rechnungszeilenübersicht");

            if(sSelectedType == "Order")
                sRptName = sRptName + " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nach Belegen");
            else if(sSelectedType == "CostCenter")
                sRptName = sRptName + " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nach Kostenstellen");
            else if (sSelectedType == "CostObjective")
                sRptName = sRptName + " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nach Kostenträger");
            else if (sSelectedType == "TaxKey")
                sRptName = sRptName + " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nach Steuerschlüssel");                
            else if (sSelectedType == "Revenuecode")
                sRptName = sRptName + " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nach Erlöscode");
            else if (sSelectedType == "Account")
                sRptName = sRptName + " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nach Sachkonto");           

            return sRptName;
        }

        #endregion

        #region GetRptInfoString

        /// <summary>
        /// Only the group header info string is produced; it turns the RptGroupValue of a group row
        /// into a readable label using the lookup table that fits the current view.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sName = "";
            string sRptGroupValue;
            Recordset rs;
            string sSelectedType;

            switch (nInfoString)
            {
                // RptGroupValue holds whatever the body selected as its RptGroupValue column for
                // this view: an order ID, cost center, cost objective, tax key, revenue code or
                // account ID.
                case PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
                    sRptGroupValue = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "");
                    sSelectedType = XmlFunctions.gsGetXMLText(sParams, "cboReportView", "");

                    if (sSelectedType == "Order")
                    {
                        // Checks the system catalog for a DebitorNumber column on tdCustomers;
                        // when it exists, the customer table is joined and DebitorNumber is
                        // preferred, falling back to the order's own CustomerNumber through ISNULL
                        // when it is NULL.
                        if (DataMethods.gbDBExists(oClientInfo, "syscolumns.name","sysobjects INNER JOIN syscolumns ON sysobjects.id = syscolumns.id"
                            , "sysobjects.name = 'tdCustomers' AND syscolumns.name = 'DebitorNumber'"))
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,ReferenceText,ISNULL(DebitorNumber, tdSalesOrders.CustomerNumber) AS CustomerNumber,Matchcode"
                                , "tdSalesOrders INNER JOIN tdCustomers ON tdSalesOrders.CustomerID = tdCustomers.CustomerID"
                                , "OrderID=" + DataTypeFunctions.glCInt(sRptGroupValue).ToString(), "", "");
                        else
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,ReferenceText,CustomerNumber,Matchcode"
                            , "tdSalesOrders", "OrderID=" + DataTypeFunctions.glCInt(sRptGroupValue).ToString(), "", "");

                        if (!rs.EOF)
                        {
                            // The label has the form "OrderNumber $entitySalesOrders$:
                            // ReferenceText - CustomerNumber (Matchcode)"; if no order row is
                            // found, sName stays empty.
                            sName = rs.get_Fields("OrderNumber").sValue + " $entitySalesOrders$: "
                                + rs.get_Fields("ReferenceText").sValue + " - " + rs.get_Fields("CustomerNumber").sValue + " (" + rs.get_Fields("Matchcode").sValue + ")";
                            rs = null;
                        }
                    }
                    else if (sSelectedType == "CostCenter")
                    {
                        // A value of 0 stands for positions without a cost center; the footer sums
                        // these together with NULL rows, and this branch gives that group its
                        // translated "without" label instead of a lookup.
                        if (DataTypeFunctions.glCInt(sRptGroupValue) != 0)
                        {
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenterNumber,CostCenterDesc"
                                , "tdCostCenter", "CostCenterID=" + DataTypeFunctions.glCInt(sRptGroupValue).ToString(), "", "");

                            if (!rs.EOF)
                            {
                                sName = rs.get_Fields("CostCenterNumber").sValue + ": "                                + rs.get_Fields("CostCenterDesc").sValue;
                                rs = null;
                            }
                        }
                        else
                            sName = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ohne Kostenstelle");
                    }
                    else if (sSelectedType == "CostObjective")
                    {
                        if (DataTypeFunctions.glCInt(sRptGroupValue) != 0)
                        {
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "CostObjectiveNumber,CostObjectiveDesc"
                                , "tdCostObjectives", "CostObjectiveID=" + DataTypeFunctions.glCInt(sRptGroupValue).ToString(), "", "");

                            if (!rs.EOF)
                            {
                                sName = rs.get_Fields("CostObjectiveNumber").sValue + ": "                                + rs.get_Fields("CostObjectiveDesc").sValue;
                                rs = null;
                            }
                        }
                        else
                            sName = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ohne Kostenträger");
                    }
                    else if (sSelectedType == "TaxKey")
                    {
                        // Tax key and revenue code groups are tested for an empty value instead of
                        // zero; a non-empty tax key is still converted to an integer before it
                        // goes into the filter.
                        if (sRptGroupValue.bIsNotNullOrEmpty())
                        {
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "TaxKeyDesc", "tdTaxKeys", "TaxKey=" + DataTypeFunctions.glCInt(sRptGroupValue).ToString(), "", "");

                            if (!rs.EOF)
                            {
                                sName = sRptGroupValue + ": " + rs.get_Fields("TaxKeyDesc").sValue;
                                rs = null;
                            }
                        }
                        else
                            sName = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ohne Steuerschlüssel");
                    }
                    else if (sSelectedType == "Revenuecode")
                    {
                        if (sRptGroupValue.bIsNotNullOrEmpty())
                        {
                            // Revenue codes are strings, so the value is quoted with gsStr2Sql
                            // instead of being converted to an integer as the other keys are.
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "RevenuecodeDesc", "tdRevenuecodesProd"
                                    , "Revenuecode=" + DataTools.gsStr2Sql(sRptGroupValue), "", "");

                            if (!rs.EOF)
                            {
                                sName = sRptGroupValue + ": " + rs.get_Fields("RevenuecodeDesc").sValue;
                                rs = null;
                            }
                        }
                        else
                            sName = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ohne Erlöscode");
                    } 
                    else if (sSelectedType == "Account")
                    {
                        // Same pattern as the cost center branch: a nonzero account ID is looked
                        // up in tdImpersonalAccounts and shown as "AccountNumber: AccountDesc".
                        if (DataTypeFunctions.glCInt(sRptGroupValue) != 0)
                        {
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "AccountNumber, AccountDesc", "tdImpersonalAccounts"
                                , "AccountID=" + DataTypeFunctions.glCInt(sRptGroupValue).ToString(), "", "");

                            if (!rs.EOF)
                            {
                                sName = rs.get_Fields("AccountNumber").sValue + ": "
                                    + rs.get_Fields("AccountDesc").sValue;
                                rs = null;
                            }
                        }
                        else
                            sName = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ohne Sachkonto");
                    }

                    // An empty string comes back when the lookup found no row or the view key
                    // matched no branch.
                    return sName;

                // Every other info string request returns an empty string.
                default:
                    return "";
            }
        }

        #endregion


        #region GetRptHeader

        /// <summary>
        /// Column list must match the body's select list and the footer's cell count one for one:
        /// the order column is left out in the Order view, and the dimension column that the report
        /// is grouped by is left out in that view.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader ohdr = new clsRptHeader();

            string sSelectedType = XmlFunctions.gsGetXMLText(sParams, "cboReportView", "");

            // In the Order view the order is already named in the group header, so the "Beleg"
            // column is dropped.
            if (sSelectedType != "Order")
                ohdr.gAddItem("100", "Beleg");
            ohdr.gAddItem("100", "Position");
            ohdr.gAddItem("60", "Artikel");
            ohdr.gAddItem("200", "Bezeichnung");
            ohdr.gAddItem("100", "Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            ohdr.gAddItem("60", "ME");
            ohdr.gAddItem("60", "Preis", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            ohdr.gAddItem("100", "Gesamtpreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            ohdr.gAddItem("40", "Wkz",  PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            ohdr.gAddItem("100", "Umsatz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            
            // Non-Order views show 10 fixed columns plus 4 of the 5 dimension columns, giving 14;
            // the Order view shows 9 plus all 5, also 14. An unknown view key shows all 15.
            if ( sSelectedType != "CostCenter")
                ohdr.gAddItem("60", "Kstelle");
            if (sSelectedType != "CostObjective")
                ohdr.gAddItem("60", "Kträger");
            if (sSelectedType != "TaxKey")
                ohdr.gAddItem("60", "StSchl.");
            if (sSelectedType != "Revenuecode")
                ohdr.gAddItem("60", "Erlöscode");
            if (sSelectedType != "Account")
                ohdr.gAddItem("60", "Sachkonto");            

            // Header captions are written in German and passed through translation for the
            // client's language in one step after all items are added.
            ohdr.gbTranslateDescriptions(oClientInfo, "", "*");

            return ohdr;
        }

        #endregion

        #region GetRptBody

        /// <summary>
        /// Returns one page of positions; the select list is assembled in the same order as the
        /// header columns, and RptGroupValue is appended last to carry the grouping key for the
        /// group header and footer.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sSelectedType = XmlFunctions.gsGetXMLText(sParams, "cboReportView", "");
            int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo); // definiert Anz.Datensätze Seite

            string sFields = "";
            // Each ID aliased as Entity… is placed directly before the number it belongs to (order
            // ID before OrderNumber, ProductID before ProductNumber).
            if (sSelectedType != "Order")
                sFields += "so.OrderID AS EntitySalesOrders, OrderNumber, ";
            // The turnover column multiplies InternalTurnover by the sign of the order type's
            // RevenueStat; because msGetClause excludes RevenueStat 0, the factor is 1 or -1, so
            // 100 on an order type with RevenueStat -2 shows as -100.
            sFields += "PosNumber, ProductID AS EntityProducts, ProductNumber, LTRIM(ISNULL(sop.Name1,'')+' '+ISNULL(sop.Name2,'')), Quantity, Unit, Price, PriceS+DiscountS As TotalPrice, so.CurrUnit, sop.InternalTurnover * SIGN(sot.RevenueStat), ";
            if (sSelectedType != "CostCenter")
                sFields += "cc.CostCenterNumber, ";
            if (sSelectedType != "CostObjective")
                sFields += "co.CostObjectiveNumber, ";
            if (sSelectedType != "TaxKey")
                sFields += "TaxKey, ";
            if (sSelectedType != "Revenuecode")
                sFields += "sop.Revenuecode, ";
            if (sSelectedType != "Account")
                sFields += "AccountNumber, ";

            // The grouping expression here must match the leading sort column in getOrder and the
            // restriction in goGetRptGroupFooter, or groups would split across rows or sums would
            // not match.
            if (sSelectedType == "Order")
                sFields += "so.OrderID AS RptGroupValue ";
            else if (sSelectedType == "CostCenter")
                sFields += "sop.CostCenter AS RptGroupValue ";
            else if (sSelectedType == "CostObjective")
                sFields += "sop.CostObjective AS RptGroupValue ";
            else if (sSelectedType == "TaxKey")
                sFields += "TaxKey AS RptGroupValue ";
            else if (sSelectedType == "Revenuecode")
                sFields += "sop.Revenuecode AS RptGroupValue ";
            else if (sSelectedType == "Account")
                sFields += "AccountID AS RptGroupValue ";

            // Tables and filter come from the same helpers used by glGetRptPageCount, so the page
            // numbers requested stay within the computed page count.
            string sTables = msTables(oClientInfo, sParams);
            string sFilter = msGetClause(oClientInfo, sParams);
            string sOrder = getOrder(oClientInfo, sParams);

            // The sort order is passed in so each page is cut from a stable sequence in which rows
            // of one group are next to each other.
            return DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sFilter, "", sOrder);
        }

        #endregion

        #region GetRptFooter

        /// <summary>
        /// No report-wide footer is built; only group footers carry totals, and sRepeatParam is
        /// left unchanged.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        #endregion

        #region GetRptPageCount

        /// <summary>
        /// Counts the matching positions with the body's tables and filter and converts the count
        /// to pages of the configured size.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sTables = msTables(oClientInfo, sParams);
            int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo); // definiert Anz.Datensätze Seite
            
            int no = DataMethods.glGetDBCount(oClientInfo, sTables, msGetClause(oClientInfo, sParams));

            // Ceiling division: 100 rows at page size 50 give (99 / 50) + 1 = 2 pages, 101 rows
            // give (100 / 50) + 1 = 3, and no rows give 0.
            if (no > 0)
                return ((no - 1) / lPageSize) + 1;
            else
                return 0;
        }
 
        #endregion

        #region GetRptGroupFooter

        /// <summary>
        /// Builds the sum row for one group: the body's filter is narrowed to the group value and
        /// the same signed turnover expression is summed, then placed under the turnover column.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter ohdr;
            string sSelectedType;
            decimal dValue;

            dValue = decimal.Zero;

            sSelectedType = XmlFunctions.gsGetXMLText(sParams, "cboReportView", "");

            ohdr = new clsRptFooter();

            string sClause = msGetClause(oClientInfo, sParams);
            string sTables = msTables(oClientInfo, sParams);
            // Same expression as the body's turnover column, so the footer equals the sum of that
            // column over the group's rows.
            string sField = "SUM(sop.InternalTurnover * SIGN(sot.RevenueStat))";

            if (sSelectedType == "Order")
            {
                // The group value is converted to an integer and rendered with ToString, so only a
                // number reaches the SQL text.
                sClause = sClause + " AND so.OrderID = " + DataTypeFunctions.glCInt(vntGroupValue).ToString();
                dValue = DataMethods.gcGetDBValue(oClientInfo, sField, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else if (sSelectedType == "CostCenter")
            {
                Int32 lCostCenter = DataTypeFunctions.glCInt(vntGroupValue);
                // Group value 0 matches both 0 and NULL cost centers, which are the rows the group
                // header labels as having no cost center.
                if (lCostCenter == 0)
                {
                    sClause = sClause + " AND (sop.CostCenter = 0 OR sop.CostCenter IS NULL)";
                }
                else
                {
                    sClause = sClause + " AND sop.CostCenter = " + lCostCenter.ToString();
                }
                dValue = DataMethods.gcGetDBValue(oClientInfo, sField, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else if (sSelectedType == "CostObjective")
            {
                Int32 lCostObjective = DataTypeFunctions.glCInt(vntGroupValue);
                if (lCostObjective == 0)
                {
                    sClause = sClause + " AND (sop.CostObjective = 0 OR sop.CostObjective IS NULL)";
                }
                else
                {
                    sClause = sClause + " AND sop.CostObjective = " + lCostObjective.ToString();
                }
                dValue = DataMethods.gcGetDBValue(oClientInfo, sField, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else if (sSelectedType == "TaxKey")
            {
                Int32 lTaxKey = DataTypeFunctions.glCInt(vntGroupValue);
                if (lTaxKey == 0)
                {
                    sClause += " AND (sop.TaxKey = 0 OR sop.TaxKey IS NULL)";
                }
                else
                {
                    sClause = sClause + " AND sop.TaxKey = " + lTaxKey.ToString();
                }
                dValue = DataMethods.gcGetDBValue(oClientInfo, sField, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else if (sSelectedType == "Revenuecode")
            {
                string sRevenuecode = DataTypeFunctions.gsCStr(vntGroupValue);
                // An empty revenue code matches only NULL codes, unlike the numeric views, which
                // also accept 0.
                if (sRevenuecode.bIsNullOrEmpty())
                {
                    sClause += " AND sop.Revenuecode IS NULL";
                }
                else
                {
                    sClause = sClause + " AND sop.Revenuecode = " + sRevenuecode.gs2Sql();
                }
                dValue = DataMethods.gcGetDBValue(oClientInfo, sField, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else if (sSelectedType == "Account")
            {
                Int32 lAccount = DataTypeFunctions.glCInt(vntGroupValue);
                if (lAccount == 0)
                {
                    sClause += " AND (AccountID = 0 OR AccountID IS NULL)";
                }
                else
                {
                    sClause = sClause + " AND AccountID = " + lAccount.ToString();
                }
                dValue = DataMethods.gcGetDBValue(oClientInfo, sField, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // Cells are laid out to line up with the header: in non-Order views "Summe" falls
            // under Bezeichnung (4th) and the total under Umsatz (10th); in the Order view they
            // fall 3rd and 9th.
            if (sSelectedType != "Order")
                ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe") + ":", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            // The sum is formatted with grouping separators and two decimals and right-aligned
            // like the turnover column above it.
            ohdr.gAddItem(StringFunctions.Format(dValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            ohdr.gAddItem("");
            // The Order view has one extra dimension column at the end, so one more empty cell
            // keeps the row at 14 cells; the leading empty cell covers the order column in the
            // other views.
            if (sSelectedType == "Order")
                ohdr.gAddItem("");
            
            return ohdr;
        }

        #endregion  


        #region private

        #region getTables

        /// <summary>
        /// Join list shared by body, page count and footer; the left joins keep positions that have
        /// no cost center, cost objective or sales account, and their looked-up columns are then
        /// NULL.
        /// </summary>
        private string msTables(ClientInfo oClientInfo, string sParams)
        {            
            string sTables;
           
            // Aliases sop, so, sot, cc, co and ia are referenced by the select list, the filter,
            // the sort order and the footer sum, so renaming one here means renaming it
            // everywhere.
            sTables = "tdSalesOrderPos sop " +
                " INNER JOIN tdSalesOrders so ON sop.OrderID = so.OrderID " +
                " INNER JOIN tdSalesOrderTypes sot ON so.OrderType = sot.OrderType " +
                " LEFT JOIN tdCostCenter cc ON sop.CostCenter = cc.CostCenterID " +
                " LEFT JOIN tdCostObjectives co ON sop.CostObjective = co.CostObjectiveID " +
                " LEFT JOIN tdImpersonalAccounts ia ON sop.SalesAccountID = ia.AccountID";

            return sTables;            
        }

        #endregion

        #region getClause

        /// <summary>
        /// Builds the WHERE text used by the body, the page count and every group footer.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause;
           
            sClause = "";           

            // Restricts to position types 1 and 2 and to order types whose RevenueStat is nonzero,
            // which also keeps the sign factor in the turnover expression at ±1.
            sClause = " sop.PosType IN (1, 2) AND sot.RevenueStat <> 0 ";

            string sRptParams;

            // Mapping of parameter keys to condition templates, one entry per ';', each as
            // "key:condition"; $1 and $Date$ mark where the parameter value goes, and the result
            // is joined to the base clause with AND.
            sRptParams = "txtOrderNumberFromExt:OrderNumber>='$1';txtOrderNumberToExt:OrderNumber<='$1';txtCustomerFromExt:CustomerNumber>='$1';txtCustomerToExt:CustomerNumber<='$1';txtBookingDateFrom:BookingDate>=$Date$;txtBookingDateTo:BookingDate<=$Date$"; 

            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sRptParams, sParams));

            string sCustomerGroup = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
            // The customer group filter is quoted with gs2Sql and added only when a group was
            // chosen.
            if (sCustomerGroup.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "CustomerGroup=" + sCustomerGroup.gs2Sql());

            if (sClause.bIsNullOrEmpty())
                sClause = " 1=1 ";

            return sClause;
        }

        #endregion

        #region getOrder

        /// <summary>
        /// Returns the ORDER BY text: the view's grouping column first, so rows of one group stay
        /// together across pages, then the user's chosen sort field.
        /// </summary>
        private string getOrder(ClientInfo oClientInfo, string sParams)
        {
            string sField, sOrder;
            string sSelectedType = XmlFunctions.gsGetXMLText(sParams, "cboReportView", "");

            sOrder = "";
            // The sort field comes straight from the parameters and defaults to PosNumber when
            // cboOrder is not given.
            sField = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "PosNumber");

            // Anything other than letters, digits, underscores and dots is replaced with
            // PosNumber, because the field is concatenated into the SQL text.
            if (!System.Text.RegularExpressions.Regex.IsMatch(sField ?? "", @"^[A-Za-z0-9_.]+$"))
                sField = "PosNumber";

            if (sSelectedType == "Order")
            {
                // Short names from the sort choice are mapped to their sop-qualified columns;
                // other field names pass through unchanged.
                switch (sField)
                {
                    case "CostCenter":
                        sField = "sop.CostCenter";
                        break;
                    case "CostObjective":
                        sField = "sop.CostObjective";
                        break;
                    case "Revenuecode":
                        sField = "sop.Revenuecode";
                        break;
                }
                
                // Sorting by so.OrderID first matches the Order view's RptGroupValue, for example
                // "so.OrderID, PosNumber" by default.
                sOrder = "so.OrderID, " + sField;                
            }
            else if (sSelectedType == "CostCenter")
            {
                // Sorting by the grouping column again would add nothing, so choosing it falls
                // back to OrderNumber, PosNumber within the group.
                sOrder = "sop.CostCenter";
                if (sField != "CostCenter")
                {
                    // Position and product numbers repeat across orders, so OrderNumber is put in
                    // front; cboOrder=ProductNumber gives "sop.CostCenter, OrderNumber,
                    // ProductNumber".
                    if(sField == "PosNumber" || sField == "ProductNumber")
                        sField = "OrderNumber, " + sField;
                    sOrder = sOrder + ", " + sField;                    
                }
                else
                    sOrder += ", OrderNumber, PosNumber";
            }
            else if (sSelectedType == "CostObjective")
            {
                sOrder = "sop.CostObjective";
                if (sField != "CostObjective")
                {
                    if (sField == "PosNumber" || sField == "ProductNumber")
                        sField = "OrderNumber, " + sField;
                    sOrder = sOrder + ", " + sField;                    
                }
                else
                    sOrder += ", OrderNumber, PosNumber";
            }
            else if (sSelectedType == "TaxKey")
            {
                sOrder = "TaxKey";
                if (sField != "TaxKey")
                {
                    if (sField == "PosNumber" || sField == "ProductNumber")
                        sField = "OrderNumber, " + sField;
                    sOrder = sOrder + ", " + sField;                    
                }
                else
                    sOrder += ", OrderNumber, PosNumber";
            }
            else if (sSelectedType == "Revenuecode")
            {
                sOrder = "sop.Revenuecode";
                if (sField != "Revenuecode")
                {
                    if (sField == "PosNumber" || sField == "ProductNumber")
                        sField = "OrderNumber, " + sField;
                    sOrder = sOrder + ", " + sField;                    
                }
                else
                    sOrder += ", OrderNumber, PosNumber";
            }
            else if (sSelectedType == "Account")
            {
                // The Account view sorts by AccountID to match its RptGroupValue, while the sort
                // choice it compares against is "Account".
                sOrder = "AccountID";
                if (sField != "Account")
                {
                    if (sField == "PosNumber" || sField == "ProductNumber")
                        sField = "OrderNumber, " + sField;
                    sOrder = sOrder + ", " + sField;                    
                }
                else
                    sOrder += ", OrderNumber, PosNumber";
            }
            // When the view key matches none of the branches, an empty sort order is returned.
            return sOrder;
        }

        #endregion

        #endregion
    }
}
