/*
 * Handles the after-event of a navigation tree build and removes nodes that this installation
 * should not show. OnAfter reads the parent node ID from the event's DynamicObject. For the top
 * level and a few known parents, it calls hide helpers that each test one condition in the
 * database, settings or general properties, then remove fixed node IDs from the "Nodes"
 * collection. OnBefore and OnInfo do nothing.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.FrontendSystem.AspTools;

namespace dorrador.FrontendApp.AspGeneral
{
	public class EventPPSMenu : ISysEvents2
	{
		#region ISysEvents2 Members

		public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
		{
            // Any exception, such as a parameter that is not a DynamicObject, is caught and
            // ignored, so the event never reports an error.
            try
            {
                DynamicObject oDyn = (DynamicObject)oParam;
                string sParentNodeID = oDyn.get_sProp("ParentNodeID", "");
                Collection colNodes;

                // An empty parent ID means the top level is being built; "Admin",
                // "Admin_DataReorg" and "WorkplaceComm" are sub-levels, and any other parent is
                // left as it is.
                if (sParentNodeID.bIsNullOrEmpty())
                {
                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHidePPSMenu(oClientInfo, colNodes);

                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHideMBMMenu(oClientInfo, colNodes);

                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHideWebshopMenu(oClientInfo, colNodes);
                }
                else if (sParentNodeID == "Admin")
                {
                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHideMBMMenu(oClientInfo, colNodes);
                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHideWin8AppMenu(oClientInfo, colNodes);
                }
                else if (sParentNodeID == "Admin_DataReorg")
                {
                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHideEventlogMenu(oClientInfo, colNodes);
                }
                else if (sParentNodeID == "WorkplaceComm")
                {
                    colNodes = (Collection)oDyn.get_vntProp("Nodes", null);
                    gHideClientNotificationMenu(oClientInfo, colNodes);
                }
            }
            catch (Exception)
            {
            }
		}

        public static void gHidePPSMenu(ClientInfo oClientInfo, Collection oCol)
        {
            bool bEnabled;

            // "Manufacturing" is removed when the HideOldPPS property is true, or else when
            // tdProductionOrders has no ProductionOrderID row at all.
            bool bHideOldPPS = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdPPSGeneralProperties",
                "PropertyName='HideOldPPS'", false, wfEnumDataSources.wfDataSourceSystem);
            if (bHideOldPPS == false) bHideOldPPS = !DataMethods.gbDBExists(oClientInfo, "ProductionOrderID", "tdProductionOrders");

            // "PPS" is kept when either ShowAOP or UsePPSOrders is true; false is the fallback
            // value when a property cannot be read.
            bEnabled = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdPPSGeneralProperties",
                "PropertyName='ShowAOP'", false, wfEnumDataSources.wfDataSourceSystem);
            if (bEnabled == false) bEnabled = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdPPSGeneralProperties",
                "PropertyName='UsePPSOrders'", false, wfEnumDataSources.wfDataSourceSystem);

            foreach (AspTreeViewNode oNode in oCol)
            {
                if (oNode.sID == "Manufacturing")
                {
                    if (bHideOldPPS == true) oCol.Remove(oNode.sID);
                }
                if (oNode.sID == "PPS")
                {
                    if (bEnabled == false) oCol.Remove(oNode.sID);
                }
            }
        }

        public static void gHideMBMMenu(ClientInfo oClientInfo, Collection oCol)
        {
            bool bHideMBM;

            // The early return below keeps the "MBM" node when a CMS site group described as
            // "Mobile Business Manager" exists; otherwise the node is removed.
            bHideMBM = DataMethods.gbDBExists(oClientInfo, "SiteGroupID", "tdCMSSiteGroups", "SiteGroupDesc='Mobile Business Manager'");

            if (bHideMBM == true) return;

            foreach (AspTreeViewNode oNode in oCol)
            {
                if (oNode.sID == "MBM") oCol.Remove(oNode.sID);
            }
        }

        public static void gHideWebshopMenu(ClientInfo oClientInfo, Collection oCol)
        {
            bool bHideMenu;

            // The shop configuration node is removed only when tdWebShop has no WebShopID row.
            bHideMenu = DataMethods.gbDBExists(oClientInfo, "WebShopID", "tdWebShop");

            if (bHideMenu == true) return;

            foreach (AspTreeViewNode oNode in oCol)
            {
                if (oNode.sID == "ECommmerce_Configure_Shop") oCol.Remove(oNode.sID);
            }
        }

        public static void gHideEventlogMenu(ClientInfo oClientInfo, Collection oCol)
        {
            // The event log node is removed only when the EventlogDisplayForbidden setting
            // converts to true; an empty string is passed when the setting is missing.
            bool bHideMenu = DataTypeFunctions.gbCBool(Settings.gsGetSetting(oClientInfo, "EventlogDisplayForbidden", ""));

            if (bHideMenu == false) return;

            foreach (AspTreeViewNode oNode in oCol)
            {
                if (oNode.sID == "Admin_DataReorg_Eventlog") oCol.Remove(oNode.sID);
            }
        }

        public static void gHideClientNotificationMenu(ClientInfo oClientInfo, Collection oCol)
        {
            // The write-message node stays when the UseClientNotifications general property is set
            // and is removed otherwise.
            bool bAllowPropals = GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseClientNotifications");

            if (bAllowPropals == true) return;

            foreach (AspTreeViewNode oNode in oCol)
            {
                if (oNode.sID == "Admin_ClientNotifications_WriteMessage") oCol.Remove(oNode.sID);
            }
        }

        public static void gHideWin8AppMenu(ClientInfo oClientInfo, Collection oCol)
        {
            // The same rule applies to "Admin_WinApp", using the UseWin8AppAdmin property.
            bool bAllowPropals = GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWin8AppAdmin");

            if (bAllowPropals == true) return;

            foreach (AspTreeViewNode oNode in oCol)
            {
                if (oNode.sID == "Admin_WinApp") oCol.Remove(oNode.sID);
            }
        }

        /// <summary>
        /// Empty, so this handler never cancels a before-event and leaves bCancel and sMsg as they
        /// were passed in.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

		public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
		{
        }

        #endregion
    }
}
