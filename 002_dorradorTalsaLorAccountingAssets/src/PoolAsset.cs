/*
 * Finds or creates the virtual pool asset for a period. Its number, group, variant, lifetime and
 * accounts come from general properties.
 */
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    public class PoolAsset
    {
        /// <summary>
        /// Returns the pool's AssetID, or 0 after an insert failure or any exception.
        /// </summary>
        public static int glGetOrCreatePoolAsset(ClientInfo oClientInfo, int lPeriod)
        {
            int lAssetID;
            
            try
            {
               
                string sUniversalString = GeneralProperties.gsGetGeneralProperty(oClientInfo, "VirtualPoolAssetUniversalString");
                string sDescPrefix = GeneralProperties.gsGetGeneralProperty(oClientInfo, "VirtualPoolAssetDescPrefix");
                int lLifetime = DataTypeFunctions.glCInt(GeneralProperties.glGetGeneralProperty(oClientInfo, "VirtualPoolLifetime"));
                // The rate is 100 divided by the pool lifetime, so a lifetime of 5 gives 20.
                decimal cLifetimePercental = DataTypeFunctions.gcCCur(100.0 / lLifetime);
                int lDefaultPoolAccount = GeneralProperties.glGetGeneralProperty(oClientInfo, "DefaultPoolAccount");
                int lDefaultPoolAccrualAccount = GeneralProperties.glGetGeneralProperty(oClientInfo, "DefaultPoolAccrualAccount");

                // For period 42 the number is the universal string followed by "42", and the
                // description is the prefix, a space and "42".
                string sAssetNumber = sUniversalString + lPeriod.ToString();
                string sAssetDesc = sDescPrefix + " " + lPeriod.ToString();

                string sClause = string.Empty;
                // A pool is reused only when number, group, description and the pool flag all
                // match.
                sClause = DataTools.gsClauseAnd(sClause, "AssetNumber=" + DataTools.gsStr2Sql(sAssetNumber));
                sClause = DataTools.gsClauseAnd(sClause, "AssetGroupName=" + DataTools.gsStr2Sql(sUniversalString));
                sClause = DataTools.gsClauseAnd(sClause, "AssetDesc=" + DataTools.gsStr2Sql(sAssetDesc));
                sClause = DataTools.gsClauseAnd(sClause, AssetFunctions.gsGetClauseOnlyPoolAssets());

                lAssetID = oClientInfo.glGetDBValue("AssetID", "tdAssets",  sClause);

                if (lAssetID != 0)
                {
                    sClause = DataTools.gsClauseAnd(string.Empty, "AssetID=" + lAssetID.ToString());
                    sClause = DataTools.gsClauseAnd(sClause, "BookingType=" + ((int)wfEnumAssetBookingType.wfBookingTypeAccrual).ToString());
                    // A matching pool that already has an accrual booking is not reused. Clearing
                    // lAssetID sends control to the insert below.
                    if (oClientInfo.gbDBExists("AssetBookingID", "tdAssetBookings", sClause))
                    {
                        // The time-of-day ticks, with trailing zeros trimmed, are appended to the
                        // description so the new pool's description differs from the old one.
                        sAssetDesc = sAssetDesc + System.DateTime.Now.TimeOfDay.Ticks.ToString().TrimEnd(char.Parse("0"));
                        lAssetID = 0;
                    }
                }

                if (lAssetID == 0)
                {
                    Asset oAsset = new Asset();

                    oAsset.oMember.set_Prop("AssetNumber", sAssetNumber);
                    oAsset.oMember.set_Prop("AssetDesc", sAssetDesc);
                    oAsset.oMember.set_Prop("AssetAccrualVariantName", sUniversalString);
                    oAsset.oMember.set_Prop("AssetGroupName", sUniversalString);
                    oAsset.oMember.set_Prop("Lifetime", lLifetime);
                    oAsset.oMember.set_Prop("LifetimePercental", cLifetimePercental);
                    oAsset.oMember.set_Prop("PurchaseDate", AssetAccrualDateFunctions.gdtGetBookingDateFromPeriod(oClientInfo, lPeriod));
                    // A new pool starts with purchase price and current value at 0, and its
                    // purchase date is the booking date of the period.
                    oAsset.oMember.set_Prop("PurchasePrice", 0);
                                        
                    oAsset.oMember.set_Prop("AssetAccountID", lDefaultPoolAccount);
                    oAsset.oMember.set_Prop("AccrualAccountID", lDefaultPoolAccrualAccount);
                    oAsset.oMember.set_Prop("AssetAccrualTableID", 0);

                    oAsset.oMember.set_Prop("CurrentValue", 0);
                    oAsset.oMember.set_Prop("IsVirtualPool", true);
                    oAsset.oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);

                    // On success the ID assigned by the insert is returned. On failure an error is
                    // added and 0 is returned.
                    if (oAsset.bInsert(oClientInfo))
                        lAssetID = oAsset.oMember.get_lProp("AssetID");
                    else
                    {
                        oClientInfo.oErrors.bAdd(oClientInfo.gsTranslate("Fehler beim Erstellen des Abschreibungspools."));
                        lAssetID = 0;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is logged with its inner exception and turned into a return value
                // of 0.
                oClientInfo.LogSysEvent("glGetOrCreateVirtualPoolAsset error: " + ex.Message.ToString() + ex.InnerException?.ToString(),wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                lAssetID = 0;
            }
            return lAssetID;
        }
    }
}
