/*
 * Creates new customer records by copying an existing template customer. glGetTemplateCustomer and
 * glCopyCustomerTemplate2 choose the template through a chain of fallbacks: prospect, prospect
 * group, division, country, country group, and finally the general property
 * "Template_WebShopCustomer". glCopyCustomer duplicates both the template's address and its
 * customer row inside one transaction, giving them fresh record IDs and cleared ERP and audit
 * fields. glNewCustomerForAddress instead attaches a copy of the template, or a minimal new row,
 * to an existing address. It then applies prospect data and writes a change log entry.
 */
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.Updates.General;
using dorrador.TalsaLor.Base.General;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    public class CustomerServicesT
    {

        #region CopyCustomer

        /// <summary>
        /// The division's template customer takes precedence, and the general property is used only
        /// when the division has none.
        /// </summary>
        public static int glCopyCustomerTemplate(ClientInfo oClientInfo, string sTempateName, bool bComplete = true)
        {
            try
            {
                int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lCustomerID == 0)
                    lCustomerID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Template_WebShopCustomer");
                return glCopyCustomer(oClientInfo, lCustomerID, bComplete);
            }
            catch (Exception oex)
            {
                oClientInfo.LogSysEvent("Error in glCopyCustomerTemplate: " + oex.Message);
                throw oex;
            }
        }

        /// <summary>
        /// Copies the address first, because the new customer row must point to the new address ID.
        /// Either missing source row rolls back and returns 0. On an exception, the error is
        /// logged, the transaction is rolled back and the exception is rethrown.
        /// </summary>
        public static int glCopyCustomer(ClientInfo oClientInfo, int lCustomerID, bool bComplete = true)
        {
            try
            {
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                string sSql = "SELECT * FROM tdAddresses WHERE AddressID = " + DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID);
                Recordset rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                if (rs.EOF)
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return 0;
                }
                int lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                // Only the key is replaced before the insert statement is built from the fetched
                // row. All other address columns are carried over, and the audit columns are reset
                // by the update that follows.
                rs.Fields["AddressID"].Value = lAddressID;
                string sStmt = DataTools.gsGetInsertStmt(rs, "tdAddresses");
                DataMethods2.glDBExecute(oClientInfo, sStmt);
                rs = null;
                string sWhere = "AddressERPID = NULL " +
                    ", CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now) +
                    ", CreationUser=" + oClientInfo.oClientProperties.sCurrentUser.gsStr2Sql() +
                    ", ChangeDate=NULL" +
                    ", ChangeUser=NULL";
                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sWhere, "AddressID=" + lAddressID);

                sSql = "SELECT * FROM tdCustomers WHERE CustomerID = " + lCustomerID;
                rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                if (rs.EOF)
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return 0;
                }
                int lCustomerNewID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                // The copied customer is linked to the new address, and the ERP key is cleared so
                // that the copy is not tied to the source customer in the ERP.
                rs.Fields["AddressID"].Value = lAddressID;
                rs.Fields["CustomerID"].Value = lCustomerNewID;
                rs.Fields["CustomerERPID"].Value = System.DBNull.Value;
                sStmt = DataTools.gsGetInsertStmt(rs, "tdCustomers");
                DataMethods2.glDBExecute(oClientInfo, sStmt);
                rs = null;
                sWhere = " CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now) +
                    ", CreationUser=" + oClientInfo.oClientProperties.sCurrentUser.gsStr2Sql() +
                    ", ChangeDate=NULL" +
                    ", ChangeUser=NULL" +
                    ", PaymentBehavior=NULL" +
                    ", LastReminderDate=NULL" +
                    ", LastActivity=NULL";

                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", sWhere, "CustomerID=" + lCustomerNewID);
                // Returns the new ID only when the commit succeeds. Otherwise it returns 0, even
                // though the rows were written inside the transaction.
                if (oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                    return lCustomerNewID;
                else
                    return 0;
            }
            catch (Exception oex)
            {
                oClientInfo.LogSysEvent("Error in glCopyCustomer: " + oex.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw oex;
            }

        }

        #endregion

        #region ClonenCustomer

        /// <summary>
        /// The country lookup runs only when the division already supplied a template and a country
        /// is given. If the country and the country group both yield 0, the division template found
        /// earlier is replaced by the general property.
        /// </summary>
        public static long glCopyCustomerTemplate2(ClientInfo oClientInfo, string sTempateName, string sCountry = "", bool bComplete = true)
        {
            try
            {
                int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (lCustomerID != 0 && sCountry.bIsNotNullOrEmpty())
                {
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomer", "tdCountries", "CountryID=" + DataTools.gsStr2Sql(sCountry), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lCustomerID == 0)
                        lCustomerID = DataMethods.glGetDBValue(oClientInfo, "cg.DefaultCustomer", "tdCountryGroups cg INNER JOIN tdCountries c ON c.CountryGroup=cg.CountryGroupName", "c.CountryID=" + DataTools.gsStr2Sql(sCountry), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                if (lCustomerID == 0)
                    lCustomerID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Template_WebShopCustomer");
                return glCopyCustomer(oClientInfo, lCustomerID, bComplete);
            }
            catch (Exception oex)
            {
                oClientInfo.LogSysEvent("Error in glCopyCustomerTemplate2: " + oex.Message);
                throw oex;
            }
        }

        public static int glGetTemplateCustomer(ClientInfo oClientInfo, int lAddressID)
        {
            return glGetTemplateCustomer(oClientInfo, lAddressID, 0);
        }

        /// <summary>
        /// Each fallback runs only while the result is still 0. For example, with no prospect
        /// template and no prospect group, but a division template of 12, the method returns 12
        /// without consulting the country. The method can still return 0 if every source is empty.
        /// </summary>
        public static int glGetTemplateCustomer(ClientInfo oClientInfo, int lAddressID, int lProspectID)
        {
            int lCustomerID = 0;

            if (lProspectID != 0)
            {
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "TemplateCustomer", "tdProspects", "ProspectID=" + lProspectID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            if (lCustomerID == 0)
            {
                // This lookup also runs when lProspectID is 0, and then it queries ProspectID=0.
                string sProspectGroup = DataMethods.gsGetDBValue(oClientInfo, "ProspectGroup", "tdProspects", "ProspectID=" + lProspectID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sProspectGroup.bIsNotNullOrEmpty())
                {
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "TemplateCustomer", "tdProspectGroups", "ProspectGroupName=" + sProspectGroup.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }

            if (lCustomerID == 0)
            {
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            if (lCustomerID == 0)
            {
                // The country comes from the target address, not from the template customer.
                string sCountry = DataMethods.gsGetDBValue(oClientInfo, "Country", "tdAddresses", "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomer", "tdCountries", "CountryID=" + DataTools.gsStr2Sql(sCountry), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lCustomerID == 0)
                {
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "cg.DefaultCustomer", "tdCountryGroups cg INNER JOIN tdCountries c ON c.CountryGroup=cg.CountryGroupName", "c.CountryID=" + DataTools.gsStr2Sql(sCountry), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }

            if (lCustomerID == 0)
            {
                lCustomerID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Template_WebShopCustomer");
            }
            return lCustomerID;
        }

        /// <summary>
        /// The new customer row is not written inside a transaction, so each insert and update here
        /// takes effect on its own.
        /// </summary>
        public static int glNewCustomerForAddress(ClientInfo oClientInfo, int lAddressID, int lProspectID)
        {

            int lCustomerID = glGetTemplateCustomer(oClientInfo, lAddressID, lProspectID);
            string sCustomerNumber = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopCustomerNumber");
            // "*" is the fallback number pattern, and it is also used when formatting produces an
            // empty number.
            if (sCustomerNumber.bIsNullOrEmpty())
                sCustomerNumber = "*";
            Recordset rsCustomer;
            int lNewCustomerID;
            lNewCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
            string sStmt;
            string sCustomerNumberNew = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCustomerNumber, "Customers");
            if (sCustomerNumberNew.bIsNullOrEmpty())
                sCustomerNumberNew = "*";
            rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lCustomerID);
            // If the template row is missing, a minimal customer row is inserted with group "*"
            // and the internal currency of the current period.
            if (rsCustomer.EOF)
            {
                sStmt = "INSERT INTO tdCustomers(CustomerID,AddressID,CustomerNumber,CustomerGroup,CurrencyUnit)"
                    + "VALUES (" + lNewCustomerID + "," + lAddressID + "," + sCustomerNumberNew.gsStr2Sql()
                    + "," + "*".gsStr2Sql()
                    + "," + DataTools.gsStr2Sql(Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod)) + ")";
                DataMethods2.glDBExecute(oClientInfo, sStmt);
            }
            else
            {
                rsCustomer.Fields["AddressID"].Value = lAddressID;
                rsCustomer.Fields["CustomerID"].Value = lNewCustomerID;
                rsCustomer.Fields["CustomerNumber"].Value = sCustomerNumberNew;
                rsCustomer.Fields["CustomerERPID"].Value = System.DBNull.Value;

                DataMethods2.glDBExecute(oClientInfo, DataTools.gsGetInsertStmt(rsCustomer, "tdCustomers"));
            }

            // The same reset of audit, payment and activity fields as in glCopyCustomer, applied
            // in a single update at the end.
            sStmt = " CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now) +
                    ", CreationUser=" + oClientInfo.oClientProperties.sCurrentUser.gsStr2Sql() +
                    ", ChangeDate=NULL" +
                    ", ChangeUser=NULL" +
                    ", PaymentBehavior=NULL" +
                    ", LastReminderDate=NULL" +
                    ", LastActivity=NULL";

            if (lProspectID != 0)
            {
                int lRepresentative1 = DataMethods.glGetDBValue(oClientInfo, "Representative", "tdProspects", "ProspectID=" + lProspectID);
                if (lRepresentative1 != 0)
                    sStmt += ",Representative=" + lRepresentative1;

                // InActive=-1 marks the prospect as inactive when the setting is on. Without a
                // prospect ID, every prospect on the same address is marked this way instead.
                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SetTransferedProspectsInActive"))
                    DataMethods2.glDBUpdate(oClientInfo, "tdProspects", "InActive=-1", "ProspectID=" + lProspectID);

                //Prospektdimension übernehmen
                bool usecurrentdiv = GeneralProperties.gbGetGeneralProperty(oClientInfo, "EntityNewUseCurrentDivision");
                int lDiv = 0;
                // Division comes from the current client when EntityNewUseCurrentDivision is set,
                // and otherwise from the prospect. A value of 0 leaves the copied division
                // unchanged.
                if (usecurrentdiv)
                {
                    lDiv = oClientInfo.oClientProperties.lDivisionNr;
                }
                else
                {
                    lDiv = DataMethods.glGetDBValue(oClientInfo, "Division", "tdProspects", "ProspectID=" + lProspectID);
                }
                if (lDiv != 0)
                {
                    sStmt += ",Division=" + lDiv;
                }
            }
            else
            {
                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SetTransferedProspectsInActive"))
                    DataMethods2.glDBUpdate(oClientInfo, "tdProspects", "InActive=-1", "AddressID=" + lAddressID);
            }


            DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", sStmt, "CustomerID=" + lNewCustomerID);

            // Rereads the finished row so that the change log records the final values after the
            // update.
            rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lNewCustomerID);

            if (!rsCustomer.EOF)
                ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Customers", (DataTypeFunctions.gsCStr(lNewCustomerID)), "", rsCustomer);

            return lNewCustomerID;
        }
        #endregion
}

}
