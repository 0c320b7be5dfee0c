/*
 * Creates one support time balance row for a customer and balance type, with a new record ID and a
 * newly formatted balance number.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.CRM.Main
{
    public class SupportTimeBalance
    {
        public static Boolean gbNew(ClientInfo oClientInfo, int lCustomerID, int lTypeID, DateTime dtStartDate, String sBalanceDesc, int lSalesOrderPosID = 0)
        {
            Int32 chargeable;
            Int32 lBalanceID;
            String strNewNumber;
            String strSQLQuery;

            // Type 0 or an empty description returns false before any database work.
            if (lTypeID == 0 || sBalanceDesc == "") return false;

            chargeable = DataMethods.glGetDBValue(oClientInfo, "Chargeable", "tdSupportTimeBalanceTypes", "TypeID=" + lTypeID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            // A type whose Chargeable is -1 allows only one balance per customer: a customer who
            // already has one of this type gets false.
            if (chargeable == -1)
            {
                int lRet = DataMethods.glGetDBCount(oClientInfo, "tdSupportTimeBalances", "CustomerID=" + lCustomerID.ToString() + " AND TypeID=" + lTypeID.ToString(), "*", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if(lRet!=0)
                {
                    return false;
                }
            }


            lBalanceID = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalances");
            strNewNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "SupportTimeBalances");
            strSQLQuery = "INSERT INTO tdSupportTimeBalances (BalanceID, BalanceNumber, BalanceDesc, CustomerID, TypeID, StartDate, Notify, NotifyAt, SalesOrderPosID) VALUES (" + 
                lBalanceID.ToString() + ", " + 
                strNewNumber.gs2Sql() +", " + 
                sBalanceDesc.gs2Sql() + ", " +
                lCustomerID.ToString() + ", " +
                lTypeID.ToString() + ", " +
                DataTools.gsDate2Sql(dtStartDate) + ", 0, 0, " +
                lSalesOrderPosID.ToString() + ")";

            // The insert uses Notify and NotifyAt 0; its result is not checked, so true is
            // returned regardless.
            DataMethods2.glDBExecute(oClientInfo, strSQLQuery);
            return true;
        }
    }
}
