/*
 * Prints one cash book for one period as a single-page report, with both read from the txtCashBook
 * and cboPeriod parameters. The caption shows the book, the period and the start and end balances.
 * The body lists each position with income or expense in separate columns and a running balance
 * that starts from the period's start balance. Positions without a direct contra account get a
 * customer or supplier counterparty, worked out from the linked booking session position. The
 * footer totals both columns straight from the database. Count and body share one clause builder,
 * which matches nothing when no cash book is given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Accounting.Tools;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting
{
    namespace Accounting
    {
        public class CashBookPrint : IRptInterface
        {
            /// <summary>
            /// The caption is a single string with lines separated by &lt;BR&gt;. Both balances are
            /// formatted in the internal currency unit of the selected period and followed by that
            /// unit.
            /// </summary>
            public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
            {
                int lCashBookID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtCashBook", ""));
                int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
                string sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

                string sRtn = Dictionary.gsTranslate(oClientInfo, "Kassenbuch") + " " +
                              Entities.gsGetEntityDesc(oClientInfo, "CashBooks", lCashBookID, wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
                sRtn += "<BR>";
                sRtn += Period.gsGetPeriodCaption(oClientInfo, lPeriod);
                sRtn += "<BR>";
                sRtn += Dictionary.gsTranslate(oClientInfo, "Startsaldo") + ": " + Currencies.gsCurrFormat(oClientInfo, CashBookFunctions.gcGetCashBookStartBalance(oClientInfo, lCashBookID, lPeriod), sCurrUnit, -1) + " " + sCurrUnit;
                sRtn += "<BR>";
                sRtn += Dictionary.gsTranslate(oClientInfo, "Endsaldo") + ": " + Currencies.gsCurrFormat(oClientInfo, CashBookFunctions.gcGetCashBookEndBalance(oClientInfo, lCashBookID, lPeriod), sCurrUnit, -1) + " " + sCurrUnit;

                return sRtn;
            }

            /// <summary>
            /// This returns a prompt whenever txtCashBook is missing or parses to 0, which is the
            /// same case in which msGetClause matches no rows, and an empty string otherwise.
            /// </summary>
            public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
            {
                int lCashBookID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtCashBook", ""));
                if (lCashBookID == 0)
                    return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kassenbuch an.");
                else
                    return "";
            }

            /// <summary>
            /// There are twelve columns, and goGetRptFooter adds twelve items in the same
            /// positions, so a column added or removed here must also be matched there.
            /// </summary>
            public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
            {
                clsRptHeader oHeader = new clsRptHeader();
                oHeader.gAddItem("30", "Pos", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("70", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("120", "Buchungsart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("*", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("80", "Einnahme", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 80);
                oHeader.gAddItem("80", "Ausgabe", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 80);
                oHeader.gAddItem("60", "Steuersatz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 16);
                oHeader.gAddItem("80", "Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 200 + 8);
                oHeader.gAddItem("80", "Gegenkontonr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gAddItem("80", "Steuerschl.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gAddItem("100", "KSt.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gAddItem("100", "KTr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
                return oHeader;
            }

            /// <summary>
            /// lPage is not used: all positions of the book and period come back in one recordset,
            /// which fits the single page reported by glGetRptPageCount.
            /// </summary>
            public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
            {
                StringBuilder sbSelect = new StringBuilder("p.PosNumber, p.BookingDate, t.TemplateDesc, p.BookingText,");
                // These three columns are selected as zero placeholders and filled in by the loop
                // below from the hidden direction and amount values.
                sbSelect.Append("0.0 AS BookingAmount1, 0.0 AS BookingAmount2, tk.TaxRate, 0.0 AS CBSum,");
                sbSelect.Append("p.BookingDirection AS hiddenBookingDirection,");
                sbSelect.Append("p.BookingAmount AS hiddenBookingAmount,");
                sbSelect.Append("p.ContraAccountID AS Entity_HiddenContraEntity, i.AccountNumber,p.TaxKey AS EntityTaxKeys, p.TaxKey");
                // When the position has a positive ContraAccountID, the contra entity is an
                // impersonal account. Otherwise this column is empty, and the loop tries to derive
                // a customer or supplier instead.
                sbSelect.Append(",CASE WHEN p.ContraAccountID>0 THEN 'ImpersonalAccounts' ELSE '' END AS HiddenContraEntity");
                sbSelect.Append(",p.BookingPosID AS hiddenBookingBookingPosID, sp.DebitAccount AS hiddenDebitAccount");
                sbSelect.Append(",sp.DebitAccountType AS hiddenDebitAccountType, sp.CreditAccount AS hiddenCreditAccount, sp.CreditAccountType AS hiddenCreditAccountType");
                // A cost center or cost objective set on the position is used first, and the
                // template's value is used only when the position's value is NULL.
                sbSelect.Append(",ISNULL(cc.CostCenterNumber,cc2.CostCenterNumber) AS CostCenterNumber");
                sbSelect.Append(",ISNULL(co.CostObjectiveNumber,co2.CostObjectiveNumber) AS CostObjectiveNumber");
                string sTables = "tdCashBookPos p LEFT JOIN tdCashBookTemplates t on p.TemplateID=t.TemplateID " +
                                 "LEFT JOIN tdTaxKeys tk ON p.TaxKey=tk.TaxKey LEFT JOIN tdImpersonalAccounts i ON p.ContraAccountID=i.AccountID " +
                                 "LEFT JOIN tdBookingSessionPos sp ON p.BookingPosID=sp.PosID " +
                                 "LEFT JOIN tdCostCenter cc ON p.CostCenterID=cc.CostCenterID " +
                                 "LEFT JOIN tdCostObjectives co ON p.CostObjectiveID=co.CostObjectiveID " +
                                 "LEFT JOIN tdCostCenter cc2 ON t.CostCenter=cc2.CostCenterID " +
                                 "LEFT JOIN tdCostObjectives co2 ON t.CostObjective=co2.CostObjectiveID";

                int lCashBookID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtCashBook", ""));
                int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
                Decimal cCashBookStart = CashBookFunctions.gcGetCashBookStartBalance(oClientInfo, lCashBookID, lPeriod);
                // This is the ledger account of the cash book, compared below with the booking
                // session's debit and credit accounts to decide which side is the counterparty.
                int lLedgerAccountID = DataMethods.glGetDBValue(oClientInfo, "AccountID", "tdCashBooks", "CashBookID=" + lCashBookID);
                // Rows are sorted by PosID, and the running balance below builds up in that order,
                // so changing the sort would change every Saldo value.
                Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, sbSelect.ToString(), sTables, msGetClause(oClientInfo, sParams), string.Empty, "p.PosID");

                while (!oRs.EOF)
                {
                    // A true direction counts as income and an amount is added, otherwise it
                    // counts as expense and is subtracted. For example, start 100, income 50 gives
                    // 150, and then expense 20 gives 130. That balance is written to CBSum for the
                    // row.
                    if (oRs["hiddenBookingDirection"].bValue == true)
                    {
                        oRs["BookingAmount1"].Value = oRs["hiddenBookingAmount"].cValue;
                        cCashBookStart += oRs["hiddenBookingAmount"].cValue;
                    }
                    else
                    {
                        oRs["BookingAmount2"].Value = oRs["hiddenBookingAmount"].cValue;
                        cCashBookStart -= oRs["hiddenBookingAmount"].cValue;
                    }
                    oRs["CBSum"].Value = cCashBookStart;
                    // Only rows with no impersonal contra account are changed. When the cash
                    // book's ledger account (type 1) is on the debit side, the credit side is the
                    // counterparty, and the reverse applies when it is on the credit side. A
                    // counterparty type of 2 becomes Customers with a CustomerNumber lookup, type
                    // 3 becomes Suppliers with a SupplierNumber lookup, and any other type leaves
                    // the row unchanged.
                    if (oRs["HiddenContraEntity"].sValue == "")
                    {
                        if (oRs["hiddenDebitAccountType"].lValue == 1 && oRs["hiddenDebitAccount"].lValue == lLedgerAccountID)
                        {
                            if (oRs["hiddenCreditAccountType"].lValue == 2)
                            {
                                oRs["Entity_HiddenContraEntity"].Value = oRs["hiddenCreditAccount"].lValue;
                                oRs["HiddenContraEntity"].Value = "Customers";
                                oRs["AccountNumber"].Value = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + oRs["hiddenCreditAccount"].lValue.ToString());
                            }
                            else if (oRs["hiddenCreditAccountType"].lValue == 3)
                            {
                                oRs["Entity_HiddenContraEntity"].Value = oRs["hiddenCreditAccount"].lValue;
                                oRs["HiddenContraEntity"].Value = "Suppliers";
                                oRs["AccountNumber"].Value = DataMethods.gsGetDBValue(oClientInfo, "SupplierNumber", "tdSuppliers", "SupplierID=" + oRs["hiddenCreditAccount"].lValue.ToString());
                            }
                        }
                        else if (oRs["hiddenCreditAccountType"].lValue == 1 && oRs["hiddenCreditAccount"].lValue == lLedgerAccountID)
                        {
                            if (oRs["hiddenDebitAccountType"].lValue == 2)
                            {
                                oRs["Entity_HiddenContraEntity"].Value = oRs["hiddenDebitAccount"].lValue;
                                oRs["HiddenContraEntity"].Value = "Customers";
                                oRs["AccountNumber"].Value = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + oRs["hiddenDebitAccount"].lValue.ToString());
                            }
                            else if (oRs["hiddenDebitAccountType"].lValue == 3)
                            {
                                oRs["Entity_HiddenContraEntity"].Value = oRs["hiddenDebitAccount"].lValue;
                                oRs["HiddenContraEntity"].Value = "Suppliers";
                                oRs["AccountNumber"].Value = DataMethods.gsGetDBValue(oClientInfo, "SupplierNumber", "tdSuppliers", "SupplierID=" + oRs["hiddenDebitAccount"].lValue.ToString());
                            }
                        }
                    }
                    oRs.MoveNext();
                }
                return oRs;
            }

            /// <summary>
            /// The totals and end balance come from separate database queries, not from the body's
            /// running balance, so they cover every position of the book and period.
            /// </summary>
            public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
            {
                clsRptFooter oFooter = new clsRptFooter();
                int lCashBookID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtCashBook", ""));
                int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
                Decimal cCashBookEnd = CashBookFunctions.gcGetCashBookEndBalance(oClientInfo, lCashBookID, lPeriod);
                // A BookingDirection other than zero is summed as income and zero as expense,
                // which matches the split the body makes between the Einnahme and Ausgabe columns.
                Decimal cInput = DataMethods.gcGetDBValue(oClientInfo, "SUM(BookingAmount)", "tdCashBookPos", "CashBookID=" + lCashBookID.ToString() + " AND BookingPeriod=" + lPeriod.ToString() + " AND BookingDirection<>0");
                Decimal cOutput = DataMethods.gcGetDBValue(oClientInfo, "SUM(BookingAmount)", "tdCashBookPos", "CashBookID=" + lCashBookID.ToString() + " AND BookingPeriod=" + lPeriod.ToString() + " AND BookingDirection=0");
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                // The label sits under Buchungstext, the two sums under Einnahme and Ausgabe, and
                // the end balance under Saldo, all lined up by position with the header's twelve
                // columns.
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamt"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cInput, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cOutput, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cCashBookEnd, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                return oFooter;
            }

            /// <summary>
            /// The whole report fits on one page whenever at least one position matches. Only
            /// tdCashBookPos is needed because the clause refers only to p columns.
            /// </summary>
            public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
            {
                int lCount;
                string sTables = "tdCashBookPos p";
                string sClause = msGetClause(oClientInfo, sParams);

                lCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);
                if (lCount > 0)
                    return 1;
                else
                    return 0;

            }

            public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
            {
                return null;
            }

            /// <summary>
            /// The clause filters by cash book and booking period and is shared by grsGetRptBody
            /// and glGetRptPageCount.
            /// </summary>
            private string msGetClause(ClientInfo oClientInfo, string sParams)
            {
                string sClause = "";
                int lCashBookID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtCashBook", ""));
                // With no cash book the clause 1=2 matches nothing, so the page count is 0 and the
                // body comes back empty.
                if (lCashBookID == 0)
                    return "1=2";

                sClause = DataTools.gsClauseAnd(sClause, "p.CashBookID=" + lCashBookID.ToString());

                int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
                // The period is always added, so positions of any other period are excluded even
                // when cboPeriod is missing.
                sClause = DataTools.gsClauseAnd(sClause, "p.BookingPeriod=" + lPeriod.ToString());

                return sClause;
            }
        }
    }
}
