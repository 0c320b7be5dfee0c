/*
 * Builds a new purchase order, either empty or by transforming one or more existing purchase
 * orders, and produces and formats order numbers from number ranges. With source orders, the first
 * one is loaded as the base and later sources are appended as numbered blocks. Each block gets a
 * reference text line and, when needed, a sum line. Positions then have their quantities cut to
 * what the source states still leave open, tracked per main position in a keyed collection so
 * repeated use of one main position is counted only once. Before and after events let handlers
 * change parameters, or supply an order number in place of the one drawn from the number range.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>
    /// Static helpers for creating purchase orders from source orders, querying open and
    /// referencing quantities between order types, and generating or formatting order numbers.
    /// </summary>
    public class PurchaseOrderMethods2
    {
        /// <summary>
        /// Convenience overload that never checks the per-user temporary quantity table; it passes
        /// false for bCheckTempQuantityTable.
        /// </summary>
        public static PurchaseOrder goCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderType, string sSourceOrders = "", int lSupplier = 0, bool bFullCopy = false)
        {
            return goCreatePurchaseOrder(oClientInfo, lOrderType, sSourceOrders, lSupplier, bFullCopy, false);
        }

        /// <summary>
        /// Returns the new unsaved order, or null when an event handler vetoes it, initialisation
        /// fails or the first source cannot be loaded. sSourceOrders is a semicolon list of order
        /// IDs such as "17;23;40". Source orders after the first that fail to load are skipped
        /// silently. bCheckTempQuantityTable limits transformed quantities to per-supplier,
        /// per-user entries in tsTempOrderQuantity.
        /// </summary>
        public static PurchaseOrder goCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderType, string sSourceOrders, int lSupplier, bool bFullCopy, bool bCheckTempQuantityTable)
        {
            PurchaseOrder poOrder, poSourceOrder = null;
            string[] sSources;
            int lSource = 0;
            PurchaseOrderPos poOrderPos = null;
            PurchaseOrderType poOrderType;

            decimal cValue = new decimal();
            string sState;
            string sStateOut;
            string sCompleted;
            string sErr;
            int Flag1;
            Recordset rsMain;
            bool bOffer = false;
            bool bComplete = false;         // Quelldokument ist Abgeschlossen
            bool bReverse = false;          // Quelldokument ist Rückgängig
            bool bSumPosExists = false;
            bool bRefPosHandled = false;
            bool bErr;

            string sHeader, sRefText;

            bool bArtGroups = false;

            Collection colMainPos;
            decimal vValue, cTemp;

            string sWork, sText1, sText2;

            int lOldOrderType = 0;

            string sOrderText;

            // colMainPos maps "ID_<MainPosID>" keys to base quantities already given out in this
            // run, so two positions sharing a main position do not both claim the same open
            // quantity.
            colMainPos = new Collection();
            poOrder = new PurchaseOrder();

            // Handlers of the before event receive these values and may change them; they are read
            // back below and replace the method arguments.
            DynamicObject oParams = new DynamicObject();
            oParams.SetProp("OrderType", lOrderType);
            oParams.SetProp("SourceOrders", sSourceOrders);
            oParams.SetProp("Supplier", lSupplier);
            oParams.SetProp("FullCopy", bFullCopy);

            // A false result from the before event cancels creation and the caller gets null.
            if (!dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo,
                    "PurchaseOrder", "CreatePurchaseOrder", "", oParams)) return null;
            lOrderType = oParams.GetProp("OrderType", lOrderType);
            sSourceOrders = oParams.GetProp("SourceOrders", sSourceOrders);
            lSupplier = oParams.GetProp("Supplier", lSupplier);
            bFullCopy = oParams.GetProp("FullCopy", bFullCopy);

            // Group titles are only used when the OrdersUseGroupTitles property is set and,
            // checked below, more than one source is given.
            bArtGroups = GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrdersUseGroupTitles", false, 0, 0);

            // With no sources a blank order of the requested type is created for the supplier, and
            // any failing step returns null.
            if (sSourceOrders.bIsNullOrEmpty())
            {
                if (!poOrder.gbNew(oClientInfo)) return null;

                if (!poOrder.gbInitOrderType(oClientInfo, lOrderType)) return null;

                if (!PurchaseOrderMethods.gbSetSupplier(oClientInfo, poOrder, lSupplier)) return null;

                // The after event gets the finished order under "Order"; returning false from it
                // discards the order.
                oParams = new DynamicObject();
                oParams.SetProp("OrderType", lOrderType);
                oParams.SetProp("SourceOrders", sSourceOrders);
                oParams.SetProp("Supplier", lSupplier);
                oParams.SetProp("FullCopy", bFullCopy);
                oParams.SetProp("Order", poOrder);

                if (!dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo,
                    "PurchaseOrder", "CreatePurchaseOrder", "", oParams)) return null;

                return poOrder;
            }

            // Source IDs are split on ";"; sSources[0] becomes the base document and the rest are
            // appended after it.
            sSources = sSourceOrders.Split(";");
            // One source cannot form several groups, so group titles are switched off.
            if (sSources.Length <= 1)
            {
                bArtGroups = false;
            }

            // poOrder is filled from the first source order, header and positions included, and is
            // then changed into the target type. A load failure returns null.
            if (!poOrder.gbLoad(oClientInfo, sSources[0].glCInt(), true))
            {
                return null;
            }

            // The target type's DefaultWarehouse is only applied when
            // TransformOrderDefaultWarehouse is set and the warehouse is non-zero.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "DefaultWarehouse,TransformOrderDefaultWarehouse",
                "tdPurchaseOrderTypes", "OrderType=" + lOrderType.ToString());
            if (!rs.EOF && rs["TransformOrderDefaultWarehouse"].bValue && rs["DefaultWarehouse"].lValue != 0)
                poOrder.oMember.SetProp("DefaultWarehouse", rs["DefaultWarehouse"].lValue);

            // 20120522 2-stufige Aufträge auf korrekter Division erzeugen
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrders_KeepDivisionNr", false, 0, 0))
                poOrder.oMember.SetProp("DivisionNr", poOrder.oMember.GetProp("TmpOld_DivisionNr", 0));

            // Classifies the first source and stamps each of its positions with the results. The
            // later quantity passes read these tmp properties per position, because positions from
            // different sources can differ.
            mCheckOrder(oClientInfo, sSources[0].glCInt(), ref bOffer, ref bComplete, ref bReverse, ref lOldOrderType, poOrder);

            foreach (PurchaseOrderPos pPos in poOrder.Positions)
            {
                pPos.oMember.SetProp("tmpOffer", bOffer);
                pPos.oMember.SetProp("tmpComplete", bComplete);
                pPos.oMember.SetProp("tmpReverse", bReverse);
                pPos.oMember.SetProp("tmpSrcOrderType", lOldOrderType);
            }

            // sText1 becomes the reference line naming the source. It uses either the built-in
            // translated "aus <type> <number> vom <date>:" form or the Sales_RefOrderText
            // template. sWork stays empty in the built-in case, and this is used later to decide
            // how an existing reference line is recognised.
            sWork = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_RefOrderText", null, 0, 0);
            string sLanguage = poOrder.oMember.GetProp("Language", "");
            if (sWork.bIsNullOrEmpty())
                sText1 = Dictionary.gsTranslateUserLanguage(oClientInfo, "aus", sLanguage) + " " +
                Dictionary.gsTranslateUserLanguage(oClientInfo, poOrder.oMember.GetProp("OrderTypeDesc", ""), sLanguage) + " " +
                DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + sSources[0].glCInt().ToString()) + " " +
                Dictionary.gsTranslateUserLanguage(oClientInfo, "vom", sLanguage) + " " + poOrder.oMember.GetProp("OrderDate", new DateTime(0)).ToShortDateString() + ":";
            else
            {
                // In the template, $1 is the translated type, $2 the source order number, $3 the
                // date, $4 the reference text, $5 the reference order number, $6 the reference
                // sign, $7 a space and $8 the contact name. Most values are followed by a space.
                sWork = Dictionary.gsTranslateUserLanguage(oClientInfo, sWork, sLanguage);
                sWork = sWork.Replace("$1", Dictionary.gsTranslateUserLanguage(oClientInfo, poOrder.oMember.GetProp("OrderTypeDesc", ""), sLanguage), true);
                sWork = sWork.Replace("$2", DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + sSources[0].glCInt().ToString()), true);
                sWork = sWork.Replace("$3", poOrder.oMember.GetProp("OrderDate", new DateTime(0)).ToShortDateString() + " ", true);
                sWork = sWork.Replace("$4", poOrder.oMember.GetProp("ReferenceText", "") + " ", true);
                sWork = sWork.Replace("$5", poOrder.oMember.GetProp("ReferenceOrderNumber", "") + " ", true);
                // $ReferenceSign$ is filled from the stored source row in tdPurchaseOrders and is
                // only looked up when the template contains it.
                if (StringFunctions.InStr(-1, sWork, "$ReferenceSign$", false) != 0)
                    sWork = sWork.Replace("$ReferenceSign$", DataMethods.gsGetDBValue(oClientInfo, "ReferenceSign", "tdPurchaseOrders", "OrderID=" + sSources[0].glCInt().ToString()), true);
                sWork = sWork.Replace("$6", poOrder.oMember.GetProp("ReferenceSign", "") + " ", true);
                sWork = sWork.Replace("$7", " ", true);
                sWork = sWork.Replace("$8", poOrder.oMember.GetProp("ContactName", "") + " ", true);
                sText1 = sWork;
            }

            // sText2 collects optional detail for the reference line: the reference text under a
            // configurable caption, with "Betreff" as the default caption.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesRefPosTextReferenceText", false, 0, 0))
            {
                sRefText = poOrder.oMember.GetProp("ReferenceText", "");
                if (sRefText.bIsNotNullOrEmpty())
                {
                    sErr = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_ReferenceTextDesc", null, 0, 0);
                    if (sErr.bIsNullOrEmpty()) sErr = "Betreff";
                    sText2 = Dictionary.gsTranslate(oClientInfo, sErr) + ": " + sRefText;
                }
                else
                    sText2 = "";
            }
            else
                sText2 = "";

            // The reference order number is appended with "<BR>" as separator when sText2 already
            // holds the reference text. Example: "Betreff: Pumps<BR>Ihr Beleg: 4711".
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesRefPosTextReferenceOrderNumber", false, 0, 0))
            {
                sRefText = poOrder.oMember.GetProp("ReferenceOrderNumber", "");
                if (sRefText.bIsNotNullOrEmpty())
                {
                    if (sText2.bIsNotNullOrEmpty()) sText2 += "<BR>";

                    sErr = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_ReferenceOrderNumberDesc", null, 0, 0);
                    if (sErr.bIsNullOrEmpty()) sErr = "Ihr Beleg";
                    sText2 += Dictionary.gsTranslate(oClientInfo, sErr) + ": " + sRefText;
                }
            }

            // Header and footer of the source are saved before the type change, since
            // gbInitOrderType and gbInitTexts may replace them; sErr is reused here to hold the
            // footer.
            sHeader = poOrder.oMember.GetProp("HeaderText", "");
            sErr = poOrder.oMember.GetProp("FooterText", "");

            // Switches the loaded order to the target type; a failure returns null.
            if (!poOrder.gbInitOrderType(oClientInfo, lOrderType, false)) return null;

            poOrder.gbInitTexts(oClientInfo, true);
            // Order and booking dates and the period come from the client's current booking
            // settings, not from the source.
            poOrder.oMember.SetProp("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
            poOrder.oMember.SetProp("BookingDate", oClientInfo.oClientProperties.dtBookingDate);
            poOrder.oMember.SetProp("BookingPeriod", oClientInfo.oClientProperties.lCurrentPeriod);
            // ReferenceOrderID only records the first source, even when several are merged.
            poOrder.oMember.SetProp("ReferenceOrderID", sSources[0]);
            poOrder.oMember.SetProp("UserName", oClientInfo.oClientProperties.sCurrentUser);

            // The target type's own texts take priority, and the source texts are only kept where
            // the new ones are empty. The markers "[Leer]" and "[Empty]" then clear a text
            // explicitly.
            if (poOrder.oMember.GetProp("HeaderText", "").bIsNullOrEmpty())
                poOrder.oMember.SetProp("HeaderText", sHeader);
            if (poOrder.oMember.GetProp("FooterText", "").bIsNullOrEmpty())
                poOrder.oMember.SetProp("FooterText", sErr);
            if (poOrder.oMember.GetProp("HeaderText", "") == "[Leer]" || poOrder.oMember.GetProp("HeaderText", "") == "[Empty]") poOrder.oMember.SetProp("HeaderText", "");
            if (poOrder.oMember.GetProp("FooterText", "") == "[Leer]" || poOrder.oMember.GetProp("FooterText", "") == "[Empty]") poOrder.oMember.SetProp("FooterText", "");

            // Change tracking is reset because the order is treated as new.
            poOrder.oMember.SetProp("ChangeUser", "");
            poOrder.oMember.SetProp("ChangeDate", DataTypeFunctions.dtNull);

            // Leerzeile / Beschreibung voran
            if (poOrder.Positions.lCount() > 0)
            {
                // Checks whether the first position, when it has PosType 4, is already a reference
                // line from an earlier transform. With the built-in text it must start with the
                // translated "aus ". With a template, bit 1 of PositionFlags must be set.
                poOrderPos = poOrder.Positions[0];
                if (poOrderPos.oMember.GetProp("PosType", 0) == 4)
                {
                    if (sWork.bIsNullOrEmpty())
                    {
                        sErr = Dictionary.gsTranslateUserLanguage(oClientInfo, "aus", poOrder.oMember.GetProp("Language", "")) + " ";
                        if (poOrderPos.oMember.GetProp("Name1", "").Left(sErr.Len()) == sErr) bRefPosHandled = true;
                    }
                    else
                        if ((poOrderPos.oMember.GetProp("PositionFlags", 0) & 1) != 0)
                        bRefPosHandled = true;
                }
            }

            // An existing reference line is overwritten in place, except under group titles, which
            // always need a fresh group title line. New lines go in at index 0. Name1 is cut to
            // 100 characters.
            if (bRefPosHandled && !bArtGroups)
            {
                poOrderPos.oMember.SetProp("Name1", sText1.Left(100));
            }
            else
            {
                poOrderPos = new PurchaseOrderPos();
                if (bArtGroups)
                {
                    poOrderPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeGrouptitle);
                }
                else
                {
                    poOrderPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeText);
                }
                poOrderPos.oMember.SetProp("Name1", sText1.Left(100));
                poOrder.Positions.bAdd(poOrderPos, 0);
            }

            // Bit 1 of PositionFlags marks this line as the reference line, which lets a later
            // transform of this order find and reuse it.
            poOrderPos.oMember.SetProp("PositionFlags", poOrderPos.oMember.GetProp("PositionFlags", 0) | 1);

            if (sText2.bIsNotNullOrEmpty())
                poOrderPos.oMember.SetProp("PosText", sText2);

            // More than one source: every block is numbered, so the first block's positions get
            // the prefix "1.", for example "3" becomes "1.3".
            if (BasicFunctions.UBound(sSources) > 0)
            {
                foreach (PurchaseOrderPos pPos in poOrder.Positions)
                {
                    pPos.oMember.SetProp("PosNumber", "1." + pPos.oMember.GetProp("PosNumber", ""));
                    // After this loop bSumPosExists reflects only the last position: whether it is
                    // a sum (PosType 5) with DiscountType 0.
                    bSumPosExists = ((pPos.oMember.GetProp("PosType", 0) == 5) && (pPos.oMember.GetProp("DiscountType", 0) == 0));
                }

                // Under group titles the group title line added above is numbered plain "1",
                // overwriting the prefixed empty number it just received.
                if (bArtGroups)
                    if (poOrderPos != null) poOrderPos.oMember.SetProp("PosNumber", "1");

                bool bAutoSumNumOff = GeneralProperties.gbGetGeneralProperty(oClientInfo, "HideAutoSumPosNumbers", false, 0, 0);

                // A closing sum line is appended when the block does not already end in one, and
                // always under group titles. Its number is the block number unless
                // HideAutoSumPosNumbers is set.
                if (!bSumPosExists || bArtGroups)
                {
                    poOrderPos = new PurchaseOrderPos();
                    poOrderPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum);

                    sOrderText = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PosSumText", "", 0, 0);
                    poOrderPos.oMember.SetProp("Name1", Dictionary.gsTranslateUserLanguage(oClientInfo,
                        sOrderText, poOrder.oMember.GetProp("Language", "")));
                    if (!bAutoSumNumOff) poOrderPos.oMember.SetProp("PosNumber", 1);

                    // CreateOrderAutoSumsCalcType only applies to sum lines outside group-title
                    // mode, and only when it is positive.
                    int lCalcType = GeneralProperties.glGetGeneralPropertyCache(oClientInfo, "CreateOrderAutoSumsCalcType", 0);
                    if (!bArtGroups && lCalcType > 0)
                        poOrderPos.oMember.SetProp("DiscountCalcType", lCalcType);

                    poOrder.Positions.bAdd(poOrderPos, -1);
                }

                // The remaining sources are handled in order; lSource+1 is the block number, so
                // sSources[1] forms block "2".
                for (lSource = 1; lSource <= BasicFunctions.UBound(sSources); lSource++)
                {
                    poSourceOrder = new PurchaseOrder();

                    // Each source is classified again, and its positions are stamped before they
                    // are moved into the new order.
                    if (poSourceOrder.gbLoad(oClientInfo, sSources[lSource].glCInt(), true))
                    {
                        mCheckOrder(oClientInfo, sSources[lSource].glCInt(), ref bOffer, ref bComplete, ref bReverse, ref lOldOrderType, poSourceOrder);
                        foreach (PurchaseOrderPos pPos in poSourceOrder.Positions)
                        {
                            pPos.oMember.SetProp("tmpOffer", bOffer);
                            pPos.oMember.SetProp("tmpComplete", bComplete);
                            pPos.oMember.SetProp("tmpReverse", bReverse);
                            pPos.oMember.SetProp("tmpSrcOrderType", lOldOrderType);
                        }

                        // Leerzeile voran -> Nach der Pz der AB Beschreibung!
                        bRefPosHandled = false;
                        // sText2 is rebuilt per source; unlike the first source, the reference
                        // text is added with += onto this empty string.
                        sText2 = "";

                        sWork = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_RefOrderText", null, 0, 0);
                        if (sWork.bIsNullOrEmpty())
                            sText1 = Dictionary.gsTranslateUserLanguage(oClientInfo, "aus", sLanguage) + " " +
                            Dictionary.gsTranslateUserLanguage(oClientInfo, poSourceOrder.oMember.GetProp("OrderTypeDesc", ""), sLanguage) + " " +
                            DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + sSources[lSource].glCInt().ToString()) + " " +
                            Dictionary.gsTranslateUserLanguage(oClientInfo, "vom", sLanguage) + " " + poSourceOrder.oMember.GetProp("OrderDate", new DateTime(0)).ToShortDateString() + ":";
                        else
                        {
                            sWork = Dictionary.gsTranslateUserLanguage(oClientInfo, sWork, sLanguage);
                            sWork = sWork.Replace("$1", Dictionary.gsTranslateUserLanguage(oClientInfo, poSourceOrder.oMember.GetProp("OrderTypeDesc", ""), sLanguage), true);
                            sWork = sWork.Replace("$2", DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + sSources[lSource].glCInt().ToString()), true);
                            sWork = sWork.Replace("$3", poSourceOrder.oMember.GetProp("OrderDate", new DateTime(0)).ToShortDateString() + " ", true);
                            sWork = sWork.Replace("$4", poSourceOrder.oMember.GetProp("ReferenceText", "") + " ", true);
                            sWork = sWork.Replace("$5", poSourceOrder.oMember.GetProp("ReferenceOrderNumber", "") + " ", true);
                            sWork = sWork.Replace("$6", poSourceOrder.oMember.GetProp("ReferenceSign", "") + " ", true);
                            sWork = sWork.Replace("$7", " ", true);
                            sWork = sWork.Replace("$8", poSourceOrder.oMember.GetProp("ContactName", "") + " ", true);
                            if (StringFunctions.InStr(-1, sWork, "$ReferenceSign$", false) != 0)
                                sWork = sWork.Replace("$ReferenceSign$", DataMethods.gsGetDBValue(oClientInfo, "ReferenceSign", "tdPurchaseOrders", "OrderID=" + sSources[lSource].glCInt().ToString()), true);
                            sText1 = sWork;
                        }

                        if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesRefPosTextReferenceText", false, 0, 0))
                        {
                            sRefText = poSourceOrder.oMember.GetProp("ReferenceText", "");
                            if (sRefText.bIsNotNullOrEmpty())
                            {
                                sErr = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_ReferenceTextDesc", null, 0, 0);
                                if (sErr.bIsNullOrEmpty()) sErr = "Betreff";

                                sText2 += Dictionary.gsTranslate(oClientInfo, sErr) + ": " + sRefText;
                            }
                        }

                        if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesRefPosTextReferenceOrderNumber", false, 0, 0))
                        {
                            sRefText = poSourceOrder.oMember.GetProp("ReferenceOrderNumber", "");
                            if (sRefText.bIsNotNullOrEmpty())
                            {
                                if (sText2.bIsNotNullOrEmpty()) sText2 += "<BR>";

                                sErr = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_ReferenceOrderNumberDesc", null, 0, 0);
                                if (sErr.bIsNullOrEmpty()) sErr = "Ihr Beleg";
                                sText2 += Dictionary.gsTranslate(oClientInfo, sErr) + ": " + sRefText;
                            }
                        }

                        if (poSourceOrder.Positions.lCount() > 0)
                        {
                            poOrderPos = poSourceOrder.Positions[0];
                            if (poOrderPos.oMember.GetProp("PosType", 0) == 4)
                            {
                                if (sWork.bIsNullOrEmpty())
                                {
                                    // Recognising the existing reference line uses the target
                                    // order's language, while the line itself belongs to the
                                    // source being appended.
                                    sErr = Dictionary.gsTranslateUserLanguage(oClientInfo, "aus", poOrder.oMember.GetProp("Language", "")) + " ";
                                    if (poOrderPos.oMember.GetProp("Name1", "").Left(sErr.Len()) == sErr) bRefPosHandled = true;
                                }
                                else
                                    if ((poOrderPos.oMember.GetProp("PositionFlags", 0) & 1) != 0)
                                    bRefPosHandled = true;
                            }
                        }

                        // A reused reference line stays in the source's positions and is moved
                        // with them below. A new line is appended to the end of the target before
                        // that source's positions.
                        if (bRefPosHandled && !bArtGroups)
                        {
                            poOrderPos.oMember.SetProp("Name1", sText1.Left(100));
                        }
                        else
                        {
                            poOrderPos = new PurchaseOrderPos();
                            if (bArtGroups)
                            {
                                poOrderPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeGrouptitle);
                                // A group title carries the block number unless
                                // HideAutoSumPosNumbers is set.
                                if (!bAutoSumNumOff) poOrderPos.oMember.SetProp("PosNumber", lSource + 1);
                            }
                            else
                            {
                                poOrderPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeText);
                            }
                            poOrderPos.oMember.SetProp("Name1", sText1.Left(100));
                            poOrder.Positions.bAdd(poOrderPos, -1);
                        }
                        poOrderPos.oMember.SetProp("PositionFlags", poOrderPos.oMember.GetProp("PositionFlags", 0) | 1);

                        if (sText2.bIsNotNullOrEmpty())
                            poOrderPos.oMember.SetProp("PosText", sText2);

                        // Unless OrderRefPosTextKeepDifferent is set, a source whose non-empty
                        // ReferenceText differs from the target's clears the target's
                        // ReferenceText, because one header text cannot describe all blocks.
                        if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderRefPosTextKeepDifferent", false, 0, 0))
                        {
                            sRefText = poSourceOrder.oMember.GetProp("ReferenceText", "");
                            if (sRefText.bIsNotNullOrEmpty() && sRefText != poOrder.oMember.GetProp("ReferenceText", ""))
                            {
                                poOrder.oMember.SetProp("ReferenceText", "");
                            }
                        }

                        // Source positions are renumbered with their block prefix and appended;
                        // for example, position "5" of sSources[2] becomes "3.5".
                        foreach (PurchaseOrderPos pPos in poSourceOrder.Positions)
                        {
                            pPos.oMember.SetProp("PosNumber", (lSource + 1).ToString() + "." + pPos.oMember.GetProp("PosNumber", ""));
                            poOrder.Positions.bAdd(pPos, -1);

                            bSumPosExists = ((pPos.oMember.GetProp("PosType", 0) == 5) && (pPos.oMember.GetProp("DiscountType", 0) == 0));
                        }

                        // Sum line per block with the same rules as for the first block, numbered
                        // lSource+1.
                        if (!bSumPosExists || bArtGroups)
                        {
                            poOrderPos = new PurchaseOrderPos();
                            poOrderPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum);

                            sOrderText = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PosSumText", "", 0, 0);
                            poOrderPos.oMember.SetProp("Name1", Dictionary.gsTranslateUserLanguage(oClientInfo,
                                sOrderText, poOrder.oMember.GetProp("Language", "")));
                            if (!bAutoSumNumOff) poOrderPos.oMember.SetProp("PosNumber", lSource + 1);

                            int lCalcType = GeneralProperties.glGetGeneralPropertyCache(oClientInfo, "CreateOrderAutoSumsCalcType", 0);
                            if (!bArtGroups && lCalcType > 0)
                                poOrderPos.oMember.SetProp("DiscountCalcType", lCalcType);

                            poOrder.Positions.bAdd(poOrderPos, -1);
                        }
                    }
                }                
            }

            // The target type's state bits drive the quantity transform: lStateInput is the state
            // consumed from the sources and lStateOutput the state produced.
            poOrderType = new PurchaseOrderType();
            poOrderType.gbInit(oClientInfo, lOrderType);

            // POS Transform
            if (poOrderType.lStateInput == 0 && poOrderType.lStateOutput == 1) bFullCopy = true;
            if (!bFullCopy)
            {
                if (poOrderType.lStateInput < 0)
                {
                    // Target types with a negative StateInput keep quantities but drop every link
                    // to a source position.
                    for (lSource = poOrder.Positions.lCount() - 1; lSource >= 0; lSource--) poOrder.Positions[lSource].oMember.SetProp("ReferencePosID", 0);
                }
                else if (!(poOrderType.lStateInput < 0))
                {

                    // 1. Durchlauf: Rückdokumente abarbeiten
                    foreach (PurchaseOrderPos pOrderPos in poOrder.Positions)
                    {
                        // Pass 1 handles positions from reversing sources: their base quantities
                        // are entered in colMainPos first, so pass 2 deducts them from the open
                        // quantity of the same main position.
                        if (pOrderPos.oMember.GetProp("tmpOffer", 0) == 0 &&
                            poOrderPos.oMember.GetProp("tmpCompleted", 0) == 0 &&
                            pOrderPos.oMember.GetProp("tmpReverse", 0) != 0)
                        {
                            // Quantities are negated unless the target is itself reversing or has
                            // a negative RevenueStat.
                            if (poOrderType.lStateOutput >= 0 && !(poOrderType.lRevenueStat < 0))
                            {
                                pOrderPos.oMember.SetProp("Quantity", -pOrderPos.oMember.GetProp("Quantity", decimal.Zero));
                                pOrderPos.oMember.SetProp("BaseQuantity", -pOrderPos.oMember.GetProp("BaseQuantity", decimal.Zero));
                            }
                            mSetMainPosQuantity(colMainPos, pOrderPos.oMember.GetProp("MainPosID", 0), pOrderPos.oMember.GetProp("BaseQuantity", decimal.Zero));
                        }
                    }

                    // 2. Durchlauf: Normale Positionen
                    foreach(PurchaseOrderPos pOrderPos in poOrder.Positions)
                    {
                        // Pass 2: offer positions are kept unchanged, completed ones are marked
                        // for removal, and reversing ones and positions with PosType above 2 are
                        // kept as they are.
                        if (pOrderPos.oMember.GetProp("tmpOffer", 0) != 0)
                        {
                            // Angebot
                        }
                        else if (pOrderPos.oMember.GetProp("tmpCompleted", 0) != 0)
                        {
                            // Positon Abschliessen
                            pOrderPos.oMember.SetProp("tmpRemove", -1);
                        }
                        else if (pOrderPos.oMember.GetProp("tmpReverse", 0) != 0)
                        {
                            // Rückdokument auslassen
                            continue;
                        }
                        else if (pOrderPos.oMember.GetProp("PosType", 0) > 2)
                        {
                            // Zwischensummen und Sonstiges
                            continue;
                        }
                        else
                        {
                            // Menge ermitteln
                            if (poOrderType.lStateInput == 0)
                            {
                                // Picks the columns of tdPurchaseOrderMainPos: sState holds the
                                // quantity that reached the input state, sStateOut the quantity
                                // already passed on, and Flag1 selects the Completed column.
                                // StateInput 0 reads State1 against State2.
                                Flag1 = 1;
                                sState = "State1";
                                sStateOut = "State2";
                            }
                            else if (poOrderType.lStateOutput < 0)
                            {
                                // Reversing target: the state index is log2(StateInput)+1, so
                                // StateInput 4 gives "State3". sStateOut "0" selects a constant
                                // zero, and Completed2 is read.
                                Flag1 = (Math.Log((double)poOrderType.lStateInput) / Math.Log(2d) + 1d).glCInt();
                                sState = "State" + Flag1.ToString();
                                sStateOut = "0";
                                Flag1 = 2;
                            }
                            else
                            {
                                // Normal target: StateInput 2 gives "State2". sStateOut is the
                                // lowest bit set in StateOutput among 1, 2, 4 and 8, so
                                // StateOutput 4 gives "State3". Without any of these bits the next
                                // state after the input is used.
                                Flag1 = (Math.Log((double)poOrderType.lStateInput) / Math.Log(2d) + 1d).glCInt();
                                sState = "State" + Flag1.ToString();
                                if ((poOrderType.lStateOutput & 1) != 0) sStateOut = "State1";
                                else { if ((poOrderType.lStateOutput & 2) != 0) sStateOut = "State2";
                                else { if ((poOrderType.lStateOutput & 4) != 0) sStateOut = "State3";
                                else { if ((poOrderType.lStateOutput & 8) != 0) sStateOut = "State4";
                                else sStateOut = "State" + (Flag1 + 1).ToString(); } } }
                            }

                            // Only Completed1 and Completed2 exist; higher indexes read the
                            // constant "0", so they are never treated as completed.
                            if (Flag1 > 2) sCompleted = "0";
                            else sCompleted = "Completed" + Flag1.ToString();

                            try
                            {
                                rsMain = DataMethods.grsGetDBRecordset(oClientInfo, sState + "," + sStateOut + "," + sCompleted, "tdPurchaseOrderMainPos", "MainPositionID=" + pOrderPos.oMember.GetProp("MainPosID", 0).ToString());
                                if (!rsMain.EOF)
                                {
                                    // A completed main position leaves nothing open unless the
                                    // target is reversing.
                                    if (rsMain.get_Fields(2).lValue != 0 && !(poOrderType.lStateOutput < 0)) cValue = decimal.Zero;
                                    else
                                    {
                                        // Open = input state − passed-on state − quantity in
                                        // referencing target-type positions − quantity already
                                        // given out in this run. Example: 10 − 3 − 2 − 1 = 4. If
                                        // the query throws, cValue keeps whatever value it held
                                        // before.
                                        cValue = rsMain.get_Fields(0).cValue;
                                        cValue -= rsMain.get_Fields(1).cValue;
                                        cValue -= gcGetOpenPosQuantity(oClientInfo, 0, pOrderPos.oMember.GetProp("ReferencePosID", 0));
                                        cValue -= mcGetMainPosQuantity(colMainPos, pOrderPos.oMember.GetProp("MainPosID", 0));
                                    }
                                }
                                else
                                    cValue = decimal.Zero;
                            }
                            catch
                            { }
                            // The result never exceeds the position's own base quantity; with open
                            // 4 and base 3, 3 is used.
                            if (cValue > pOrderPos.oMember.GetProp("BaseQuantity", decimal.Zero))
                                cValue = pOrderPos.oMember.GetProp("BaseQuantity", decimal.Zero);

                            // From here bErr means "position keeps a quantity"; a zero result
                            // marks the position for removal.
                            bErr = false;
                            if (cValue != decimal.Zero) bErr = true;

                            if (bErr && bCheckTempQuantityTable)
                            {
                                // 20130430 Jeweilige Anzahl beim Lieferanten prüfen
                                bErr = DataMethods.gbGetDBValue(oClientInfo, "UsePosition", "tsTempOrderQuantity",
                                    "SupplierID=" + lSupplier.ToString() +
                                    " AND OrderPosID=" + pOrderPos.oMember.GetProp("ReferencePosID", 0).ToString() +
                                    " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
                                if (bErr)
                                {
                                    cTemp = DataMethods.gcGetDBValue(oClientInfo, "SetQuantity", "tsTempOrderQuantity",
                                        "SupplierID=" + lSupplier.ToString() +
                                        " AND OrderPosID=" + pOrderPos.oMember.GetProp("ReferencePosID", 0).ToString() +
                                        " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
                                    ProductUnit.gbConvertToBaseUnit(oClientInfo, cTemp, pOrderPos.oMember.GetProp("Unit", ""), pOrderPos.oMember.GetProp("ProductID", 0), ref cTemp);
                                    if (cTemp < cValue) cValue = cTemp;
                                }
                            }

                            if (bErr)
                            {
                                pOrderPos.oMember.SetProp("BaseQuantity", cValue);

                                // Menge der aktuellen Einheit errechnen
                                vValue = pOrderPos.oMember.GetProp("UnitConversion", decimal.Zero);
                                // A conversion of 0 or 1 means the position is already in its base
                                // unit.
                                if (vValue == decimal.Zero || vValue == decimal.One)
                                    pOrderPos.oMember.SetProp("Quantity", cValue);
                                else
                                {
                                    // Converts back to the position's unit, rounded commercially
                                    // to 4 places. Base 24 with conversion 12 gives 2. Base 10
                                    // with conversion 12 gives 0.8333, which has more than the
                                    // allowed QuantityDecimals, for example 2. The position then
                                    // switches to its base unit with quantity 10 and Price divided
                                    // by 12, so the line value stays the same.
                                    cTemp = cValue / vValue;
                                    cTemp = cTemp.gcRound(4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                                    if (cTemp.gcRound(pOrderPos.oMember.GetProp("QuantityDecimals", 0), 0) != cTemp)
                                    {
                                        // Menge muss in Basiseinheit übernommen werden
                                        pOrderPos.oMember.SetProp("Unit", pOrderPos.oMember.GetProp("BaseUnit", ""));
                                        pOrderPos.oMember.SetProp("UnitConversion", 1);
                                        pOrderPos.oMember.SetProp("Quantity", cValue);
                                        pOrderPos.oMember.SetProp("Price", pOrderPos.oMember.GetProp("Price", decimal.Zero) / vValue);
                                    }
                                    else
                                        pOrderPos.oMember.SetProp("Quantity", cTemp);
                                }

                                // Records the quantity given out, so later positions on the same
                                // main position see less open.
                                mSetMainPosQuantity(colMainPos, pOrderPos.oMember.GetProp("MainPosID", 0), cValue);
                            }
                            else
                                pOrderPos.oMember.SetProp("tmpRemove", -1);
                        }
                    }

                    // A sum line with DiscountCalcType 2 directly following a removed position is
                    // removed too; bSumPosExists now means "previous position is marked for
                    // removal".
                    bSumPosExists = false;
                    for (lSource = 0; lSource <= poOrder.Positions.lCount() - 1; lSource++)
                    {
                        poOrderPos = poOrder.Positions[lSource];

                        if (bSumPosExists && poOrderPos.oMember.GetProp("PosType", 0) == 5 &&
                            poOrderPos.oMember.GetProp("DiscountCalcType", 0) == 2)
                            poOrderPos.oMember.SetProp("tmpRemove", -1);

                        bSumPosExists = poOrderPos.oMember.GetProp("tmpRemove", false);
                    }

                    // Removal runs from the end so the indexes of positions not yet visited stay
                    // valid.
                    for (lSource = poOrder.Positions.lCount() - 1; lSource >= 0; lSource--)
                    {
                        poOrderPos = poOrder.Positions[lSource];
                        if (poOrderPos.oMember.GetProp("tmpRemove", 0) == -1)
                            poOrder.Positions.bRemove(lSource);
                    }
                }

                // Variant open quantities are only adjusted when positions were transformed, not
                // on full copy.
                PurchaseOrderPosVarTools.gbSetVariantOpenQuantityAll(oClientInfo, poOrder, poOrderType);
            }

            // PosIndex is set to each position's final index after all insertions and removals.
            for (lSource = poOrder.Positions.lCount() - 1; lSource >= 0; lSource--)
                poOrder.Positions[lSource].oMember.SetProp("PosIndex", lSource);

            // With bCurrRateRefresh, the currency rate is taken at the new booking date when the
            // currency needs one.
            if (poOrderType.bCurrRateRefresh)
            {
                if (Currencies.gbRateNeeded(oClientInfo, poOrder.oMember.GetProp("CurrUnit", ""), poOrder.oMember.GetProp("BookingPeriod", 0)))
                    poOrder.oMember.SetProp("CurrRate",
                        Currencies.gdCurrRate(oClientInfo, poOrder.oMember.GetProp("BookingDate", new DateTime(0)), poOrder.oMember.GetProp("CurrUnit", ""), true));
            }

            // In merged orders, DiscountCalcType 1 becomes the reference-position calculation
            // type.
            if (BasicFunctions.UBound(sSources) > 0)
            {
                // Bei 2-stufigem Beleg Link auf Vorgang
                foreach (PurchaseOrderPos pPos in poOrder.Positions)
                {
                    if (pPos.oMember.GetProp("DiscountCalcType", 0) == 1)
                        pPos.oMember.SetProp("DiscountCalcType", (int)PublicEnums.wfEnumPurchasePosDiscountCalcType.wfPurchasePosDiscountCalcTypeRefPos);
                }
            }

            // Delivery Dates
            {
                // Delivery date rules only apply when the absolute StateOutput has bit 1 or bit 2
                // set.
                bErr = false;
                if ((Math.Abs(poOrderType.lStateOutput)
                    .glCInt() & 2) != 0) bErr = true;
                else
                    if ((Math.Abs(poOrderType.lStateOutput)
                    .glCInt() & 1) != 0) bErr = true;

                if (bErr)
                {
                    // PurchaseCheckDeliveryDates −1 moves dates earlier than the booking date up
                    // to it; 2 sets every position date and the header date to the booking date;
                    // other values leave dates alone.
                    lSource = GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseCheckDeliveryDates", null, 0, 0);
                    if (lSource == -1)
                    {
                        var dtBackDate = poOrder.oMember.GetProp("BookingDate", new DateTime(0));

                        foreach (PurchaseOrderPos orderPos in poOrder.Positions)
                        {
                            if (orderPos.oMember.GetProp("DeliveryDate", new DateTime(0)) < dtBackDate)
                                PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, poOrder, orderPos, dtBackDate);
                        }

                        if (poOrder.oMember.GetProp("DeliveryDate", new DateTime(0)) < dtBackDate)
                            poOrder.oMember.SetProp("DeliveryDate", dtBackDate);
                    }
                    else
                        if (lSource == 2)
                    {
                        var dtBackDate = poOrder.oMember.GetProp("BookingDate", new DateTime(0));

                            foreach (PurchaseOrderPos orderPos in poOrder.Positions)
                            {
                                if (orderPos.oMember.GetProp("DeliveryDate", new DateTime(0)) != dtBackDate)
                                    PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, poOrder, orderPos, dtBackDate);
                            }

                            if (poOrder.oMember.GetProp("DeliveryDate", new DateTime(0)) != dtBackDate)
                                poOrder.oMember.SetProp("DeliveryDate", dtBackDate);
                        }
                }

                // For non-offer targets with StateOutput other than 1, delivery-week display is
                // switched off, and later position dates are pulled back to the order date.
                if (!poOrderType.bIsOffer && poOrderType.lStateOutput != 1)
                {
                    // Bezugsdatum hatte vorher nur Status Angebot
                    if (poOrder.oMember.GetProp("ShowDeliveryWeek", false))
                    {
                        poOrder.oMember.SetProp("ShowDeliveryWeek", false);
                        var dtBackDate = poOrder.oMember.GetProp("OrderDate", new DateTime(0));

                        foreach (PurchaseOrderPos orderPos in poOrder.Positions)
                        {
                            if (orderPos.oMember.GetProp("DeliveryDate", new DateTime(0)) > dtBackDate)
                                PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, poOrder, orderPos, dtBackDate);
                        }
                    }
                }
            }

            // OrderTransformRefreshTaxes recomputes each position's tax for the new order.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderTransformRefreshTaxes", false, 0, 0))
            {
                foreach (PurchaseOrderPos oPos in poOrder.Positions)
                    PurchaseOrderPosMethods.gbRefreshPosTax(oClientInfo, poOrder, oPos);
            }

            // Ueberschreiben der StatusVorgaben
            poOrder.oMember.SetProp("ManualOrderState", DataMethods.glGetDBValue(oClientInfo, "StateID", "tdPurchaseOrderStates", "DefaultState<>0"));
            // ManualOrderState first gets the state flagged DefaultState, and a non-zero
            // lDefaultState of the target type then takes priority.
            if (poOrderType.lDefaultState != 0) poOrder.oMember.SetProp("ManualOrderState", poOrderType.lDefaultState);

            // Contact data is reset for the supplier of the new order.
            PurchaseOrderMethods.gbSetContact(oClientInfo, poOrder, -1, true);

            // tdPurchaseOrderTypeTypes can hold a quantity multiplier per pair of target type and
            // source type; only Quantity is multiplied, not BaseQuantity.
            if (DataMethods.gbDBExists(oClientInfo, "TypeOut", "tdPurchaseOrderTypeTypes", "TypeOut=" + lOrderType.ToString()))
            {
                // 20101215 Mengenmultiplikator auf Positionsebene
                int lOrderTypeSource = -1;
                int lFactor = 1;
                bool bTypeMult = false;

                foreach (PurchaseOrderPos pPos in poOrder.Positions)
                {
                    // The pair lookup is repeated only when the source type changes from one
                    // position to the next. lFactor keeps its last value when no pair row exists,
                    // but is not applied then.
                    if (lOrderTypeSource != pPos.oMember.GetProp("tmpSrcOrderType", 0))
                    {
                        lOrderTypeSource = pPos.oMember.GetProp("tmpSrcOrderType", 0);
                        bTypeMult = DataMethods.gbDBExists(oClientInfo, "TypeOut", "tdPurchaseOrderTypeTypes", "TypeOut=" + lOrderType + " AND TypeIn=" + lOrderTypeSource);
                        if (bTypeMult) lFactor = DataMethods.glGetDBValue(oClientInfo, "QuantityMult", "tdPurchaseOrderTypeTypes", "TypeOut=" + lOrderType + " AND TypeIn=" + lOrderTypeSource);
                    }

                    if (bTypeMult) pPos.oMember.SetProp("Quantity", pPos.oMember.GetProp("Quantity", decimal.Zero) * lFactor);
                }
            }

            // Totals are recalculated after all quantity, price and tax changes.
            PurchaseOrderMethods.gbRecalcOrder(oClientInfo, poOrder);

            // With OrderTransferKeepDocuments the source IDs are kept comma-separated, for example
            // "17,23", so documents can be carried over.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderTransferKeepDocuments", false, 0, 0))
                poOrder.oMember.SetProp("tmpOrderDocumentsSource", sSourceOrders.gsReplace(";", ",", true));

            // The after event can still veto the result, in which case null is returned.
            oParams = new DynamicObject();
            oParams.SetProp("OrderType", lOrderType);
            oParams.SetProp("SourceOrders", sSourceOrders);
            oParams.SetProp("Supplier", lSupplier);
            oParams.SetProp("FullCopy", bFullCopy);
            oParams.SetProp("Order", poOrder);

            if (!dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo,
                "PurchaseOrder", "CreatePurchaseOrder", "", oParams)) return null;

            return poOrder;
        }

        /// <summary>
        /// Returns the OrderPosIDs of lOrderID, joined with ";", that still have quantity not taken
        /// up by positions in orders of the target types, or "" when there are no target types.
        /// </summary>
        public static string gsGetPurchaseOrderOpenPos(ClientInfo oClientInfo, int lOrderID)
        {
            String sTargetTypes;
            Recordset rsOpenPos;
            string sWork;
            string sErr = "";

            sWork = gsGetOrderTargetTypes(oClientInfo, lOrderID);

            // Several target types become an IN list and a single one becomes an equality; type 12
            // is always excluded.
            if (StringFunctions.InStr(1, sWork, ",", true) != 0)
                sTargetTypes = " ROrder.OrderType IN (" + sWork + ")";
            else
            {
                if (sWork.bIsNullOrEmpty()) return "";
                sTargetTypes = " ROrder.OrderType =" + sWork.glCInt().ToString();
            }

            sTargetTypes = sTargetTypes.gsClauseAnd("ROrder.OrderType<>12");

            // Left-joins each position to the referencing positions in target-type orders. A
            // position is open when its base quantity exceeds their sum, or when it has no such
            // positions and a non-zero quantity.
            rsOpenPos = DataMethods.grsGetDBRecordset(oClientInfo,
                "LPos.OrderPosID, LPos.BaseQuantity, SUM(RPos.BaseQuantity)",
                "tdPurchaseOrderPos as LPos " +
                " left join (" +
                "tdPurchaseOrderPos as RPos " +
                "  inner join tdPurchaseOrders as ROrder ON RPos.OrderID = ROrder.OrderID AND " +
                sTargetTypes + " " +
                ") ON RPos.ReferencePosID=LPos.OrderPosID ",
                "LPos.OrderID=" + lOrderID.ToString(),
                "LPos.OrderPosID, LPos.BaseQuantity " +
                "  HAVING  LPos.BaseQuantity > SUM(RPos.BaseQuantity) OR (SUM(RPos.BaseQuantity) IS NULL AND LPos.BaseQuantity<>0)");

            while (!rsOpenPos.EOF)
            {
                if (sErr.bIsNotNullOrEmpty()) sErr += ";";
                sErr += rsOpenPos.get_Fields("OrderPosID").sValue;
                rsOpenPos.MoveNext();
            }

            return sErr;
        }

        /// <summary>
        /// Sums BaseQuantity − MainPosQuantity over all positions that reference lPosID in orders
        /// of the target types; returns zero when the order has no target types.
        /// </summary>
        public static decimal gcGetOpenPosQuantity(ClientInfo oClientInfo, int lOrderID, int lPosID)
        {
            decimal cRet;
            string sTargetTypes, sWork;

            // lOrderID 0 means the owning order is looked up from the position, which is how
            // goCreatePurchaseOrder calls it.
            if (lOrderID == 0)
                lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdPurchaseOrderPos", "OrderPosID=" + lPosID.ToString());

            sWork = gsGetOrderTargetTypes(oClientInfo, lOrderID);

            if (sWork.Contains(","))
                sTargetTypes = " ROrder.OrderType IN (" + sWork + ")";
            else
            {
                if (sWork.bIsNullOrEmpty()) return decimal.Zero;
                sTargetTypes = " ROrder.OrderType =" + sWork.glCInt().ToString();
            }

            cRet = DataMethods.gcGetDBValue(oClientInfo, "SUM(RPos.BaseQuantity - RPos.MainPosQuantity)",
                "tdPurchaseOrderPos as RPos " +
                "INNER JOIN tdPurchaseOrders as ROrder ON RPos.OrderID = ROrder.OrderID",
                "RPos.ReferencePosID=" + lPosID.ToString() + " AND " + sTargetTypes);

            return cRet;
        }

        /// <summary>
        /// Lists, comma-separated, the order types whose StateInput equals the highest power of two
        /// in the given order's StateOutput; returns "" if the order's type cannot be initialised.
        /// </summary>
        public static string gsGetOrderTargetTypes(ClientInfo oClientInfo, int lOrderID)
        {
            int lOrderType, lStateOutput, lIndex;
            PurchaseOrderType poOrderType;
            String sErr = "";

            poOrderType = new PurchaseOrderType();
            lOrderType = DataMethods.glGetDBValue(oClientInfo, "OrderType", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString());
            if (!poOrderType.gbInit(oClientInfo, lOrderType)) return "";

            lStateOutput = poOrderType.lStateOutput;
            lIndex = 0;
            // Halving keeps the top bit: StateOutput 6 runs 6→3→1 while lIndex runs 1→2→4, so
            // types with StateInput 4 match. StateOutput 0 or negative matches StateInput 0.
            if (lStateOutput > 0)
            {
                lIndex = 1;
                while (lStateOutput > 1)
                {
                    lStateOutput = lStateOutput / 2;
                    lIndex = lIndex * 2;
                }
            }

            poOrderType = null;

            Recordset rsOrderType = DataMethods.grsGetDBRecordset(oClientInfo, "OrderType", "tdPurchaseOrderTypes", "StateInput=" + lIndex.ToString());
            while (!rsOrderType.EOF)
            {
                if (sErr.bIsNotNullOrEmpty()) sErr += ",";
                sErr += rsOrderType.get_Fields("OrderType").sValue;
                rsOrderType.MoveNext();
            }

            return sErr;
        }

        /// <summary>
        /// Lists, comma-separated, the order types that can feed lOrderType.
        /// </summary>
        public static string gsGetOrderSourceTypes(ClientInfo oClientInfo, int lOrderType)
        {
            PurchaseOrderType poOrderType;
            string sRet = "";

            poOrderType = new PurchaseOrderType();
            if (!poOrderType.gbInit(oClientInfo, lOrderType)) return "";

            // Offers always qualify; other types qualify when their StateOutput lies from
            // StateInput up to, but excluding, twice StateInput. StateInput 2 allows 2 and 3, and
            // StateInput 0 leaves only offers.
            string sErr = "IsOffer=-1 OR (StateOutput>=" + poOrderType.lStateInput.ToString() + " AND StateOutput<" + (poOrderType.lStateInput * 2).ToString() + ")";
            var rsOrderType = DataMethods.grsGetDBRecordset(oClientInfo, "OrderType", "tdPurchaseOrderTypes", sErr);
            while (!rsOrderType.EOF)
            {
                if (sRet.bIsNotNullOrEmpty()) sRet += ",";
                sRet += rsOrderType.get_Fields("OrderType").sValue;
                rsOrderType.MoveNext();
            }

            return sRet;
        }

        /// <summary>
        /// Draws the next number from the order type's number range and formats it; returns "" when
        /// the type or range is missing. Three events can supply a finished number, which then
        /// skips the rest.
        /// </summary>
        public static string gsGetOrderNumber(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            PurchaseOrderType poOrderType;
            Recordset rsNumberRange;
            int lNumber;
            clsStoredProc spNextNumberRange;

            int lDivision = 0, lYear;
            string sInitials = "", sDelimiter = "";

            string sOrderNumberTemplate;

            int lWork;
            string sWork, sWork2;

            DynamicObject oParams = new DynamicObject();
            oParams.SetProp("Order", oPurchaseOrder);
            // A handler may set "OrderNumber" to replace number generation entirely, before any
            // range is read or number consumed.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "GetOrderNumber", "", oParams);

            // Wenn neue Belegnummer gesetzt wurde -> fertig
            if (oParams.GetProp("OrderNumber", "").bIsNotNullOrEmpty())
                return oParams.GetProp("OrderNumber", "");

            poOrderType = new PurchaseOrderType();
            if (!poOrderType.gbInit(oClientInfo, oPurchaseOrder.oMember.GetProp("OrderType", 0))) return "";

            rsNumberRange = DataMethods.grsGetDBRecordset(oClientInfo, "*",
                "tdOrderNumberRanges",
                "NumberRange=" + poOrderType.sNumberRange.gs2Sql());
            // An order type whose number range has no tdOrderNumberRanges row yields "".
            if (rsNumberRange.EOF) return "";

            if (rsNumberRange.get_Fields("IncludeDivision").bValue)
                lDivision = oPurchaseOrder.oMember.GetProp("DivisionNr", 0);

            if (!DataTypeFunctions.IsDBNull(rsNumberRange.get_Fields("DelimiterChar").Value)) sDelimiter = rsNumberRange.get_Fields("DelimiterChar").sValue;

            // The fiscal year is the booking period divided by 1000 in integer arithmetic, for
            // example 2024012 gives 2024.
            lYear = oPurchaseOrder.oMember.GetProp("BookingPeriod", 0) / 1000;

            // StartNumber below 1 is raised to 1 and is passed to the stored procedure as
            // lStartNumber.
            lNumber = rsNumberRange["StartNumber"].lValue;
            if (lNumber < 1) lNumber = 1;

            sOrderNumberTemplate = rsNumberRange["OrderNumberTemplate"].sValue;

            oParams = new DynamicObject();
            oParams.SetProp("NumberRange", poOrderType.sNumberRange);
            oParams.SetProp("FiscalYear", lYear);
            oParams.SetProp("Division", lDivision);
            oParams.SetProp("StartNumber", lNumber);
            oParams.SetProp("PurchaseOrder", oPurchaseOrder);
            oParams.SetProp("OrderNumberTemplate", sOrderNumberTemplate);

            // Handlers may return "NewNumber" or change range, year, division, start number and
            // template before a number is consumed.
            dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "GetOrderNumberParam", "", oParams);
            // Wenn neue Belegnummer gesetzt wurde -> fertig
            if (oParams.GetProp("NewNumber", "").bIsNotNullOrEmpty())
                return oParams.GetProp("NewNumber", "");
            lDivision = oParams.GetProp("Division", 0);
            poOrderType.sNumberRange = oParams.GetProp("NumberRange", "");
            lYear = oParams.GetProp("FiscalYear", 0);
            lNumber = oParams.GetProp("StartNumber", 0);
            sOrderNumberTemplate = oParams.GetProp("OrderNumberTemplate", "");

            // Naechste Nummer
            spNextNumberRange = StoredProc.goCreateSP(oClientInfo, "spwfGetNextNumberRangeNumber");
            // The stored procedure returns the next number for range, year and division through
            // the output parameter lNumber.
            StoredProc.gbAppendParameterString(spNextNumberRange, "sNumberRange", poOrderType.sNumberRange);
            StoredProc.gbAppendParameterLong(spNextNumberRange, "lFiscalYear", lYear);
            StoredProc.gbAppendParameterLong(spNextNumberRange, "lDivision", lDivision);
            StoredProc.gbAppendParameterLong(spNextNumberRange, "lNumber", 0, true);
            StoredProc.gbAppendParameterLong(spNextNumberRange, "lStartNumber", lNumber);
            StoredProc.gbExecuteSP(spNextNumberRange);
            lNumber = StoredProc.gvntGetParameterValue(spNextNumberRange, "lNumber").glCInt();
            StoredProc.gbCloseSP(spNextNumberRange);

            // A third event sees the drawn number; a "NewNumber" here wins even though the drawn
            // number is already used up.
            oParams = new DynamicObject();
            oParams.SetProp("NumberRange", poOrderType.sNumberRange);
            oParams.SetProp("FiscalYear", lYear);
            oParams.SetProp("Division", lDivision);
            oParams.SetProp("Number", lNumber);
            oParams.SetProp("PurchaseOrder", oPurchaseOrder);
            oParams.SetProp("OrderNumberTemplate", sOrderNumberTemplate);
            dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "GetOrderNumber2",
                "", oParams);
            if (oParams.GetProp("NewNumber", "").bIsNotNullOrEmpty())
                return oParams.GetProp("NewNumber", "");
            lDivision = oParams.GetProp("Division", 0);
            sOrderNumberTemplate = oParams.GetProp("OrderNumberTemplate", "");
            
            // Belegnummer erzeugen
            if (!DataTypeFunctions.IsDBNull(rsNumberRange.get_Fields("NumberInitials").Value)) sInitials = rsNumberRange.get_Fields("NumberInitials").sValue + sDelimiter;

            // Without a template the division is added to the initials: DigitsDivision −1 leaves
            // it out, 0 writes it plain, n pads it to n digits. Example: "PO" with "-" and
            // division 3 padded to 2 gives "PO-03-".
            if (lDivision != 0 && sOrderNumberTemplate.bIsNullOrEmpty())
            {
                switch (rsNumberRange["DigitsDivision"].lValue)
                {
                    case -1:
                        break;
                    case 0:
                        sInitials += lDivision.ToString() + sDelimiter;
                        break;
                    default:
                        sWork = new string('0', rsNumberRange["DigitsDivision"].lValue);
                        sInitials += StringFunctions.Format(lDivision, sWork) + sDelimiter;
                        break;
                }
            }
            else if (sOrderNumberTemplate.bIsNotNullOrEmpty())
            {
                // With a template, $3 takes the order's DivisionNr, zero-padded only when
                // DigitsDivision is positive.
                switch (rsNumberRange["DigitsDivision"].lValue)
                {
                    case -1:
                        sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$3", oPurchaseOrder.oMember.GetProp("DivisionNr", 0));
                        break;
                    case 0:
                        sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$3", oPurchaseOrder.oMember.GetProp("DivisionNr", 0));
                        break;
                    default:
                        sWork = new string('0', rsNumberRange["DigitsDivision"].lValue);
                        sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$3", StringFunctions.Format(oPurchaseOrder.oMember.GetProp("DivisionNr", decimal.Zero), sWork));
                        break;
                }
            }

            // DigitsYear 1 to 3 keeps that many trailing digits of the year and anything else
            // writes four; year 2024 with 2 digits gives "24".
            sWork = "";
            switch (rsNumberRange.get_Fields("DigitsYear").lValue)
            {
                case 1:
                    sWork = (lYear % 10).ToString("0");
                    break;
                case 2:
                    sWork = (lYear % 100).ToString("00");
                    break;
                case 3:
                    sWork = (lYear % 1000).ToString("000");
                    break;
                default:
                    sWork = lYear.ToString("0000");
                    break;
            }
            sInitials += sWork + sDelimiter;

            // The number is zero-padded to DigitsNumber; continuing the example, 57 with 5 digits
            // ends "PO-03-24-00057".
            sWork2 = new string('0', rsNumberRange.get_Fields("DigitsNumber").lValue);
            sInitials += StringFunctions.Format(lNumber, sWork2);

            // Notation mit $..
            if (sOrderNumberTemplate.bIsNotNullOrEmpty())
            {
                // $4 becomes the order division's DivisionInitials from tdDivisions.
                if (StringFunctions.InStr(-1, sOrderNumberTemplate, "$4", true) > 0)
                {
                    string sDiv = DataMethods.gsGetDBValue(oClientInfo, "DivisionInitials", "tdDivisions", "DivisionID=" + oPurchaseOrder.oMember.GetProp("DivisionNr", 0).ToString());
                    sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$4", sDiv);
                }

                // When the template has no year ($2), numbers would repeat across fiscal years.
                // Unless OrderNumberNoLastYear is set, the highest number of other years is read,
                // and if it is at least the drawn number, the drawn number becomes that maximum +
                // 1 and this year's counter row is updated.
                if (StringFunctions.InStr(-1, sOrderNumberTemplate, "$2", true) > 0)
                    sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$2", sWork);
                else
                    if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderNumberNoLastYear", false, 0, 0))
                {
                    lWork = DataMethods.glGetDBValue(oClientInfo, "MAX(OrderNumber)", "tdOrderNumberRangeNumbers",
                        "NumberRange=" + poOrderType.sNumberRange.gs2Sql() +
                        " AND FiscalYear<>" + lYear.ToString() +
                        " AND DivisionNr=" + lDivision.ToString());
                    if (lWork >= lNumber)
                    {
                        lNumber = lWork + 1;
                        DataMethods2.glDBUpdate(oClientInfo, "tdOrderNumberRangeNumbers", "OrderNumber=" + lNumber.ToString(),
                            "NumberRange=" + poOrderType.sNumberRange.gs2Sql() + " AND FiscalYear=" + lYear.ToString() +
                            " AND DivisionNr=" + lDivision.ToString());
                    }
                }

                // $1 is replaced last, with the padded and possibly raised number.
                sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$1", StringFunctions.Format(lNumber, sWork2));
                return sOrderNumberTemplate;

            }

            // Without a template, initials, division, year and number joined by delimiters form
            // the result.
            return sInitials;
        }

        /// <summary>
        /// Formats a given number for a range without drawing one; lYear and lDivision −1 take the
        /// client's current values. Returns "" for an unknown range.
        /// </summary>
        public static string gsFormatOrderNumber(ClientInfo oClientInfo, string sNumberRange, int lNumber, int lYear = -1, int lDivision = -1)
        {
            Recordset rsNumberRange;
            string sWork, sInitials = "", sDelimiter = "";
            string sOrderNumberTemplate;

            rsNumberRange = DataMethods.grsGetDBRecordset(oClientInfo, "*",
                "tdOrderNumberRanges",
                "NumberRange=" + sNumberRange.gs2Sql());
            if (rsNumberRange.EOF) return "";

            sOrderNumberTemplate = rsNumberRange["OrderNumberTemplate"].sValue;

            if (sOrderNumberTemplate.bIsNotNullOrEmpty())
            {
                // With a template, a division of 0 or below uses the client's division; without
                // one, the division only appears if IncludeDivision is set.
                if (lDivision <= 0) lDivision = oClientInfo.oClientProperties.lDivisionNr;
            }
            else
            if (rsNumberRange.get_Fields("IncludeDivision").bValue)
            {
                if (lDivision == -1 || lDivision == 0)
                    lDivision = oClientInfo.oClientProperties.lDivisionNr;
            }
            else
                lDivision = 0;

            if (!DataTypeFunctions.IsDBNull(rsNumberRange.get_Fields("DelimiterChar").Value))
                sDelimiter = rsNumberRange.get_Fields("DelimiterChar").sValue;

            // Only −1 means "current year"; other values are used as given.
            if(lYear == -1) 
                lYear = oClientInfo.oClientProperties.lCurrentPeriod / 1000;

            if (!DataTypeFunctions.IsDBNull(rsNumberRange.get_Fields("NumberInitials").Value)) 
                sInitials = rsNumberRange.get_Fields("NumberInitials").sValue + sDelimiter;

            // Division part without a template uses the same DigitsDivision rules as
            // gsGetOrderNumber; with a template, $3 receives lDivision.
            if (lDivision != 0 && sOrderNumberTemplate.bIsNullOrEmpty())
            {
                switch (rsNumberRange["DigitsDivision"].lValue)
                {
                    case -1:
                        break;
                    case 0:
                        sInitials += lDivision.ToString() + sDelimiter;
                        break;
                    default:
                        sWork = new string('0', rsNumberRange["DigitsDivision"].lValue);
                        sInitials += StringFunctions.Format(lDivision, sWork) + sDelimiter;
                        break;
                }
            }
            else if (sOrderNumberTemplate.bIsNotNullOrEmpty())
            {
                switch (rsNumberRange["DigitsDivision"].lValue)
                {
                    case -1:
                        sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$3", lDivision);
                        break;
                    case 0:
                        sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$3", lDivision);
                        break;
                    default:
                        sWork = new string('0', rsNumberRange["DigitsDivision"].lValue);
                        sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$3", lDivision);
                        break;
                }
            }

            sWork = "";
            switch (rsNumberRange.get_Fields("DigitsYear").lValue)
            {
                case 1:
                    sWork = (lYear % 10).ToString("0");
                    break;
                case 2:
                    sWork = (lYear % 100).ToString("00");
                    break;
                case 3:
                    sWork = (lYear % 1000).ToString("000");
                    break;
                default:
                    sWork = lYear.ToString("0000");
                    break;
            }
            sInitials += sWork + sDelimiter;

            // $2, then $1 and $4 are filled into the template; no counter is adjusted here.
            if (sOrderNumberTemplate.bIsNotNullOrEmpty()) 
                sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$2", sWork);

            var sWork2 = new string('0', rsNumberRange.get_Fields("DigitsNumber").lValue);
            sInitials += StringFunctions.Format(lNumber, sWork2);

            if (sOrderNumberTemplate.bIsNotNullOrEmpty())
            {
                sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$1", StringFunctions.Format(lNumber, sWork2));

                if (StringFunctions.InStr(-1, sOrderNumberTemplate, "$4", true) > 0)
                {
                    string sDiv = DataMethods.gsGetDBValue(oClientInfo, "DivisionInitials", "tdDivisions", "DivisionID=" + lDivision.ToString());
                    sOrderNumberTemplate = sOrderNumberTemplate.gsReplace("$4", sDiv);
                }
            }

            if (sOrderNumberTemplate.bIsNotNullOrEmpty())
                return sOrderNumberTemplate;
            else
                return sInitials;
        }

        /// <summary>
        /// Classifies a source order through the ref flags: offer by type, completed from the
        /// stored Completed column, reversing when the type's StateOutput is negative. lOrderType
        /// always receives the stored type. If the type cannot be initialised, the other flags keep
        /// their previous values.
        /// </summary>
        private static void mCheckOrder(ClientInfo oClientInfo, int lOrderID, ref bool bOffer, ref bool bComplete, ref bool bReverse, ref int lOrderType, PurchaseOrder oPurchaseOrder)
        {
            PurchaseOrderType poOrderType = new PurchaseOrderType();

            lOrderType = DataMethods.glGetDBValue(oClientInfo, "OrderType", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString());
            if (!poOrderType.gbInit(oClientInfo, lOrderType)) return;

            bOffer = poOrderType.bIsOffer;
            bComplete = DataMethods.glGetDBValue(oClientInfo, "Completed", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString()) != 0;
            bReverse = poOrderType.lStateOutput < 0;

            // Angebote merkwürdigerweise nicht automatisch markiert
            if (bOffer && !bComplete)
                DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "Completed=-1", "OrderID=" + lOrderID.ToString());

            // An offer still open was marked Completed=−1 in the database just before. In memory
            // an offer always counts as open, so its positions pass through the transform
            // unchanged.
            if (bOffer)
            {
                // Angebote sind immer offen
                bComplete = false;
                oPurchaseOrder.oMember.SetProp("Completed", false);
                oPurchaseOrder.oMember.SetProp("OrderCompleted", false);
                oPurchaseOrder.oMember.SetProp("OrderCompleted1", false);
            }
        }

        /// <summary>
        /// Returns the quantity stored for the main position, or 0 when the key is missing or the
        /// lookup throws.
        /// </summary>
        private static decimal mcGetMainPosQuantity(Collection oColMainPos, int lMainPosID)
        {
            try
            {
                return Convert.ToDecimal(oColMainPos["ID_" + lMainPosID.ToString()]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds cQuantity to the running total for the main position, creating the key on first
        /// use.
        /// </summary>
        private static void mSetMainPosQuantity(Collection oColMainPos, int lMainPosID, decimal cQuantity)
        {
            decimal cOldValue = new decimal();
            bool bErr = false;

            try
            {
                cOldValue = Convert.ToDecimal(oColMainPos["ID_" + lMainPosID.ToString()]);
            }
            catch
            {
                bErr = true;
            }

            // A failed lookup means the key is new; otherwise the entry is removed and re-added
            // with the sum, for example 3 + 2 stored as 5.
            if (bErr)
                oColMainPos.Add(cQuantity, "ID_" + lMainPosID.ToString());
            else
            {
                oColMainPos.Remove("ID_" + lMainPosID.ToString());
                oColMainPos.Add(cOldValue + cQuantity, "ID_" + lMainPosID.ToString());
            }
        }
    }
}
