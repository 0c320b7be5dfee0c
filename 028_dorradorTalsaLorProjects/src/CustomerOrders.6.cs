/*
 * Works out prices for hiring time and books hiring time against a customer's prepaid support-time
 * balances. The public method turns a project and time type into a currency and price pair, using
 * the project's customer, the customer's pricing settings and the product linked to the time type.
 * The private routine first deletes certain later balance bookings. It then draws down the
 * customer's matching balances for a sales order position by inserting negative activity rows, and
 * either zeroes the position's price or splits it into a free consumption line and a charged
 * remainder. A small result holder pairs an order ID with a customer ID and an error text.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.CRM.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using DataMethods = dorrador.Sys.Data.DataMethods;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Sales.Prices;

namespace dorrador.TalsaLor.Projects
{
    public partial class CustomerOrders
    {
        /// <summary>
        /// Get price for hiring time.
        /// </summary>
        public static KeyValuePair<string, Decimal> gGetHiringTimePriceProject(ClientInfo oClientInfo, int lProjectID, int lTimeTypeID, Decimal cAmount)
        {
            // Stays 0 with an empty currency whenever any lookup below fails, so callers get ("",
            // 0) rather than an exception for unknown projects, customers or time types.
            Decimal cPrice = 0;
            string sCurrency = "";

            // A zero amount skips every database read and returns ("", 0) at once.
            if (cAmount != 0)
            {
                int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdProjects", "ProjectID=" + lProjectID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sCustomerCurrency = "";
                bool bPriceType = false;
                int lTaxation = 0;
                // With no customer on the project, pricing still runs with customer ID 0, an empty
                // currency, price type false and taxation 0.
                if (lCustomerID != 0)
                {
                    Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PriceType,Taxation,CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!rs.EOF)
                    {
                        sCustomerCurrency = rs["CurrencyUnit"].sValue;
                        bPriceType = rs["PriceType"].bValue;
                        lTaxation = rs["Taxation"].lValue;
                    }
                }
                Recordset rsTimeType = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID, CalcUnit", "tdHiringTimeTypes", "TimeTypeID=" + lTimeTypeID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!rsTimeType.EOF)
                {
                    int lProductID = rsTimeType["ProductID"].lValue;
                    // Time types without a linked product (ID 0 or below) yield no price.
                    if (lProductID > 0)
                    {
                        string sCalcUnit = rsTimeType["CalcUnit"].sValue;
                        // Passed by reference with a starting value of 2; the value the pricing
                        // call leaves in it is not read afterwards.
                        int lPriceAttributes = 2;
                        cPrice = SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, lProductID, cAmount, sCustomerCurrency,
                            bPriceType, oClientInfo.oClientProperties.dtBookingDate, lTaxation, ref lPriceAttributes, lProjectID, 0, sCalcUnit);
                        // The currency is only filled in when a non-zero price came back, so a
                        // zero price always pairs with an empty currency.
                        if (cPrice != 0) sCurrency = DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                }
            }
            return new KeyValuePair<string, Decimal>(sCurrency, cPrice);
        }

        /// <summary>
        /// Books cAmount hours of a position against the customer's balances of the kind selected
        /// by lType, and returns the same position object after changing it in place.
        /// </summary>
        private static SalesOrderPos ConsumeTimeBalance(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oSalesOrderPos, DateTime dtStartDate, DateTime dtEndDate,Decimal cAmount,int lType,int lTimeTypeID,int lTimeTypeActivityID)
        {
            // Called before any of the reads and deletes below, so the balance activity data is
            // refreshed before it is queried.
            SupportTimeBalanceActivity.gbRefresh(oClientInfo);
            bool bUseInCalc = DataMethods.gbGetDBValue(oClientInfo, "UseInCalc", "tdHiringTimeTypes", "TimeTypeID=" + lTimeTypeID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            bool bCalcActivityType = true;
            // A negative activity ID means no activity applies, so the activity's own calculation
            // flag is not consulted and counts as true.
            if (lTimeTypeActivityID>=0)
            {
                bCalcActivityType = DataMethods.gbGetDBValue(oClientInfo, "Calculation", "tdHiringTimeTypeActivities", "TimeTypeID=" + lTimeTypeID.ToString() + " AND ActivityID="+ lTimeTypeActivityID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            // The amount only survives when the time type is used in calculation and the activity
            // (if any) is too; otherwise it becomes 0. A missing time type or activity row reads
            // as false and so also zeroes it.
            if (bUseInCalc)
            {
                if (!bCalcActivityType) cAmount = 0;
            }
            else cAmount = 0;

            // Rounded to the position's QuantityDecimals setting (0 when unset), so 2.345 with 2
            // decimals is booked in the rounded form.
            cAmount= DataTypeFunctions.gcRound(cAmount, oSalesOrderPos.oMember.get_lProp("QuantityDecimals", 0));
            string sSQL = "";
            // Types 3 to 6 restrict the balances to those whose balance type is flagged (-1) as
            // consumable by general, customer, project or sales-order-position hiring times; any
            // other type applies no such filter.
            switch (lType)
            {
                case 3: //Allgemein
                    {
                        sSQL = " AND tbt.ConsumedBySupportHiringTimes = -1";
                    }
                    break;
                case 4: //Kunde
                    {
                        sSQL = " AND tbt.ConsumedByCustomerHiringTimes = -1";
                    }
                    break;
                case 5: //Projekt
                    {
                        sSQL = " AND tbt.ConsumedByProjectHiringTimes = -1";
                    }
                    break;
                case 6: //Angebot
                    {
                        sSQL = " AND tbt.ConsumedBySalesOrderPos = -1";
                    }
                    break;
                default:
                    {
                        sSQL = "";
                    }
                    break;
            }

            // Removes the customer's activity rows of type 1 or 2 on expiring balance types dated
            // after the end date, before the balances are summed below.
            string sSQLDel = "DELETE tba FROM tdSupportTimeBalanceActivities tba LEFT JOIN tdSupportTimeBalances tb ON tb.BalanceID = tba.BalanceID LEFT JOIN tdSupportTimeBalanceTypes tbt ON tbt.TypeID = tb.TypeID WHERE (tba.Type=1 OR tba.Type=2) AND Expires = -1 AND tb.CustomerID = " + oSalesOrder.oMember.get_lProp("CustomerID") + " AND Date > " + DataTools.gsDateTime2Sql(dtEndDate);
            DataMethods2.glDBExecute(oClientInfo, sSQLDel);

            // One row per balance of the customer that is active, passes the type filter and
            // covers the whole period (starts on or before the start date, ends on or after the
            // end date or never). Amount is the sum of its activity rows.
            Recordset rs =
            DataMethods.grsGetDBRecordset(oClientInfo,
                "tb.BalanceID, tb.CustomerID, tb.InActive, tbt.Expires, tbt.ConsumedBySupportHiringTimes, SUM(tba.Amount) AS Amount, tb.StartDate, tb.EndDate",
                "tdSupportTimeBalances tb LEFT JOIN tdSupportTimeBalanceTypes tbt ON tb.TypeID = tbt.TypeID LEFT JOIN tdSupportTimeBalanceActivities tba ON tb.BalanceID = tba.BalanceID",
                "CustomerID=" + oSalesOrder.oMember.get_lProp("CustomerID") + " AND InActive=0"+ sSQL + " AND tb.StartDate <= " + dtStartDate.gs2Sql() + " AND (tb.EndDate >= " + dtEndDate.gs2Sql() + " OR tb.EndDate IS NULL)",
                "tb.BalanceID, tb.CustomerID, tb.InActive, tbt.Expires, tbt.ConsumedBySupportHiringTimes, tb.StartDate, tb.EndDate",
                "tbt.Expires, tb.EndDate DESC, Amount DESC",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // With no matching balance, or a total of zero or less, the position is returned
            // unchanged.
            if (rs.RecordCount > 0)
            {
                Decimal cCurrentBalance = 0;
                Decimal cNeededHours = cAmount;
                while (!rs.EOF)
                {
                    cCurrentBalance += rs["Amount"].cValue;
                    rs.MoveNext();
                }
                if (cCurrentBalance > 0)
                {
                    rs.MoveFirst();
                    // Also taken when cAmount is 0: nothing is inserted, but the position still
                    // gets price 0 and the consumption prefix.
                    if (cCurrentBalance >= cNeededHours)
                    {
                        //Genug Guthaben: Einzelposition mit Guthabenverbrauch erzeugen
                        while (!rs.EOF)
                        {
                            if (cNeededHours > 0)
                            {
                                // Example: 5 hours needed, balances 3 then 4. The first balance is
                                // taken in full (-3, 2 left). The second takes the else branch and
                                // books -2.
                                if ((cNeededHours >= rs["Amount"].cValue)&&(rs["Amount"].cValue != 0))
                                {
                                    //Abzug allen Guthaben
                                    int lActivityID = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                                    string sSQL3 = "INSERT INTO tdSupportTimeBalanceActivities"
                                    + " (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES ("
                                    + lActivityID.ToString() + ", "
                                    + rs["BalanceID"].lValue.ToString() + ", "
                                    + (rs["Amount"].cValue*-1).gs2Sql() + ", "
                                    + DataTools.gsDateTime2Sql(dtEndDate) + ", "
                                    + lType.ToString() + ", "
                                    + oSalesOrder.lOrderID.ToString() + ", "
                                    + "3000)";
                                    DataMethods2.glDBExecute(oClientInfo, sSQL3);
                                    // Overwritten on every insert, so the position ends up
                                    // pointing at the last activity created.
                                    oSalesOrderPos.oMember.set_Prop("TimeBalanceActivityID", lActivityID);
                                    cNeededHours -= rs["Amount"].cValue;
                                }
                                else if ((cNeededHours < rs["Amount"].cValue)&&(rs["Amount"].cValue != 0))
                                {
                                    //Neue Guthabenbuchung
                                    int lActivityID = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                                    string sSQL3 = "INSERT INTO tdSupportTimeBalanceActivities"
                                    + " (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES ("
                                    + lActivityID.ToString() + ", "
                                    + rs["BalanceID"].lValue.ToString() + ", "
                                    + (cNeededHours * -1).gs2Sql() + ", "
                                    + DataTools.gsDateTime2Sql(dtEndDate) + ", "
                                    + lType.ToString() + ", "
                                    + oSalesOrder.lOrderID.ToString() + ", "
                                    + "3000)";
                                    DataMethods2.glDBExecute(oClientInfo, sSQL3);
                                    oSalesOrderPos.oMember.set_Prop("TimeBalanceActivityID", lActivityID);
                                    // Subtracts the whole balance rather than the booked part, so
                                    // the counter goes negative (2 - 4 = -2) and the loop books
                                    // nothing further.
                                    cNeededHours -= rs["Amount"].cValue;
                                }
                            }
                            rs.MoveNext();
                        }
                        // The entire quantity is covered by balance, so the position is made free
                        // and its Name2 gets the translated prefix, cut to 100 characters.
                        oSalesOrderPos.oMember.set_Prop("Price", 0);
                        oSalesOrderPos.oMember.set_Prop("Name2", (Dictionary.gsTranslate(oClientInfo,"Kontingentverbrauch:") + " " + oSalesOrderPos.oMember.get_sProp("Name2","")).Left(100));
                    }
                    else
                    {
                        //t nicht genug Guthaben: zu bezahlender anteil wird auf neue Position gebucht. Letzte Position = Guthabenverbrauch
                        Decimal cUsedBalance = 0;
                        while (!rs.EOF)
                        {
                            // cNeededHours does not change in this loop, so when the amount is
                            // positive every balance with a non-zero amount is booked out in full.
                            if ((cNeededHours > 0) && (rs["Amount"].cValue != 0))
                            {
                                //Abzug allen Guthaben
                                int lActivityID = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                                string sSQL3 = "INSERT INTO tdSupportTimeBalanceActivities"
                                + " (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES ("
                                + lActivityID.ToString() + ", "
                                + rs["BalanceID"].lValue.ToString() + ", "
                                + (rs["Amount"].cValue * -1).gs2Sql() + ", "
                                + DataTools.gsDateTime2Sql(dtEndDate) + ", "
                                + lType.ToString() + ", "
                                + oSalesOrder.lOrderID.ToString() + ", "
                                + "3000)";
                                DataMethods2.glDBExecute(oClientInfo, sSQL3);
                                oSalesOrderPos.oMember.set_Prop("TimeBalanceActivityID", lActivityID);
                                cCurrentBalance -= rs["Amount"].cValue;
                                cUsedBalance += rs["Amount"].cValue;
                            }
                            rs.MoveNext();
                        }
                        // The remainder is taken from the position's Quantity, not from cAmount.
                        // Example: Quantity 8 with balances 3 and 2 used gives 3 chargeable hours.
                        Decimal cNewQuantity = oSalesOrderPos.oMember.get_cProp("Quantity") - cUsedBalance;
                        oSalesOrderPos.oMember.set_Prop("Quantity", cNewQuantity);
                        // Repriced while the position still holds only the chargeable quantity, so
                        // the copy made next carries that quantity and price.
                        SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oSalesOrderPos);

                        // Copy and paste must follow the repricing and precede the changes below,
                        // so the pasted position keeps the charged remainder and the original
                        // becomes the free consumption line.
                        SalesOrderPosMethods2.gbCopyPosClipboard(oClientInfo, oClientInfo.sClientID, oSalesOrder, oSalesOrderPos);
                        SalesOrderPosMethods2.gbPastePosClipboard(oClientInfo, oClientInfo.sClientID, oSalesOrder);

                        // Continuing the example: the original position now holds the 5 used hours
                        // at price 0 with the consumption prefix.
                        oSalesOrderPos.oMember.set_Prop("Quantity", cUsedBalance);
                        oSalesOrderPos.oMember.set_Prop("Price", 0);
                        oSalesOrderPos.oMember.set_Prop("Name2", (Dictionary.gsTranslate(oClientInfo, "Kontingentverbrauch:") + " " + oSalesOrderPos.oMember.get_sProp("Name2", "")).Left(100));
                    }
                }
            }
            return oSalesOrderPos;
        }
    }

    /// <summary>
    /// Result holder for an order: order ID, customer ID and error text, all read-only after
    /// construction.
    /// </summary>
    public class CustomerOrder
    {
        private int mlOrderID;
        private string msError;
        private int mlCustomerID;

        public int lOrderID
        {
            get { return mlOrderID; }
        }
        public int lCustomerID
        {
            get { return mlCustomerID; }
        }
        /// <summary>
        /// Never returns null: a null error is replaced by an empty string, which is stored on
        /// first read.
        /// </summary>
        public string sError
        {
            get
            {
                if (msError == null) msError = string.Empty;
                return msError;
            }
        }
        public CustomerOrder(int lOrderID, string sError)
        {
            this.mlOrderID = lOrderID;
            this.msError = sError;
        }
        /// <summary>
        /// Chains to the two-argument constructor for order ID and error. Without this overload the
        /// customer ID stays 0.
        /// </summary>
        public CustomerOrder(int lOrderID, int lCustomerID, string sError)
            : this(lOrderID, sError)
        {
            this.mlCustomerID = lCustomerID;
        }
    }
}
