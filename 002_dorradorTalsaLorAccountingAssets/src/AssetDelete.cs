/*
 * Listens for the event raised after an asset is deleted and resets AssetIDVirtualPool to 0 on
 * every asset that pointed to the deleted asset as its pool. Its before and info handlers do
 * nothing.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    internal class AssetDelete : ISysEvents2
    {
        #region ISysEvents2 Members

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            if (sPublisher == "EntityDelete" && sEventName == "Assets")
            {
                // The parameter string carries the deleted asset's ID. A value of 0 or less skips
                // the update.
                int lAssetID = sParams.glCInt();
                if (lAssetID > 0)
                {                    
                    // This updates every row whose AssetIDVirtualPool equals the deleted ID, so
                    // all members of a deleted pool become standalone assets.
                    DataMethods2.glDBUpdate(oClientInfo, "tdAssets", "AssetIDVirtualPool=0", "AssetIDVirtualPool=" + lAssetID.ToString());
                }
            }
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        #endregion
    }
}
