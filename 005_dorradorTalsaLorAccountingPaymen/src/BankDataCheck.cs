/*
 * Selects bank-data rows whose SEPA direct-debit mandates should be checked, checks each one and
 * stores the result on the row. gsGetClause turns a semicolon-separated parameter string into a
 * WHERE clause over tdBankData joined to tdCustomers. bGetItemList uses that clause to build the
 * list of BankDataIDs, and bProcessItem checks one ID at a time. It writes the error code and the
 * check date back, and the check-option filter later reads both of them. The other interface
 * methods do nothing and return true.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	public class BankDataCheck : IServerProcess
	{
		public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList) 
		{
			// The WHERE clause uses aliases bd and c, so it only works with this join.
			string sWhere = gsGetClause(oClientInfo, sParams);
			string sFrom = "tdBankData bd INNER JOIN tdCustomers c ON bd.CustomerID=c.CustomerID";
			FastRecordset frs;
			frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "bd.BankDataID", sFrom, sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			StringBuilder sbItemList = new StringBuilder();
			// The result is built as ";id1;id2…" and the leading separator is trimmed afterwards.
			// IDs 5 and 9 give "5;9", and no rows gives an empty string.
			while (!frs.EOF)
			{
				sbItemList.Append(";");
				sbItemList.Append(frs[0].sValue);
				frs.MoveNext();
			}
			sItemList = sbItemList.ToString().TrimStart(';');
			return true;
		}
		

		public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams) 
		{
			return true;
		}

		/// <summary>
		/// sItemID is one entry from the list built by bGetItemList. A missing SEPADate falls back
		/// to DateTime.MinValue before the mandate is checked.
		/// </summary>
		public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
		{
			int iBankDataID = DataTypeFunctions.glCInt(sItemID);
			QueryParams qryParms = new QueryParams("BankDataID", iBankDataID);
			string sMandate = DataMethods.gsGetDBValuePQ(oClientInfo, "SEPAMandat", "tdBankData", "BankDataID=@BankDataID", qryParms, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			DateTime dtMandateIssuedAt = DataMethods.gdtGetDBValuePQ(oClientInfo, "SEPADate", "tdBankData", "BankDataID=@BankDataID", qryParms, DateTime.MinValue, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// The same timestamp is passed to the check and stored as MandateCheckDate. Check
			// option 1 therefore skips a row that passed today until the next calendar day.
			DateTime dtCheckDate = DateTime.Now;
			int lMandateErrorCode = SEPAAdvice.glCheckMandate(oClientInfo, iBankDataID, sMandate, dtMandateIssuedAt, dtCheckDate);
			// The row is updated even when the check returns an error code, so failures are
			// recorded as well as successes.
			qryParms.AddParamInt("Code", lMandateErrorCode);
			qryParms.AddParamDateTime("CheckDate", dtCheckDate);
			DataMethods2.glDBUpdatePQ(oClientInfo, "tdBankData", "ErrorCodeID=@Code,MandateCheckDate=@CheckDate", "BankDataID=@BankDataID", qryParms);

			return true;
		}

		public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams) 
		{
			return true;
		}

		public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams) 
		{
			return true;
		}

		public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel) 
		{
			return true;
		}

		/// <summary>
		/// sParams must hold at least seven ';'-separated fields, or the array indexing throws. The
		/// fields are customer from, customer to, group, subgroups flag, all-divisions flag, check
		/// option and active-only flag. An eighth field, the output flag, is optional.
		/// </summary>
		public static string gsGetClause(ClientInfo oClientInfo, string sParams) 
		{
			string[] arrParams = sParams.Split(';');
			int lCustomerFrom = DataTypeFunctions.glCInt(arrParams[0]);
			int lCustomerTo = DataTypeFunctions.glCInt(arrParams[1]);
			string sCustomerGroup = arrParams[2];
			bool bCustomerGroupWithSubGroups = DataTypeFunctions.gbCBool(arrParams[3]);
			bool bUseAllDivisions = DataTypeFunctions.gbCBool(arrParams[4]);
			int lCheckOption = DataTypeFunctions.glCInt(arrParams[5]);
			bool bActive = DataTypeFunctions.gbCBool(arrParams[6]);
			bool bOutput = false;
			if (arrParams.Length == 8) 
			{
				bOutput = DataTypeFunctions.gbCBool(arrParams[7]);
			}

			string sClause = string.Empty;
			
			// Customer IDs are turned into customer numbers, so the range is compared on
			// CustomerNumber and not on the ID.
			if (lCustomerFrom > 0) 
			{
				string sCustomerNumberFrom = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerFrom.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				sClause = sClause.gsClauseAnd("CustomerNumber>=" + sCustomerNumberFrom.gs2Sql(), sCustomerNumberFrom.bIsNotNullOrEmpty());
			}

			if (lCustomerTo > 0) 
			{
				string sCustomerNumberTo = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerTo.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				sClause = sClause.gsClauseAnd("CustomerNumber<=" + sCustomerNumberTo.gs2Sql(), sCustomerNumberTo.bIsNotNullOrEmpty());
			}
			
			if (!string.IsNullOrEmpty(sCustomerGroup)) 
			{
				sCustomerGroup = sCustomerGroup.gs2Sql();
				if (!bCustomerGroupWithSubGroups) 
					sClause = DataTools.gsClauseAnd(sClause, "c.CustomerGroup=" + sCustomerGroup);
				else 
				{
					// With subgroups, every group whose tree path starts with the selected group's
					// path is included. If no tree path is found, only the exact group is used.
					string sCustomerGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustomerGroup, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (sCustomerGroupTree.bIsNotNullOrEmpty())
						sClause = DataTools.gsClauseAnd(sClause, "c.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sCustomerGroupTree + "%").gs2Sql() + ")");
					else
						sClause = DataTools.gsClauseAnd(sClause, "c.CustomerGroup=" + sCustomerGroup);
				}
			}

			// Without all divisions, customers in the user's division match, and so do customers
			// with no division or division 0.
			if (!bUseAllDivisions)
				sClause = DataTools.gsClauseAnd(sClause, "(c.Division=" + oClientInfo.oClientProperties.lDivisionNr.ToString() + " OR c.Division IS NULL OR c.Division=0)");

			if (bActive)
				sClause = DataTools.gsClauseAnd(sClause, "c.InActive=0");

			// Unless the output flag is set, only default banks or accounts that allow debit
			// advice are checked.
			if (!bOutput)
			{
				sClause = sClause.gsClauseAnd("(bd.DefaultBank<>0 OR bd.DebitAdviceAllowed<>0)");
			}

			// Option 1 picks rows that were never checked, that hold a nonzero code, or that were
			// last checked before today. Option 2 picks only rows never checked, and option 3 only
			// rows with code 0. Any other value adds no filter.
			switch (lCheckOption)
			{
				case 1:
					sClause = DataTools.gsClauseAnd(sClause, "(bd.ErrorCodeID IS NULL OR bd.ErrorCodeID<>0 OR datediff(day,bd.MandateCheckDate,getdate())>0)");
					break;
				case 2:
					sClause = DataTools.gsClauseAnd(sClause, "bd.ErrorCodeID IS NULL");
					break;
				case 3:
					sClause = DataTools.gsClauseAnd(sClause, "bd.ErrorCodeID=0");
					break;
			}
			
			return sClause;
		}		
	}
}
