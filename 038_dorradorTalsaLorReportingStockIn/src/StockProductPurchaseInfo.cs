/*
 * Builds a per-product purchase list from the stock journal. For each product it sums added and
 * removed quantities and their values (quantity times price), and derives a mean price.
 * msGetTables and msGetClause supply one join and one filter, which the page count, the footer
 * totals and the paged body all use, so all three see the same rows. The filter starts from a
 * fixed set of movement type names and adds conditions read from the XML parameters (dates,
 * product number range, product group, division) and the user's product permission clause. Body
 * rows are grouped by product, so the page count counts distinct product IDs.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class StockProductPurchaseInfo : IRptInterface
    {
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return "";
        }
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return "Artikel-Einkaufsliste";
        }

        /// <summary>
        /// Pages are the ceiling of products divided by page size, using integer arithmetic. With a
        /// page size of 20, 45 products give (44 / 20) + 1 = 3 pages and 40 products give 2. Zero
        /// products return 0 without dividing.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int page_size;
            int rec_count;
            page_size = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            rec_count = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), "DISTINCT p.ProductID");
            if (rec_count > 0)
                rec_count = (rec_count - 1) / page_size + 1;
            return rec_count;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter oFoot = new clsRptFooter();
            Recordset oRec;
            // The three sums are the same expressions as the body's value columns (purchase,
            // return, balance), but they are taken over all filtered rows rather than one page.
            string columns = "SUM(sjm.QuantityAdded * sjm.Price), SUM(sjm.QuantityRemoved * sjm.Price), SUM((sjm.QuantityAdded*sjm.Price)-(sjm.QuantityRemoved*sjm.price))";
            string tables = this.msGetTables(oClientInfo, sParams);
            string clause = this.msGetClause(oClientInfo, sParams);
            oRec = DataMethods.grsGetDBRecordset(oClientInfo, columns, tables, clause, "");
            if (!oRec.EOF)
            {
                oFoot.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem(DataTypeFunctions.gsFormatNumber(oRec[0].cValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem(DataTypeFunctions.gsFormatNumber(oRec[1].cValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem(DataTypeFunctions.gsFormatNumber(oRec[2].cValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFoot.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            return oFoot;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Ten columns in the order of the body's selected values after the product ID. Captions
        /// are passed as untranslated keys and translated together by gbTranslateDescriptions.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();
            oHeader.gAddItem("100", "Artikelnr", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Menge Einkauf", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("100", "Menge Retour", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("100", "Saldo Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("40", "ME", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Wert Einkauf", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("100", "Wert Retour", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("100", "Saldo Wert", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("120", "Wert Durchschnitt", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            int page_size;
            Recordset oRec;

            page_size = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // MeanPrice is selected as the constant 0 and filled in after the page is fetched.
            // Quant1 and Price1 are aliased so the loop can read the balance quantity and balance
            // value by name.
            string columns = "p.ProductID AS EntityProducts, p.ProductNumber, p.Matchcode";
            columns += ", SUM(sjm.QuantityAdded), SUM(sjm.QuantityRemoved), SUM(sjm.QuantityAdded-sjm.QuantityRemoved) AS Quant1";
            columns += ", p.BaseUnit";
            columns += ", SUM(sjm.QuantityAdded * sjm.Price), SUM(sjm.QuantityRemoved * sjm.Price), SUM((sjm.QuantityAdded*sjm.Price)-(sjm.QuantityRemoved*sjm.price)) AS Price1";
            columns += ", 0 AS MeanPrice";
            string tables = this.msGetTables(oClientInfo, sParams);
            string clause = msGetClause(oClientInfo, sParams);
            string grouping = "p.ProductID, p.ProductNumber, p.Matchcode, p.BaseUnit";
            // The cboOrder value goes through msGetSafeOrder, so an order string containing any
            // character outside its allowed set is passed on as empty.
            string ordering = msGetSafeOrder(XmlFunctions.gsGetXMLText(sParams, "cboOrder"));
            oRec = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, page_size, columns, tables, clause, grouping, ordering);

            // For each row on the page, mean price = balance value / balance quantity, formatted
            // to four decimals. For example, Price1 250 over Quant1 100 gives 2.5. Rows with a
            // balance quantity of 0 keep the selected 0 and are not divided.
            while (!oRec.EOF)
            {
                if (oRec["Quant1"].cValue != 0)
                    oRec["MeanPrice"].Value = DataTypeFunctions.gsFormatNumber(oRec["Price1"].cValue / oRec["Quant1"].cValue, 4);
                oRec.MoveNext();
            }

            return oRec;
        }

        /// <summary>
        /// Returns the text unchanged when it is null, empty, or made only of letters, digits,
        /// underscore, dot, comma and space. Any other character, such as a quote, parenthesis,
        /// semicolon or dash, makes it return an empty string, dropping the whole order.
        /// </summary>
        private static string msGetSafeOrder(string sOrder)
        {
            if (string.IsNullOrEmpty(sOrder))
                return sOrder;
            foreach (char ch in sOrder)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != ',' && ch != ' ')
                    return "";
            }
            return sOrder;
        }

        /// <summary>
        /// Links journal rows to session positions and movement types, which carry the name the
        /// clause filters on, and to products, which supply number, matchcode, unit and group.
        /// Neither parameter is read.
        /// </summary>
        private string msGetTables(ClientInfo oClientInfo, string sParams)
        {
            string tables = "tdStockJournalMain sjm INNER JOIN tdStockSessionPos sp ON sjm.PosID=sp.PosID "+
                " INNER JOIN tdStockMovementTypes sm ON sp.MovementType=sm.MovementID "+
                " INNER JOIN tdProducts p ON p.ProductID = sjm.ProductID";
            return tables;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string clause;
            string temp_clause = "";

            // Base condition for every query built from this clause: only journal rows whose
            // movement type name is one of the two listed values.
            temp_clause = "sm.MovementName IN ('ze','ee')";

            // DateFrom, DateTo
            string date_from = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
            string date_to = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
            // Dates that fail IsDate are ignored. The upper bound adds one day and uses a strict
            // less-than, so movements at any time on the DateTo day are still included.
            if (DataTypeFunctions.IsDate(date_from))
                temp_clause = DataTools.gsClauseAnd(temp_clause, "sjm.MovementDate>=" + DataTools.gsDate2Sql(date_from));
            if (DataTypeFunctions.IsDate(date_to))
                temp_clause = DataTools.gsClauseAnd(temp_clause, "sjm.MovementDate<" + DataTools.gsDate2Sql(DataTypeFunctions.gdtCDate(date_to).AddDays(1)));

            // Produktnummer von/bis
            clause = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1'";
            // Each "field:condition" pair is turned into a condition by gsBuildClauseFromXML, with
            // the field's value put in place of $1, giving an inclusive product number range.
            temp_clause = DataTools.gsClauseAnd(temp_clause, XmlFunctions.gsBuildClauseFromXML(clause, sParams));

            string tmp;
            tmp = "";
            // Produktgruppe
            string sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup");
            // tmp stays empty when no group is chosen. Without chkSubGroups only the exact group
            // matches. With it, the group's ProductGroupTree value T is looked up and every group
            // whose tree value begins with T is included, the group itself among them. If the
            // group has no tree value, only the exact group matches.
            if (sProductGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubGroups").bIsNullOrEmpty())
                    tmp = "p.ProductGroup=" + DataTools.gsStr2Sql(sProductGroup);
                else
                {
                    string sProductGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + DataTools.gsStr2Sql(sProductGroup));
                    if (sProductGroupTree.bIsNotNullOrEmpty())
                        tmp = "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + DataTools.gsStr2Sql(sProductGroupTree + "%") + ")";
                    else
                        tmp = "p.ProductGroup=" + DataTools.gsStr2Sql(sProductGroup);
                }
            }
            // Adds the group condition. The division step that follows limits rows to the current
            // client's division number unless chkAllDivisions is set.
            temp_clause = DataTools.gsClauseAnd(temp_clause, tmp);

            // Divisions
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
                temp_clause = DataTools.gsClauseAnd(temp_clause, "sjm.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // Produktberechtigungen
            string EntityClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Products");

            // The permission clause refers to columns as tdProducts.<column>, but products are
            // joined here under the alias p, so that prefix is rewritten before the clause is
            // added.
            if (EntityClause.bIsNotNullOrEmpty())
            {
                EntityClause = StringFunctions.Replace(EntityClause, "tdProducts.", "p.", true);
                temp_clause = DataTools.gsClauseAnd(temp_clause, EntityClause);
            }
            clause = temp_clause;
            return clause;
        }
    }
}
