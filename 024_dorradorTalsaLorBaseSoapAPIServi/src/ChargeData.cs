/*
 * Reads charges from the tdCharges table of the client data source and returns them inside a
 * ResponseCharges. glstGetChargesByCondition turns a ChargeCondition into a where clause with
 * gsGetChargeConditionClause and passes that clause to glstGetCharges. glstGetCharges runs the
 * query ordered by ChargeID and fills one Charge for each row. Both helpers are public, so callers
 * can also build a clause alone or pass their own clause, which must use the alias c.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// WMS Datenzugriff: Chargen
    /// </summary>
    public class ChargeData
    {
        /// <summary>
        /// Chargendaten nach Bedingungen holen
        /// </summary>
        /// <param name="oClientInfo">Mandanteninformation</param>
        /// <param name="oChargeCondition">Bedingungen für die Abfrage</param>
        /// <returns></returns>
        public static ResponseCharges glstGetChargesByCondition(ClientInfo oClientInfo, ChargeCondition oChargeCondition)
        {
            // If no condition field is set, the clause stays empty and glstGetCharges runs without
            // a filter.
            string sClause = gsGetChargeConditionClause(oClientInfo, oChargeCondition);
            return glstGetCharges(oClientInfo, sClause);
        }

        /// <summary>
        /// Chargendaten holen - mit Where-Clause
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sClause"></param>
        /// <returns></returns>
        public static ResponseCharges glstGetCharges(ClientInfo oClientInfo, string sClause = "")
        {
            string sFields = string.Empty;
            string sTables = string.Empty;
            Recordset rsCharges = new Recordset();

            // The first column has no leading comma and every later column adds one. The recordset
            // handed to gbInit for each Charge holds exactly these columns.
            sFields += "c.ChargeID" +
                ",c.ChargeNumber" +
                ", c.ChargeName" +
                ", c.ChargeDescription" +
                ", c.ChargeMemo" +
                ", c.CreationDate" +
                ", c.ProductionDate" +
                ", c.ExpirationDate" +
                ", c.ProductID" +
                ", c.DimensionID" +
                ", c.DeliveryLock" +
                ", c.DeliveryLockText";

            sTables = "tdCharges AS c";

            ResponseCharges oResponse = new ResponseCharges();
            // The list is created before the query runs, so a query that finds no rows still
            // returns an empty list and not null.
            oResponse.Charges = new List<Charge>();

            // Rows are sorted by c.ChargeID and read from the client data source. The alias c used
            // in any caller's clause comes from the table string above.
            rsCharges = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, string.Empty, "c.ChargeID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rsCharges.EOF)
            {
                Charge oCharge = new Charge();
                SoapAPITools.gbInit(oCharge.oDyn, rsCharges);
                // gProcessDelay is called once for each charge row before the charge is added.
                SoapAPITools.gProcessDelay(oClientInfo);
                oResponse.Charges.Add(oCharge);

                rsCharges.MoveNext();
            }

            return oResponse;

        }

        /// <summary>
        /// Bedingungsstring Details für Chargen bauen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oChargeCondition"></param>
        /// <returns></returns>
        public static string gsGetChargeConditionClause(ClientInfo oClientInfo, ChargeCondition oChargeCondition)
        {
            // Filters are added one at a time through gsClauseAnd in a fixed order: ChargeID,
            // ProductID, ChargeNumber, ChargeName, ExpirationDate. For example, ChargeID 5 and
            // ProductID 7 with their flags set give the two conditions c.ChargeID =5 and
            // c.ProductID=7.
            string sClause = string.Empty;

            // The numeric filters depend only on their Specified flags, so an ID of 0 is still
            // filtered on when its flag is set.
            if (oChargeCondition.ChargeIDSpecified)
            {
                sClause = DataTools.gsClauseAnd(sClause, "c.ChargeID =" + oChargeCondition.ChargeID.ToString());
            }

            if (oChargeCondition.ProductIDSpecified)
            {
                sClause = DataTools.gsClauseAnd(sClause, "c.ProductID=" + oChargeCondition.ProductID.ToString());
            }

            if(!string.IsNullOrEmpty(oChargeCondition.ChargeNumber))
            {
                // Text filters are skipped when null or empty. Their values go through gsStr2Sql
                // before concatenation, while the numeric IDs are appended directly with ToString.
                sClause = DataTools.gsClauseAnd(sClause, "c.ChargeNumber=" + DataTools.gsStr2Sql(oChargeCondition.ChargeNumber));
            }

            if (!string.IsNullOrEmpty(oChargeCondition.ChargeName))
            {
                sClause = DataTools.gsClauseAnd(sClause, "c.ChargeName=" + DataTools.gsStr2Sql(oChargeCondition.ChargeName));
            }

            if (oChargeCondition.ExpirationDateSpecified)
            {
                // ISNULL puts a fixed far-future date in place of a missing expiration date, so
                // charges without an expiration date also pass the date filter.
                sClause = DataTools.gsClauseAnd(sClause, "ISNULL(c.ExpirationDate,'21000101') >=" + DataTools.gsDate2Sql(oChargeCondition.ExpirationDate));
            }
            
            return sClause;
        }
    }
}
