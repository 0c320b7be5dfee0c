/*
 * Blocks a base update of a support time balance type while any row in tdSupportTimeBalances still
 * uses its TypeID, adding a translated error and returning false; an empty or "0" record ID is
 * always allowed.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;

namespace dorrador.TalsaLor.CRM.Main{

    public class SupportTimeBalanceType: IBaseUpdate
    {
        bool IBaseUpdate.gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate)
        {
            string sRecordID = oUpdate.sRecordID;
			if ((sRecordID.bIsNotNullOrEmpty() && sRecordID != "0")) {
                // Single quotes are doubled so the ID stays inside the SQL string literal.
                string sCondition = ("TypeID='" + sRecordID.Replace("'", "''") + "'");
                int iBalances = DataMethods.glGetDBCount(oClientInfo, "tdSupportTimeBalances", sCondition);
                if (iBalances == 0) {
                    return true;
                }
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Kontingent kann nicht verändert werden, da es in Verwendung ist."));
                return false;
            }
			else{
                return true;
            }
		}
    }
     
}
