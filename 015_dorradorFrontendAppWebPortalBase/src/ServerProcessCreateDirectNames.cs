/*
 * Batch server process that gives each selected webshop product a unique, URL-friendly direct call
 * name. bGetItemList turns the dialog's filter XML into a semicolon-separated list of product IDs
 * and resets a per-client counter. bOpenBatch copies the dialog options into oParams, and
 * bProcessItem runs once per ID using those options. Names go into tdWebShopProducts for the
 * internal language and into tdWebShopProductDirectNames for any other language, and uniqueness is
 * checked across both tables. The remaining interface methods do nothing and return true.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class ServerProcessCreateDirectNames : IServerProcess
    {
        /// <summary>
        /// Combines the optional product-number range and the optional product-group filter with
        /// AND. With no filters set, every product that has a tdWebShopProducts row is selected.
        /// </summary>
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            FastString sIDs = new FastString();
            bool bFirst = false;
            FastRecordset frsItems;
            string sWhere, sValue, sClause, sProductGroupTree;
            XmlDocument oXml = new XmlDocument();
            // Malformed parameter XML stops the process before any query runs.
            if (!oXml.loadXML(sParams))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Parameter"));
                return false;
            }
            XmlNode xnNode = oXml.selectSingleNode("//DlgParams");

            sWhere = "";

            sValue = xnNode.gsGetXMLSubNodeText("txtProductFromExt", "");
            // Both range bounds are inclusive, and either one may be left out on its own.
            if (sValue.bIsNotNullOrEmpty()) sWhere = sWhere.gsClauseAnd("p.ProductNumber>=" + sValue.gs2Sql());

            sValue = xnNode.gsGetXMLSubNodeText("txtProductToExt", "");
            if (sValue.bIsNotNullOrEmpty()) sWhere = sWhere.gsClauseAnd("p.ProductNumber<=" + sValue.gs2Sql());

            sClause = "";
            string sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");

            if (sProductGroup.bIsNotNullOrEmpty())
            {
                // Without the subgroup option only the exact group matches. With it, every group
                // whose ProductGroupTree starts with the selected group's tree value is included.
                if (!DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "")))
                    sClause = "ProductGroup=" + sProductGroup.gs2Sql();
                else
                {
                    sProductGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sProductGroup.gs2Sql(),
                                                                 "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // For example, a tree value "001002" yields LIKE '001002%', matching "001002"
                    // itself and "001002005". When the group has no tree value, the exact-group
                    // filter is used instead.
                    if (sProductGroupTree.bIsNotNullOrEmpty())
                        sClause = "ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sProductGroupTree + "%").gs2Sql() + ")";
                    else
                        sClause = "ProductGroup=" + sProductGroup.gs2Sql();
                }

            }
            sWhere = sWhere.gsClauseAnd(sClause);


            // The inner join limits the list to products that have a webshop record, ordered by
            // ProductID.
            frsItems = DataMethods.gfrsGetFastRecordset(oClientInfo, "p.ProductID", 
                "tdProducts p " +
                " INNER JOIN tdWebshopProducts wp ON p.ProductID=wp.ProductID", 
                sWhere, "", "p.ProductID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!frsItems.EOF)
            {
                // The separator goes before every ID but the first, so IDs 5, 9 and 12 become
                // "5;9;12".
                if (bFirst) sIDs.bAppend(";");
                else bFirst = true;
                sIDs.bAppend(frsItems[0].lValue);
                frsItems.MoveNext();
            }
            sItemList = sIDs.sString;

            // Reset here and incremented once for each product named in bProcessItem.
            ClientValues.gbSetClientValue(oClientInfo, "CreateDirectNameCounter", "0");
            return true;
        }

        /// <summary>
        /// Stores the dialog values as strings; bProcessItem later reads them back with get_bProp
        /// and get_lProp.
        /// </summary>
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {

            XmlDocument oXml = new XmlDocument();
            if (!oXml.loadXML(sParams))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Parameter"));
                return false;
            }

            XmlNode xnNode = oXml.selectSingleNode("//DlgParams");
            oParams.set_Prop("NameType", xnNode.gsGetXMLSubNodeText("cboNameType", ""));
            oParams.set_Prop("Language", xnNode.gsGetXMLSubNodeText("cboLanguage", ""));
            oParams.set_Prop("ReplaceExisting", xnNode.gsGetXMLSubNodeText("chkReplaceExisting", ""));
            // Falls back to "D" when the general property is not set.
            oParams.set_Prop("InternalLanguage", GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage", "D"));
            oParams.set_Prop("ReplaceSpace", xnNode.gsGetXMLSubNodeText("chkReplaceSpace", ""));
            oParams.set_Prop("ReplaceUnderline", xnNode.gsGetXMLSubNodeText("chkReplaceUnderline", ""));
            oParams.set_Prop("MaxTextLength", xnNode.gsGetXMLSubNodeText("txtMaxTextLength", ""));

            // IsInternalLang decides which table bProcessItem reads and writes.
            if (oParams.get_sProp("Language", "") == oParams.get_sProp("InternalLanguage", ""))
                oParams.set_Prop("IsInternalLang", true);
            else
                oParams.set_Prop("IsInternalLang", false);
            return true;

        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            int lProductID = sItemID.glCInt();
            string sLanguageID = oParams.get_sProp("Language", "");
            bool bInternalLanguage = oParams.get_bProp("IsInternalLang", false);
            string sTable, sWhere, sSQL;

            // For the internal language the name sits on the main webshop row. Other languages use
            // a per-language row, which is created here if missing so the later update has a
            // target.
            if (bInternalLanguage)
            {
                sTable = "tdWebShopProducts";
                sWhere = "ProductID=" + lProductID;
            }
            else
            {
                sTable = "tdWebShopProductDirectNames";
                sWhere = "ProductID=" + lProductID + " AND LanguageID=" + sLanguageID.gs2Sql();
                if (!DataMethods.gbDBExists(oClientInfo, "ProductID", sTable, sWhere, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sSQL = "INSERT INTO " + sTable + "(ProductID,LanguageID) VALUES(" + lProductID + "," + sLanguageID.gs2Sql() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
            }

            string sCurDirectName = DataMethods.gsGetDBValue(oClientInfo, "DirectCallName", sTable, sWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // An existing name is kept and the item counts as done unless ReplaceExisting is set.
            if (sCurDirectName.bIsNotNullOrEmpty())
            {
                if (!oParams.get_bProp("ReplaceExisting", false))
                    return true;
            }

            // Clears the current name before the uniqueness check, so the product's own old name
            // does not count as a collision and can be assigned again.
            DataMethods2.glDBUpdate(oClientInfo, sTable, "DirectCallName=NULL", sWhere);

            string sNewName = "";
            // A NameType outside 0 to 4 leaves the name empty, which after the event falls back to
            // the product number.
            switch (oParams.get_lProp("NameType", 0))
            {
                case 0://Name1
                    // For other languages Name1 comes from the language-specific tdProductDesc
                    // row.
                    if (bInternalLanguage)
                        sNewName = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts",
                                                            "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    else
                        sNewName = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProductDesc",
                                                            "ProductID=" + lProductID + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;
                case 1://productnumber
                    sNewName = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID, "",
                                                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;
                case 2://matchcode
                    sNewName = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;
                case 3://Name 1-Name2
                    string sName1, sName2;
                    if (bInternalLanguage)
                    {
                        sName1 = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        sName2 = DataMethods.gsGetDBValue(oClientInfo, "Name2", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                    else
                    {
                        sName1 = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProductDesc",
                                                          "ProductID=" + lProductID + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        sName2 = DataMethods.gsGetDBValue(oClientInfo, "Name2", "tdProductDesc",
                                                          "ProductID=" + lProductID + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    }
                    // A hyphen is added only when both parts exist: "Shirt" and "Blue" give
                    // "Shirt-Blue", while "Shirt" and "" give "Shirt".
                    if (sName1.bIsNotNullOrEmpty() && sName2.bIsNotNullOrEmpty())
                        sNewName = sName1 + "-" + sName2;
                    else
                        sNewName = sName1 + sName2;
                    break;

                case 4://Name 1-productnumber
                    string sValue;
                    if (bInternalLanguage)
                        sValue = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    else
                        sValue = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + sLanguageID.gs2Sql(), "",
                                                          PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string sValue2 = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID, "",
                                                              PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Same joining rule as for Name1 and Name2, here with Name1 and ProductNumber.
                    if (sValue.bIsNotNullOrEmpty() && sValue2.bIsNotNullOrEmpty())
                        sNewName = sValue + "-" + sValue2;
                    else
                        sNewName = sValue + sValue2;
                    break;

            }

            //let event handlers adjust the new name
            DynamicObject oSysEventParams = new DynamicObject();
            oSysEventParams.set_Prop("ProductID", lProductID);
            oSysEventParams.set_Prop("NewName", sNewName);
            oSysEventParams.set_Prop("Language", sLanguageID);

            // Handlers may overwrite NewName in oSysEventParams; the value is read back right
            // afterwards.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ServerProcessCreateDirectNames", "ProcessItemGetNewName", "", oSysEventParams);
            sNewName = oSysEventParams.get_sProp("NewName", "");

            // An empty name at this point falls back to the product number.
            if (sNewName.bIsNullOrEmpty())
                sNewName = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            string sChar, sTranslatedValue;
            sTranslatedValue = "";
            int lCharPos;
            bool bOk;
            // Keeps ASCII letters, digits and hyphens and spells out umlauts and ß as two letters.
            // A space becomes a hyphen only when ReplaceSpace is set and is otherwise dropped. An
            // underscore is always kept, turned into a hyphen when ReplaceUnderline is set. Any
            // other character is dropped. Example: "Größe 10_A" with ReplaceSpace on and
            // ReplaceUnderline off becomes "Groesse-10_A".
            for (lCharPos = 0; lCharPos <= sNewName.Length - 1; lCharPos++)
            {
                bOk = false;
                sChar = sNewName.Substring(lCharPos, 1);
                char cChar = sChar.ToCharArray()[0];

                if (cChar >= '0' && cChar <= '9') bOk = true;//Ziffern
                else if (cChar >= 'a' && cChar <= 'z') bOk = true;//Kleinbuchstaben
                else if (cChar >= 'A' && cChar <= 'Z') bOk = true;//Großbuchstaben

                else if (sChar == "-") bOk = true;
                else if (sChar == " ")
                {
                    if (oParams.get_bProp("ReplaceSpace", false))
                    {
                        sChar = "-";
                        bOk = true;
                    }
                }
                else if (sChar == "_")
                {
                    if (oParams.get_bProp("ReplaceUnderline", false))
                        sChar = "-";
                    bOk = true;
                }
                else if (sChar == "ä")
                {
                    sChar = "ae";
                    bOk = true;
                }
                else if (sChar == "ö")
                {
                    sChar = "oe";
                    bOk = true;
                }
                else if (sChar == "ü")
                {
                    sChar = "ue";
                    bOk = true;
                }
                else if (sChar == "ß")
                {
                    sChar = "ss";
                    bOk = true;
                }
                else if (sChar == "Ä")
                {
                    sChar = "Ae";
                    bOk = true;
                }
                else if (sChar == "Ö")
                {
                    sChar = "Oe";
                    bOk = true;
                }
                else if (sChar == "Ü")
                {
                    sChar = "Ue";
                    bOk = true;
                }

                if (bOk) sTranslatedValue = sTranslatedValue + sChar;

            }

            // If no character survives, "A" is used so the name is never empty.
            if (sTranslatedValue.bIsNullOrEmpty())
                sTranslatedValue = "A";

            bool bShortened = false;
            // check if a max length is given
            if (oParams.get_lProp("MaxTextLength", 0) > 0)
            {
                if (sTranslatedValue.Length > oParams.get_lProp("MaxTextLength", 0))
                {
                    // For example, a limit of 10 turns "Groesse-10_A" (12 characters) into
                    // "Groesse-10".
                    sTranslatedValue = sTranslatedValue.Substring(0, oParams.get_lProp("MaxTextLength", 0));
                    bShortened = true;//indicates the loop should correct the text a bit
                }
            }
            int lCounter = 0;
            sNewName = sTranslatedValue;
            bool bIsExisting;
            // Tries the plain name first and then appends a rising counter (name, name1, name2 and
            // so on). Each candidate is checked against both name tables.
            while (true)
            {
                bIsExisting = false;
                if (lCounter != 0) sNewName = sTranslatedValue + lCounter.ToString();
                bIsExisting = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdWebShopProducts", "DirectCallName=" + sNewName.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!bIsExisting)
                    bIsExisting = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdWebShopProductDirectNames", "DirectCallName=" + sNewName.gs2Sql(),
                                                         PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // When a shortened name collides for the first time, the candidate loses its last
                // two characters and is checked again before the counter starts rising.
                if (bIsExisting & bShortened)
                {
                    bShortened = false;
                    //more space is needed for the counter-> reduce text
                    sNewName = sNewName.Remove(sNewName.Length - 2);
                }
                else if (!bIsExisting)
                    break;
                else
                    lCounter++;
            }

            // Writes the final name to the table chosen earlier, then raises the per-client
            // counter reset in bGetItemList.
            DataMethods2.glDBUpdate(oClientInfo, sTable, "DirectCallName=" + sNewName.gs2Sql(), sWhere);
            int lCounterValue = ClientValues.glGetClientValue(oClientInfo, "CreateDirectNameCounter", 0);
            lCounterValue++;
            ClientValues.gbSetClientValue(oClientInfo, "CreateDirectNameCounter", lCounterValue);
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
