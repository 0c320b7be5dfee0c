using System;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	#region PPSProposalEditFunctions
	/// <summary>
	/// Keeps per-user entry quantities for production proposals in tsTempPPSProposalEdit, one row
	/// per user and proposal.
	/// </summary>
	public class PPSProposalEditFunctions
	{
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbClearEntries">
			<para>
				<arg type="ClientInfo" out="false">oclientinfo</arg>
				<arg type="int" out="false">lPPSProposalID</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbClearEntries(ClientInfo oclientinfo, int lPPSProposalID)
		{
			try
			{
				// Only the given proposal's row for the current user is removed.
				DataMethods2.glDBDelete(oclientinfo,"tsTempPPSProposalEdit","UserInitials="+DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)+" and PPSProposalID="+lPPSProposalID.ToString());
				return true;
			}
			catch(Exception ex)
			{
				oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo,"unbekannter Fehler bei dem Löschen der Erfassungseinträge:")+ex.Message);
				return false;
			}
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbSetQuantity">
			<para>
				<arg type="ClientInfo" out="false">oclientinfo</arg>
				<arg type="int" out="false">lPPSProposalID</arg>
				<arg type="decimal" out="false">cQuantity</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbSetQuantity(ClientInfo oclientinfo, int lPPSProposalID, decimal cQuantity)
		{
			try
			{
				// Check-then-write keeps a single row per user and proposal. The quantity is
				// replaced, never added to.
				if (DataMethods.gbDBExists(oclientinfo,"PPSProposalID","tsTempPPSProposalEdit","UserInitials="+DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)+" and PPSProposalID="+lPPSProposalID.ToString(),dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
				{
					DataMethods2.glDBUpdate(oclientinfo,"tsTempPPSProposalEdit","Quantity="+DataTypeFunctions.Str(cQuantity),"UserInitials="+DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)+" and PPSProposalID="+lPPSProposalID.ToString());
				}
				else
				{
					string TempSQl = "INSERT tsTempPPSProposalEdit(UserInitials,PPSProposalID,Quantity) VALUES($1$,$2$,$3$)";
					TempSQl=StringFunctions.Replace(TempSQl,"$1$",DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser),true);
					TempSQl=StringFunctions.Replace(TempSQl,"$2$",lPPSProposalID,true);
					TempSQl=StringFunctions.Replace(TempSQl,"$3$",DataTypeFunctions.Str(cQuantity),true);
					DataMethods2.glDBExecute(oclientinfo,TempSQl);
				}
				return true;
			}
			catch(Exception ex)
			{
				oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo,"unbekannter Fehler bei dem Setzen der Erfassungsmengen:")+ex.Message);
				return false;
			}
		}
	}
	#endregion
}
