using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.CRM.Main
{
    public class SupportTimeBalanceActivity
    {
        /// <summary>
        /// Brings every allowance, or only one customer's when lCustomerID is not 0, up to date. It
        /// adds the first credit, any expiry and each missing periodic credit.
        /// </summary>
        public static bool gbRefresh(ClientInfo oClientInfo, int lCustomerID = 0)
        {
            string customerFilter = "";
            if(lCustomerID != 0){
                customerFilter = " WHERE CustomerID=" + lCustomerID;
            }
            
            Recordset rsBalances = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportTimeBalances sb LEFT JOIN tdSupportTimeBalanceTypes sbt ON sb.TypeID = sbt.TypeID" + customerFilter);

            // After any insert the loop continues without MoveNext, so the same allowance is
            // checked again. Each pass adds one period until it is current.
            while (!rsBalances.EOF)
            {
                int type = rsBalances.get_Fields("Interval").lValue;
                int balanceId = rsBalances.get_Fields("BalanceID").lValue;
                int typeId = rsBalances.get_Fields("TypeID").lValue;
                int Expires = rsBalances.get_Fields("Expires").lValue;
                int inActive = rsBalances.get_Fields("InActive").lValue;
                DateTime startDate = rsBalances.get_Fields("StartDate").dtValue;
                DateTime endDate = rsBalances.get_Fields("EndDate").dtValue;

                // Only credit (0), periodic credit (1) and expiry (2) entries count. The newest
                // comes first, so it sets the last refresh date.
                Recordset rsActivities = DataMethods.grsGetDBRecordset(oClientInfo, "*",
                    "tdSupportTimeBalanceActivities sba LEFT JOIN tdSupportTimeBalances sb ON sb.BalanceID = sba.BalanceID",
                    "sba.BalanceID=" + balanceId + " AND (Type = 0 OR Type = 1 OR Type = 2)",
                    "", "Date DESC");

                //No recordset found and startDate <= today 
                if(rsActivities.RecordCount == 0 && startDate.Date <= DateTime.Now.Date)
                {                
                    int activityId = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                    decimal amount = DataMethods.gcGetDBValue(oClientInfo, "Amount", "tdSupportTimeBalanceTypes", "TypeID=" + typeId);
                    string query;
                    
                    // An allowance linked to a sales order position records the order as its
                    // source. Otherwise the allowance itself is the source.
                    if(rsBalances.get_Fields("SalesOrderPosID").lValue == 0)
                    {
                        query = "INSERT INTO tdSupportTimeBalanceActivities (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES (" + 
                				    activityId + ", " + balanceId + ", " + amount.gs2Sql() + ", " + DataTools.gsDateTime2Sql(startDate) + ", 0, " + 
                                    balanceId + ", " + 7650 + ")";                                     
                    }
                    else
                    {
                        query = "INSERT INTO tdSupportTimeBalanceActivities (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES (" + 
                				    activityId + ", " + balanceId + ", " + amount.gs2Sql() + ", " + DataTools.gsDateTime2Sql(startDate) + ", 0, " + 
                                    DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdSalesOrderPos", "OrderPosID=" + rsBalances.get_Fields("SalesOrderPosID").lValue) + ", " + 3000 + ")"; 
                    }

                    DataMethods2.glDBExecute(oClientInfo, query);

                    // Without MoveNext the next pass sees this new entry and continues from it.
                    continue;
                }               

                // Balance has not started yet
                if (rsActivities.RecordCount == 0)
                {
                    rsBalances.MoveNext();
                    continue;
                }
                
                // We have an entry so we need to check if an update is required
                rsActivities.MoveFirst();
                DateTime lastEntryDate = rsActivities.get_Fields("Date").dtValue;
                
                // Today is the default, so Interval 0 or an unknown value never passes the
                // strictly earlier test below and is never refreshed.
                DateTime nextBalanceRefreshDate = DateTime.Now.Date;

                if (type == 0)
                {
                    // No automatic balance updates required because type is set to never
                }
                else if (type == 1) // One Day
                {
                    // Get the balance update date so we can update the balance value if neccesary
                    nextBalanceRefreshDate = rsActivities.get_Fields("Date").dtValue.Date.AddDays(1);
                }
                else if (type == 2) // One Week
                {
                    // Get the balance update date so we can update the balance value if neccesary
                    nextBalanceRefreshDate = rsActivities.get_Fields("Date").dtValue.Date.AddDays(7);
                }
                else if (type == 3) // One Month 
                {
                    // Get the balance update date so we can update the balance value if neccesary
                    nextBalanceRefreshDate = rsActivities.get_Fields("Date").dtValue.Date.AddMonths(1);
                }
                else if (type == 4) // Three Month
                {
                    // Get the balance update date so we can update the balance value if neccesary
                    nextBalanceRefreshDate = rsActivities.get_Fields("Date").dtValue.Date.AddMonths(3);
                }
                else if (type == 5) // Six Month
                {
                    // Get the balance update date so we can update the balance value if neccesary
                    nextBalanceRefreshDate = rsActivities.get_Fields("Date").dtValue.Date.AddMonths(6);
                }
                else if (type == 6) // One Year
                {
                    // Get the balance update date so we can update the balance value if neccesary
                    nextBalanceRefreshDate = rsActivities.get_Fields("Date").dtValue.Date.AddYears(1);
                }

                // A flag value of -1 means set. The refresh date must be strictly before today. It
                // must also fall on or before the end date; the whole end day counts. MinValue
                // means there is no end date.
                if (nextBalanceRefreshDate < DateTime.Now.Date && inActive != -1 && (endDate == DateTime.MinValue || nextBalanceRefreshDate.AddSeconds(-1) < endDate.Date.AddDays(1)))
                {
                    //Expires? 
                    if(Expires == -1){
                        //create an expiry entry
                        int activityId = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                        // The expiry cancels every entry before the refresh date, so the allowance
                        // is zero when the new credit starts.
                        decimal negativeAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)*-1", "tdSupportTimeBalanceActivities", "BalanceID=" + balanceId + " AND CAST(Date AS Datetime) < " + DataTools.gsDateTime2Sql(nextBalanceRefreshDate));
                        // It is dated one second before the refresh date, so it sorts before that
                        // period's credit.
                        string updateQuery = "INSERT INTO tdSupportTimeBalanceActivities (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES (" + activityId + ", " + balanceId +  ", " + negativeAmount.gs2Sql() + ", " + DataTools.gsDateTime2Sql(nextBalanceRefreshDate.AddSeconds(-1)) + ", 2, " + balanceId + ", 7650)";
                        DataMethods2.glDBExecute(oClientInfo, updateQuery);
                    }              

                    // Example, monthly: last entry Jan 10, today Apr 15. Passes add Feb 10, Mar 10
                    // and Apr 10. May 10 is not before today, so the loop moves on.
                    if(endDate == DateTime.MinValue || nextBalanceRefreshDate < endDate.Date.AddDays(1)){
                        // Get the amount that the balance needs to with a period updated
                        int activityId = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                        decimal amount;
                        // Chargeable allowances still get a periodic entry, but with a zero
                        // amount.
                        if(rsBalances.get_Fields("Chargeable").lValue == -1){
                            amount = new decimal();
                        }else{
                            amount = DataMethods.gcGetDBValue(oClientInfo, "Amount", "tdSupportTimeBalanceTypes", "TypeID=" + typeId);
                        }
                        
                        string updateQuery = "INSERT INTO tdSupportTimeBalanceActivities (ActivityID, BalanceID, Amount, Date, Type, RecordID, EntityID) VALUES (" + activityId + ", " + balanceId + ", " + amount.gs2Sql() + ", " + DataTools.gsDateTime2Sql(nextBalanceRefreshDate) + ", 1, " + balanceId + ", 7650)";
                        DataMethods2.glDBExecute(oClientInfo, updateQuery);
                        // The new entry becomes the newest, so the next pass measures from it.
                        continue;
                    }
                }
                
                rsBalances.MoveNext();
            }
            
            return true;
        }
    }
}
