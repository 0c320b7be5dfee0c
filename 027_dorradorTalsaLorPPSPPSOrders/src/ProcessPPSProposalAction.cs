/*
 * A server process that turns selected production proposals into production orders or purchase
 * orders. The XML parameters carry an action Type and a semicolon-separated list of
 * PPSProposalIDs. bGetItemList keeps only proposals that are still open. bOpenBatch copies Type
 * and the ID list into the shared oParams object, which bProcessItem reads for every item. Each
 * item takes its quantity from the user's tsTempPPSProposalEdit row, skips creation when the
 * product's state locks it, and deletes the edit row afterwards. Created IDs accumulate in the
 * client value PPSProposal_PurchaseOrderIDs, which is cleared when the process opens and again
 * when it closes.
 */
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.PPS.PPSOrders;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class ProcessPPSProposalAction : IServerProcess
    {
        #region IServerProcess Member

        /// <summary>
        /// Example: IDs "4;7;9", where 7 is closed, yield "4;9".
        /// </summary>
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            DynamicObject oProcessParams = new DynamicObject();
            oProcessParams = moGetParams(oClientInfo, sParams);

            sItemList = "";
            String[] saPPSProposalIDs;
            saPPSProposalIDs = StringFunctions.Split(oProcessParams.get_sProp("PPSProposalIDs", ""), ";");
            foreach (string s in saPPSProposalIDs) { 
                // Each ID is converted with glCInt before the existence check.
                if (DataMethods.gbDBExists(oClientInfo, "*", "tdPPSProposals", "IsClosed=0 AND PPSProposalID="+DataTypeFunctions.glCInt(s)))
                {
                    if (!string.IsNullOrEmpty(sItemList))
                        sItemList = sItemList + ";";
                    sItemList = sItemList + s;
                }
            }
            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            XmlDocument oXml = new XmlDocument();
            // Parses the raw parameters. Each element is copied only when present, so a missing
            // node leaves that property unset.
            oXml.loadXML(sParams);

            XmlNode oNode = oXml.selectSingleNode("//*/Type");

            if (oNode != null)
                oParams.set_Prop("Type", oNode.text);

            oNode = oXml.selectSingleNode("//*/PPSProposalIDs");
            if (oNode != null)
                oParams.set_Prop("PPSProposalIDs", oNode.text);
            
            oParams = moGetParams(oClientInfo, sParams);

            return true; 
        }

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // Starts every run with an empty list of created document IDs.
            ClientValues.gbClearClientValue(oClientInfo, "PPSProposal_PurchaseOrderIDs");

            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            string sType;
            int lID = 0;

            // Relies on bOpenBatch having run first to store Type in oParams. Without it the type
            // is "" and no document is created.
            sType = oParams.get_sProp("Type", "");

            // Reads the quantity the user entered for this proposal.
            decimal cQuantity = DataMethods.glGetDBValue(oClientInfo, "Quantity", "tsTempPPSProposalEdit", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and PPSProposalID=" + DataTypeFunctions.glCInt(sItemID).ToString());

            // Produktionsauftrag anlegen
            if (sType == "CreatePPSOrder")
            {
                // pruefen ob der Status das Anlegen erlaubt
                bool PPSLock= DataMethods.gbGetDBValuePQ(oClientInfo, "ps.PPSLock", "tdProductStates ps INNER JOIN tdProducts p ON ps.StateID=p.ProductState INNER JOIN tdPPSProposals pp ON pp.ProductID=p.ProductID",
                    "pp.PPSProposalID=@ProposalID", new QueryParams("ProposalID", DataTypeFunctions.glCInt(sItemID)), false);

                if (!PPSLock)
                {
                    // lID stays 0 when the product is locked, which skips recording below.
                    lID = PPSOrderFunctions.glCreatePPSOrderFromProposal(oClientInfo, DataTypeFunctions.glCInt(sItemID), cQuantity);                
                }
            }

            // Bestellung anlegen
            if (sType == "CreatePurchaseOrder")
            {
                // pruefen ob der Status das Anlegen erlaubt
                bool PurchaseLock = DataMethods.gbGetDBValuePQ(oClientInfo, "ps.PurchaseOrderLock", "tdProductStates ps INNER JOIN tdProducts p ON ps.StateID=p.ProductState INNER JOIN tdPPSProposals pp ON pp.ProductID=p.ProductID",
                    "pp.PPSProposalID=@ProposalID", new QueryParams("ProposalID", DataTypeFunctions.glCInt(sItemID)), false);
                
                if (!PurchaseLock)
                {
                    lID = PPSProposalFunctions.glCreatePurchaseOrder(oClientInfo, DataTypeFunctions.glCInt(sItemID), cQuantity);
                }
            }

            // Eingabe loeschen
            DataMethods2.glDBDelete(oClientInfo, "tsTempPPSProposalEdit", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and PPSProposalID=" + DataTypeFunctions.glCInt(sItemID).ToString());


            // Both production order IDs and purchase order IDs go into the same comma-separated
            // list, for example "101,102". The method returns true whether or not a document was
            // created.
            if (lID != 0)
            {
                // Bestellung oder Produktionsauftrag in Bearbeitung aufnehmen
                string sList = ClientValues.gsGetClientValue(oClientInfo, "PPSProposal_PurchaseOrderIDs");
                if(sList.bIsNotNullOrEmpty())
                    sList = sList +",";
                sList = sList + lID.ToString();
                ClientValues.gbSetClientValue(oClientInfo, "PPSProposal_PurchaseOrderIDs", sList);
                return true;
            }
            else
                return true;
        }

        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // Clearing again on close means the list lasts only for this run.
            ClientValues.gbClearClientValue(oClientInfo, "PPSProposal_PurchaseOrderIDs");

            return true;
        }

        /// <summary>
        /// Expects sParams to contain both a Type and a PPSProposalIDs element and reads their text
        /// into a new object.
        /// </summary>
        private DynamicObject moGetParams(ClientInfo oClientInfo, string sParams)
        {
            XmlDocument oXml = new XmlDocument();
            DynamicObject oProcessParams = new DynamicObject();

            oXml.loadXML(sParams);

            oProcessParams.set_Prop("Type", oXml.selectSingleNode("//*/Type").text);

            oProcessParams.set_Prop("PPSProposalIDs", oXml.selectSingleNode("//*/PPSProposalIDs").text);

            return oProcessParams;
        }

        #endregion
    }
}
