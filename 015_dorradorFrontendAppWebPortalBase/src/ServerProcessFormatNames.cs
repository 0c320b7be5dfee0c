/*
 * Batch server process that, for every element on a given portal's pages, copies format names into
 * companion properties. bGetItemList reads the portal ID directly from sParams and lists the
 * element IDs. bProcessItem looks at each WPFormat property holding a format ID and writes that
 * format's FormatName into the property of the same name with "Ext" appended. The other interface
 * methods do nothing and return true.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class ServerProcessFormatNames : IServerProcess
    {
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            int lPortalID;

            FastString sIDs = new FastString();
            bool bFirst = false;
            FastRecordset frsItems;
            // Here sParams is a plain number, not dialog XML.
            lPortalID = DataTypeFunctions.glCInt(sParams);
            // Collects the elements on all pages of the portal, ordered by ElementID, and joins
            // them into a semicolon-separated list.
            frsItems = DataMethods.gfrsGetFastRecordset(oClientInfo,"e.ElementID",
                                                        "tdWPElements e"+
                                                        " INNER JOIN tdWPPages p ON e.PageID=p.PageID", 
                "p.PortalID=" + lPortalID, "", "e.ElementID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!frsItems.EOF)
            {
                if (bFirst) sIDs.bAppend(";");
                else bFirst = true;
                sIDs.bAppend(frsItems[0].lValue);
                frsItems.MoveNext();

            }
            sItemList = sIDs.sString;
            return true;

        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;

        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            int lElementID;
            FastRecordset frsProperties;
            int lFormatID;
            string sFormatName, sTable, sWhere;

            lElementID = DataTypeFunctions.glCInt(sItemID);
            // Reads names starting with WPFormat but not ending in Ext, so "WPFormatTitle" is read
            // and "WPFormatTitleExt" is skipped.
            frsProperties = DataMethods.gfrsGetFastRecordset(oClientInfo, "PropertyName,PropertyValue", "tdWPElementProperties",
                                                             "ElementID=" + lElementID + " AND PropertyName like 'WPFormat%' AND PropertyName Not like 'WPFormat%Ext'", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sTable = "tdWPElementProperties";

            while (!frsProperties.EOF)
            {
                lFormatID = DataTypeFunctions.glCInt(frsProperties[1].sValue);
                // A value of 0, including a value glCInt turns into 0, is skipped.
                if (lFormatID != 0)
                {
                    sFormatName = DataMethods.gsGetDBValueCache(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + lFormatID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // An unknown format ID yields an empty name, and no update is made.
                    if (sFormatName.bIsNotNullOrEmpty())
                    {
                        // Only updates an existing Ext row; none is created. For example,
                        // WPFormatTitle=7 with FormatName "Heading" sets WPFormatTitleExt to
                        // "Heading".
                        sWhere = "ElementID=" + lElementID + " AND PropertyName=" + DataTools.gsStr2Sql(frsProperties[0].sValue + "Ext");
                        DataMethods2.glDBUpdate(oClientInfo, sTable, "PropertyValue=" + DataTools.gsStr2Sql(sFormatName), sWhere);
                    }
                }
                frsProperties.MoveNext();
            }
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

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }
    }
}
