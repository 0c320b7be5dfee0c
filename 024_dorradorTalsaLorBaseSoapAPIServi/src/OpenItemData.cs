/*
 * Builds a SQL filter from an optional open-item debt query and returns the matching rows of
 * tdOpenItemsDebtMain as OpenItemDebtMain objects. The public method turns each supplied criterion
 * into a condition on the oidm alias. It then hands the combined clause to the private reader,
 * which runs the query on the client data source and maps each row. Errors are logged, not thrown,
 * so callers get a list, possibly empty or partial.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public class OpenItemData
    {
        /// <summary>
        /// Numeric and date criteria count only when their Specified flag is set and the value is
        /// above 0 or above DateTime.MinValue. OpenItemNr and CurrUnit have no flag and count
        /// whenever they are non-empty. A null condition passes an empty clause. For example,
        /// CustomerID 42 specified plus Completed specified as false yields oidm.CustomerID=42 and
        /// oidm.Completed=0, joined through DataTools.gsClauseAnd.
        /// </summary>
        public static List<OpenItemDebtMain> glstGetOpenItemsDebtMain(ClientInfo oClientInfo, OpenItemDebtMainCondition oOpenItemDebtMainCondition)
        {
            string sClause = string.Empty;

            if (oOpenItemDebtMainCondition != null)
            {
                if (oOpenItemDebtMainCondition.OpenItemIDSpecified && oOpenItemDebtMainCondition.OpenItemID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.OpenItemID=" + oOpenItemDebtMainCondition.OpenItemID.ToString());
                }

                if (oOpenItemDebtMainCondition.OpenItemNr.Length > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.OpenItemNr=" + oOpenItemDebtMainCondition.OpenItemNr.gs2Sql());
                }

                if (oOpenItemDebtMainCondition.CustomerIDSpecified && oOpenItemDebtMainCondition.CustomerID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.CustomerID=" + oOpenItemDebtMainCondition.CustomerID.ToString());
                }

                // DueDateFrom and DueDateTo are both inclusive bounds and may be given alone or
                // together.
                if (oOpenItemDebtMainCondition.DueDateFromSpecified && oOpenItemDebtMainCondition.DueDateFrom > DateTime.MinValue)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.DueDate>=" + DataTools.gsDate2Sql(oOpenItemDebtMainCondition.DueDateFrom));
                }

                if (oOpenItemDebtMainCondition.DueDateToSpecified && oOpenItemDebtMainCondition.DueDateTo > DateTime.MinValue)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.DueDate<=" + DataTools.gsDate2Sql(oOpenItemDebtMainCondition.DueDateTo));
                }

                if (oOpenItemDebtMainCondition.PaymentConditionIDSpecified && oOpenItemDebtMainCondition.PaymentConditionID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.PaymentCondition=" + oOpenItemDebtMainCondition.PaymentConditionID.ToString());
                }

                if (oOpenItemDebtMainCondition.CurrUnit.Length > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "oidm.CurrUnit=" + oOpenItemDebtMainCondition.CurrUnit.gs2Sql());
                }

                if (oOpenItemDebtMainCondition.CompletedSpecified)
                {
                    // The Completed flag is stored as a number: true is matched as -1 and false as
                    // 0.
                    if (oOpenItemDebtMainCondition.Completed)
                    {
                        sClause = DataTools.gsClauseAnd(sClause, "oidm.Completed=-1");
                    }
                    else
                    {
                        sClause = DataTools.gsClauseAnd(sClause, "oidm.Completed=0");
                    }
                }
            }

            return mlstGetOpenItemsDebtMain(oClientInfo, sClause);
        }

        /// <summary>
        /// Runs the query sorted by OpenItemNr and fills one OpenItemDebtMain per row from the
        /// recordset through oDyn.gbInit.
        /// </summary>
        private static List<OpenItemDebtMain> mlstGetOpenItemsDebtMain(ClientInfo oClientInfo, string sClause)
        {
            var result = new List<OpenItemDebtMain>();

            try
            {
                const string sFields = "oidm.OpenItemID, oidm.OpenItemNr, oidm.CustomerID, oidm.DueDate, oidm.PaymentCondition, oidm.CurrUnit, oidm.SumInvoiced, oidm.SumPayed, oidm.Completed";
                const string sTables = "tdOpenItemsDebtMain oidm";

                var oRsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "oidm.OpenItemNr", wfEnumDataSources.wfDataSourceClient);

                while (!oRsRecordset.EOF)
                {
                    var vOpenItemDebtMain = new OpenItemDebtMain();
                    vOpenItemDebtMain.oDyn.gbInit(oRsRecordset);
                    // Runs once per row, so the total processing delay grows with the number of
                    // rows returned.
                    SoapAPITools.gProcessDelay(oClientInfo);
                    result.Add(vOpenItemDebtMain);
                    oRsRecordset.MoveNext();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged together with the clause that caused it, and the rows
                // already added stay in result and are returned.
                oClientInfo.LogSysEvent("SoapAPI - mlstGetOpenItemsDebtMain: Clause: " + sClause + ", Exception: " + ex.Message);
            }

            return result;
        }
    }
}
