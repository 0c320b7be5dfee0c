/*
 * Copies, pastes, deletes and creates positions of a purchase order. Every path that changes the
 * order ends by saving the whole order through PurchaseOrderMethodsT.glSavePurchaseOrder and
 * reports success when that call returns nonzero; the no-save creation is the exception. Two
 * client values serve as clipboards: "PurchaseOrderPosClipboard" holds one position's XML, and
 * "PurchaseOrderPosClipboard2" holds several positions inside a <Positions> root. Pasting rebuilds
 * new positions from XML field by field and raises before-events that may end the operation. It
 * also clears key fields such as OrderPosID and OrderID so the copies no longer carry the source's
 * identity.
 */
using dorrador.Sys;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;

namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>
    /// Holds only static methods and no fields; all state lives in the passed order and in the
    /// client values.
    /// </summary>
    public class PurchaseOrderPosMethods2
    {
        /// <summary>
        /// Stores the XML of the position at lPosIndex as the single-position clipboard.
        /// </summary>
        public static bool gbCopyPosClipboard(ClientInfo oClientInfo, string sClientID, PurchaseOrder oPurchaseOrder, int lPosIndex)
        {
            PurchaseOrderPos oPos = oPurchaseOrder.Positions[lPosIndex];
            // An empty slot returns false before the clipboard is touched.
            if (oPos == null) return false;

            return ClientValues.gbSetClientValue(oClientInfo, "PurchaseOrderPosClipboard", oPos.sXml());
        }

        /// <summary>
        /// Collects the positions whose OrderPosID appears in the semicolon-separated list, in the
        /// order's own position order. With no match, an empty &lt;Positions&gt;&lt;/Positions&gt;
        /// is still stored.
        /// </summary>
        public static bool gbCopyPosClipboard2(ClientInfo oClientInfo, string sClientID, PurchaseOrder oPurchaseOrder, string sOrderPosIDs)
        {
            string sXml = "<Positions>";
            // Wrapping the list in semicolons lets each ID match only as a whole token: "5;112"
            // becomes ";5;112;", which contains ";112;" but not ";12;".
            sOrderPosIDs = ";" + sOrderPosIDs + ";";
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (StringFunctions.InStr(1, sOrderPosIDs, ";" + oPos.oMember.get_lProp("OrderPosID", 0).ToString() + ";", true) >0) sXml += oPos.sXml() + StringFunctions.vbCrLf() ;
            }
            sXml += "</Positions>";

            return ClientValues.gbSetClientValue(oClientInfo, "PurchaseOrderPosClipboard2", sXml);

        }

        /// <summary>
        /// Inserts the single-position clipboard as a new position at lPosIndex and saves. Returns
        /// false when the clipboard is empty or its XML does not parse; the parse reason is logged.
        /// </summary>
        public static bool gbPastePosClipboard(ClientInfo oClientInfo, string sClientID, PurchaseOrder oPurchaseOrder, int lPosIndex)
        {
            try
            {
                String sXML = ClientValues.gsGetClientValue(oClientInfo, "PurchaseOrderPosClipboard", "");
                if (sXML.bIsNullOrEmpty()) return false;

                PurchaseOrderPos oPasteOrderPos = new PurchaseOrderPos();
                XmlDocument xmlClipboard = new XmlDocument();
                if (!xmlClipboard.loadXML(sXML))
                {
                    oClientInfo.LogSysEvent("Err: gbPasteClipboard " + xmlClipboard.parseError.reason);
                    return false;
                };

                // Each top-level element becomes a property of the same name with its text value.
                // The reference and variant tables are skipped, so those sub-records are not
                // pasted.
                foreach (XmlNode oNode in xmlClipboard.documentElement.childNodes())
                {
                    if (oNode.nodeName != "tdPurchaseOrderPosReferences" && oNode.nodeName != "tdPurchaseOrderPosVariants") oPasteOrderPos.oMember.set_Prop(oNode.nodeName, oNode.text);
                }

                DynamicObject oParam = new DynamicObject();
                oParam.set_Prop("Pos", oPasteOrderPos);
                oParam.set_Prop("Xml", xmlClipboard);
                oParam.set_Prop("Order", oPurchaseOrder);

                // Handlers receive the new position, the parsed XML and the target order. Setting
                // Exit ends the paste with their Result (default false) before anything is added.
                // Setting SkipInitParams keeps the copied key fields.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPosMethods", "PastePosClipboard", "", oParam);
                if (oParam.get_bProp("Exit", false)) return oParam.get_bProp("Result", false);

                if (!oParam.get_bProp("SkipInitParams", false))
                {
                    // This compares the copied OrderID with the target before OrderID is cleared
                    // below, so the order of steps matters. For a foreign order MainPosID is
                    // always cleared; for the same order it is cleared only when the order type's
                    // lStateOutput is 1.
                    if (oPurchaseOrder.lOrderID != oPasteOrderPos.oMember.get_lProp("OrderID", 0)) oPasteOrderPos.oMember.set_Prop("MainPosID", 0);
                    else
                    {
                        PurchaseOrderType oOrderType = new PurchaseOrderType();
                        oOrderType.gbInit(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0));
                        if (oOrderType.lStateOutput == 1) oPasteOrderPos.oMember.set_Prop("MainPosID", 0);
                    }

                    oPasteOrderPos.oMember.set_Prop("ReferencePosID", 0);
                    oPasteOrderPos.oMember.set_Prop("OrderPosID", 0);
                    oPasteOrderPos.oMember.set_Prop("MainPosQuantity", 0);
                    oPasteOrderPos.oMember.set_Prop("OrderID", 0);
                    oPasteOrderPos.oMember.set_Prop("StockPosID", 0);
                }

                // Insertion happens only after the keys are cleared, and the whole order is then
                // saved.
                oPurchaseOrder.Positions.bAdd(oPasteOrderPos, lPosIndex); 

                return PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
            }
            catch (Exception exError)
            {
                // The error is logged and then thrown again, so callers still see the exception.
                oClientInfo.LogSysEvent("Error in gbPastePosClipboard: " + exError.Message);
                throw exError;
            }
        }

        /// <summary>
        /// Pastes every position from the multi-position clipboard at the index of the position
        /// whose OrderPosID equals lOrderPosID, keeping clipboard order. If no position has that
        /// ID, lIndex stays -1 and that value goes to bAdd unchanged.
        /// </summary>
        public static bool gbPastePosClipboard2(ClientInfo oClientInfo, string sClientID, PurchaseOrder oPurchaseOrder, int lOrderPosID)
        {
            try
            {
                String sXML = ClientValues.gsGetClientValue(oClientInfo, "PurchaseOrderPosClipboard2", "");
                if (sXML.bIsNullOrEmpty()) return false;

                XmlDocument xmlClipboard = new XmlDocument();
                if (!xmlClipboard.loadXML(sXML))
                {
                    oClientInfo.LogSysEvent("Err: gbPasteClipboard " + xmlClipboard.parseError.reason);
                    return false;
                };

                string sField;
                int lIndex = -1;
                // Linear search; the first position with the matching ID wins.
                for (int i = 0; i <= oPurchaseOrder.Positions.lCount() - 1; i++)
                {
                    if (oPurchaseOrder.Positions[i].oMember.get_lProp("OrderPosID", 0) == lOrderPosID)
                    {
                        lIndex = i;
                        break;
                    }
                }

                DynamicObject oParam = new DynamicObject();
                oParam.set_Prop("Xml", xmlClipboard);
                oParam.set_Prop("Order", oPurchaseOrder);
                // Raised once before any position is built; Exit here returns Result without
                // adding anything.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPosMethods", "PastePosClipboard2Start", "", oParam);
                if (oParam.get_bProp("Exit", false)) return oParam.get_bProp("Result", false);

                foreach (XmlNode oPosNode in xmlClipboard.documentElement.childNodes())
                {
                    PurchaseOrderPos oPasteOrderPos = new PurchaseOrderPos();

                    foreach (XmlNode oNode in oPosNode.childNodes())
                    {
                        sField = oNode.nodeName;
                        // Combinations, variants and commissions are not copied as plain
                        // properties; gbInitSubFromXML loads sub-records from the same position
                        // node instead.
                        if (sField != "tdPurchaseOrderPosCombinations" && sField != "tdPurchaseOrderPosVariants" && sField != "tdPurchaseOrderPosCommissions") oPasteOrderPos.oMember.set_Prop(sField, oNode.text);
                    };

                    oPasteOrderPos.gbInitSubFromXML(oClientInfo, oPosNode, true);

                    oParam = new DynamicObject();
                    oParam.set_Prop("Pos", oPasteOrderPos);
                    oParam.set_Prop("Xml", xmlClipboard);
                    oParam.set_Prop("NodePos", oPosNode);
                    oParam.set_Prop("Order", oPurchaseOrder);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPosMethods", "PastePosClipboard2", "", oParam);
                    // Exit on a later position returns without saving, but positions added in
                    // earlier iterations stay in the in-memory order.
                    if (oParam.get_bProp("Exit", false)) return oParam.get_bProp("Result", false);

                    if (!oParam.get_bProp("SkipInitParams", false))
                    {
                        oPasteOrderPos.oMember.set_Prop("ReferencePosID", 0);
                        oPasteOrderPos.oMember.set_Prop("OrderPosID", 0);
                        oPasteOrderPos.oMember.set_Prop("MainPosQuantity", 0);
                        oPasteOrderPos.oMember.set_Prop("OrderID", 0);
                        oPasteOrderPos.oMember.set_Prop("StockPosID", 0);
                        // Unlike the single-position paste, MainPosID is cleared here regardless
                        // of the source order.
                        oPasteOrderPos.oMember.set_Prop("MainPosID", 0);
                    }

                    oPurchaseOrder.Positions.bAdd(oPasteOrderPos, lIndex);
                    // Advancing the index after each insert keeps the block in clipboard order.
                    // With lIndex 3, three positions are added at 3, 4 and 5. At -1 the index is
                    // left unchanged.
                    if (lIndex > -1) lIndex++;
                }

                return PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
            }
            catch (Exception exError)
            {
                oClientInfo.LogSysEvent("Error in gbPastePosClipboard2: " + exError.Message);
                throw exError;
            }
        }

        /// <summary>
        /// Marks one position as deleted rather than removing it from the list. Both the
        /// before-event and the after-event can veto the delete, with their message added to
        /// oErrors.
        /// </summary>
        public static bool gbDeletePos(ClientInfo oClientInfo, string sClientID, PurchaseOrder oPurchaseOrder, int lPosIndex)
        {
            DynamicObject oEventProp = new DynamicObject();
            string sErrorMessage = "";

            PurchaseOrderPos oPurchasePos = oPurchaseOrder.Positions[lPosIndex] ;
            if (oPurchasePos == null) return false;

            oEventProp.set_Prop("PurchaseOrder", oPurchaseOrder);
            oEventProp.set_Prop("PurchaseOrderPos", oPurchasePos);
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPos", "Delete", "", oEventProp, ref sErrorMessage)) {
                oClientInfo.oErrors.bAdd(0, sErrorMessage, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            // The after-event runs before the flag is set and before the save, so its veto also
            // leaves the position unchanged.
            if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderPos", "Delete", "", oEventProp, ref sErrorMessage))
            {
                oClientInfo.oErrors.bAdd(0, sErrorMessage, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }


            // PosDeleted is set to -1 on the position, which stays in Positions; the save follows.
            oPurchasePos.oMember.set_Prop("PosDeleted", -1);
            return PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
        }

        /// <summary>
        /// Deletes positions using the same semicolon token matching as the copy method. A veto on
        /// any matched position returns false without saving, but positions flagged earlier in the
        /// loop keep PosDeleted -1 in memory.
        /// </summary>
        public static bool gbDeletePos2(ClientInfo oClientInfo, string sClientID, PurchaseOrder oPurchaseOrder, string sOrderPosIDs)
        {
            DynamicObject oEventProp;
            string sErrorMessage = "";

            sOrderPosIDs = ";" + sOrderPosIDs + ";";
            foreach (PurchaseOrderPos oPosPurchasePos in oPurchaseOrder.Positions)
            {
                if (StringFunctions.InStr(1, sOrderPosIDs, ";" + oPosPurchasePos.oMember.get_lProp("OrderPosID", 0).ToString() + ";", true) > 0)
                {
                    oEventProp = new DynamicObject();
                    oEventProp.set_Prop("PurchaseOrder", oPurchaseOrder);
                    oEventProp.set_Prop("PurchaseOrderPos", oPosPurchasePos);
                    if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPos", "Delete", "", oEventProp, ref sErrorMessage))
                    {
                        oClientInfo.oErrors.bAdd(0, sErrorMessage, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                        return false;
                    }

                    if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderPos", "Delete", "", oEventProp, ref sErrorMessage)) {
                        oClientInfo.oErrors.bAdd(0, sErrorMessage, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                        return false;
                    }

                    oPosPurchasePos.oMember.set_Prop("PosDeleted", -1);
                }
            }
            return PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
        }

        /// <summary>
        /// Creates a position of the given type with no product, inserts it at lPosIndex and saves.
        /// The result of gbNew is not checked here.
        /// </summary>
        public static bool gbNewPos(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPosIndex, PublicEnums.wfEnumPurchasePosTypes lPosType)
        {
            PurchaseOrderPos oNewPosPurchasePos = new PurchaseOrderPos();
            oNewPosPurchasePos.gbNew(oClientInfo, lPosType);
            oPurchaseOrder.Positions.bAdd(oNewPosPurchasePos, lPosIndex);
            return PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
        }

        /// <summary>
        /// Runs the full creation path with bNoSave true, so nothing is saved; the new ID and
        /// position object are discarded.
        /// </summary>
        public static bool gbNewPos2NoSave(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPosIndex, PublicEnums.wfEnumPurchasePosTypes lPosType, int lProductID)
        {
            int lNewPosID= 0;
            PurchaseOrderPos oNewPos = null;
            return mbNewPos2(oClientInfo, oPurchaseOrder, lPosIndex, lPosType, lProductID, ref lNewPosID, ref oNewPos, true);
        }

        /// <summary>
        /// Overload chain: each step adds a ref output and ends in mbNewPos2 with bNoSave false.
        /// </summary>
        public static bool gbNewPos2(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPosIndex, PublicEnums.wfEnumPurchasePosTypes lPosType, int lProductID)
        {
            int lNewPosID = 0;
            return gbNewPos2(oClientInfo, oPurchaseOrder, lPosIndex, lPosType, lProductID, ref lNewPosID);
        }

        public static bool gbNewPos2(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPosIndex, PublicEnums.wfEnumPurchasePosTypes lPosType, int lProductID, ref int lNewPosID)
        {
            PurchaseOrderPos oNewPos = null;
            return gbNewPos2(oClientInfo, oPurchaseOrder, lPosIndex, lPosType, lProductID, ref lNewPosID, ref oNewPos);
        }

        /// <summary>
        /// oNewPos receives the created position; lNewPosID receives its OrderPosID read after the
        /// save.
        /// </summary>
        public static bool gbNewPos2(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPosIndex, PublicEnums.wfEnumPurchasePosTypes lPosType, int lProductID, ref int lNewPosID, ref PurchaseOrderPos oNewPos)
        {
            return mbNewPos2(oClientInfo, oPurchaseOrder, lPosIndex, lPosType, lProductID, ref lNewPosID, ref oNewPos, false);
        }

        /// <summary>
        /// Shared creation path: initialise by type, fill type-specific fields, insert, number,
        /// raise the event, then optionally save. Any failing step before insertion returns false
        /// with the order unchanged.
        /// </summary>
        private static bool mbNewPos2(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPosIndex, PublicEnums.wfEnumPurchasePosTypes lPosType, int lProductID, ref int lNewPosID, ref PurchaseOrderPos oNewPos, bool bNoSave)
        {
            try
            {
                oNewPos = new PurchaseOrderPos();

                // Position anlegen
                if (!oNewPos.gbNew(oClientInfo, lPosType)) return false;

                // Product and alternative positions take their product from lProductID; a failing
                // gbSetProduct stops before insertion.
                if (lPosType == PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct || lPosType == PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeAlternative)
                {
                    if (!PurchaseOrderPosMethods.gbSetProduct(oClientInfo, oPurchaseOrder, oNewPos, lProductID, true)) return false;
                }
                else if (lPosType == PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum)
                {
                    // Sum positions take their title from the general property "Sales_PosSumText",
                    // translated into the order's Language. A nonzero lProductID is applied
                    // through gbSetDiscount, whose result is ignored.
                    string sPosTitle = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PosSumText", "");
                    oNewPos.oMember.set_Prop("Name1", Dictionary.gsTranslate(oClientInfo, sPosTitle, oPurchaseOrder.oMember.get_sProp("Language", "")));
                    if (lProductID != 0) PurchaseOrderPosMethods.gbSetDiscount(oClientInfo, oPurchaseOrder, oNewPos, lProductID);
                }
                else if (lPosType == PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeGrouptitle)
                {
                    // Group titles take their name from "Sales_PosGroupText", translated the same
                    // way.
                    string sPosTitle = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PosGroupText", "");
                    oNewPos.oMember.set_Prop("Name1", Dictionary.gsTranslate(oClientInfo, sPosTitle, oPurchaseOrder.oMember.get_sProp("Language", "")));
                }
                else if (lPosType == PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeManual)
                {
                    // Manual positions ignore the passed lProductID and use the configured
                    // product; the default of -1 means no product is set, and creation fails.
                    lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_ManualPosProduct", -1);
                    if (lProductID == -1) return false;

                    if (!PurchaseOrderPosMethods.gbSetProduct(oClientInfo, oPurchaseOrder, oNewPos, lProductID, true)) return false;
                    // The product's names are cleared after gbSetProduct, so the manual position
                    // starts with empty Name1 and Name2.
                    oNewPos.oMember.set_Prop("Name1", "");
                    oNewPos.oMember.set_Prop("Name2", "");
                }

                // Position einfügen
                oPurchaseOrder.Positions.bAdd(oNewPos, lPosIndex);
 
                // The number is computed after insertion, because gsGetNextPositionNumberPos
                // receives the position already placed in the list.
                oNewPos.oMember.set_Prop("PosNumber", oPurchaseOrder.gsGetNextPositionNumberPos(oClientInfo, oNewPos));

                DynamicObject oParam = new DynamicObject();
                oParam.set_Prop("Order", oPurchaseOrder);
                oParam.set_Prop("Pos", oNewPos);
                oParam.set_Prop("PosIndex", lPosIndex);

                // Raised under the object name "SalesOrder"; its return value is not used, so
                // handlers cannot stop creation here.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder", "NewPos", "", oParam);

                // Position in Datenbank sichern?
                if (bNoSave) return true;

                bool bRetValue = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
                // OrderPosID is read after the save, which is where it is expected to be assigned.
                // It is read even when the save returned 0.
                lNewPosID = oNewPos.oMember.get_lProp("OrderPosID", 0);
                return bRetValue;
            }
            catch (Exception exError)
            {
                oClientInfo.LogSysEvent("Error in gbNewPos2: " + exError.Message);
                throw exError;
            }
        }

        /// <summary>
        /// Defaults bKeepMainPosID to false.
        /// </summary>
        public static bool gbPastePosSrcOrder(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lOrderPosID, PurchaseOrder oSrcOrder, string sSrcPosIDs)
        {
            return gbPastePosSrcOrder(oClientInfo, oPurchaseOrder, lOrderPosID, oSrcOrder, sSrcPosIDs, false);
        }

        /// <summary>
        /// Copies the positions listed in sSrcPosIDs from oSrcOrder into oPurchaseOrder just after
        /// the position with OrderPosID lOrderPosID, then saves. There is no event and no clipboard
        /// involved.
        /// </summary>
        public static bool gbPastePosSrcOrder(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lOrderPosID, PurchaseOrder oSrcOrder, string sSrcPosIDs, bool bKeepMainPosID)
        {
            try
            {
                if (bKeepMainPosID)
                {
                    // Links to the source are kept only when both orders share the same
                    // SupplierID; otherwise the request is dropped.
                    if (oPurchaseOrder.oMember.get_lProp("SupplierID", 0) != oSrcOrder.oMember.get_lProp("SupplierID", 0)) bKeepMainPosID = false;
                }

                PurchaseOrderPos oPasteOrderPos;

                int lIndex = -1;
                for (int i = 0; i <= oPurchaseOrder.Positions.lCount() - 1; i++)
                {
                    if (oPurchaseOrder.Positions[i].oMember.get_lProp("OrderPosID", 0) == lOrderPosID)
                    {
                        // i + 1 places the copies after the anchor, whereas gbPastePosClipboard2
                        // uses i. For an anchor at index 2, the copies go to 3, 4 and so on.
                        lIndex = i + 1;
                        break;
                    }
                }

                sSrcPosIDs = ";" + sSrcPosIDs + ";";
                XmlDocument xmlClipboard;
                String sXML;
                foreach (PurchaseOrderPos oPosPurchasePos in oSrcOrder.Positions)
                {
                    if (StringFunctions.InStr(1, sSrcPosIDs, ";" + oPosPurchasePos.oMember.get_lProp("OrderPosID", 0).ToString() + ";", true) > 0)
                    {
                        oPasteOrderPos = new PurchaseOrderPos();

                        xmlClipboard = new XmlDocument();
                        // Each source position is round-tripped through its own XML, using the
                        // same field filtering and sub-record loading as gbPastePosClipboard2.
                        sXML = oPosPurchasePos.sXml();
                        if (!xmlClipboard.loadXML(sXML))
                        {
                            oClientInfo.LogSysEvent("Err: gbPastePosSrcOrder " + xmlClipboard.parseError.reason);
                            return false;
                        };

                        foreach (XmlNode oNode in xmlClipboard.documentElement.childNodes())
                        {
                            string sField = oNode.nodeName;
                            if (sField != "tdPurchaseOrderPosCombinations" && sField != "tdPurchaseOrderPosVariants" && sField != "tdPurchaseOrderPosCommissions") oPasteOrderPos.oMember.set_Prop(sField, oNode.text);
                        }

                        oPasteOrderPos.gbInitSubFromXML(oClientInfo, xmlClipboard.documentElement, true);

                        oPasteOrderPos.oMember.set_Prop("ReferencePosID", 0);
                        // When links are kept, ReferencePosID points at the source position's
                        // OrderPosID, read from the source object because the copy's ID is cleared
                        // next.
                        if (bKeepMainPosID) oPasteOrderPos.oMember.set_Prop("ReferencePosID", oPosPurchasePos.oMember.get_lProp("OrderPosID", 0));

                        oPasteOrderPos.oMember.set_Prop("OrderPosID", 0);
                        if (!bKeepMainPosID) oPasteOrderPos.oMember.set_Prop("MainPosID", 0);
                        oPasteOrderPos.oMember.set_Prop("MainPosQuantity", 0);
                        oPasteOrderPos.oMember.set_Prop("OrderID", 0);
                        oPasteOrderPos.oMember.set_Prop("StockPosID", 0);

                        // Copies take the target order's DeliveryDate, or DateTime.MinValue when
                        // the order has none.
                        PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, oPurchaseOrder, oPasteOrderPos, oPurchaseOrder.oMember.get_dtProp("DeliveryDate", DateTime.MinValue));

                        oPurchaseOrder.Positions.bAdd(oPasteOrderPos, lIndex);
                        oPasteOrderPos.oMember.set_Prop("PosNumber", oPurchaseOrder.gsGetNextPositionNumberPos(oClientInfo, oPasteOrderPos));

                        if (lIndex > -1) lIndex++;
                    }
                }

                // Auftrag in Datenbank sichern
                return PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false) != 0;
            }
            catch (Exception exError)
            {
                oClientInfo.LogSysEvent("Error in gbPastePosSrcOrder: " + exError.Message);
                throw exError;
            }
        }

        /// <summary>
        /// Returns how many tdPurchaseOrderPos elements sit directly under the root of the
        /// multi-position clipboard. Returns 0 when the clipboard is empty or its XML fails to
        /// parse; the parse failure is logged.
        /// </summary>
        public static int glPosClipboardCount2(ClientInfo oClientInfo)
        {
            String sXML = ClientValues.gsGetClientValue(oClientInfo, "PurchaseOrderPosClipboard2", "");
            if (sXML.bIsNullOrEmpty()) return 0;

            XmlDocument xmlClipboard = new XmlDocument();
            if (!xmlClipboard.loadXML(sXML))
            {
                oClientInfo.LogSysEvent("Err: gbPasteClipboard " + xmlClipboard.parseError.reason);
                return 0;
            };

            return xmlClipboard.documentElement.selectNodes("tdPurchaseOrderPos").length;
        }
    }
}
