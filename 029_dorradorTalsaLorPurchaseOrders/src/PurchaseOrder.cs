/*
 * Represents one purchase order: header fields live in a dynamic property bag, and positions,
 * taxes and payments live in separate collections that are created on first access. The order can
 * be filled from several sources: from the order tables, from XML stored with the order or with a
 * saved version, or from client defaults for a new order. It can be written back out as XML
 * through sXmlOrder. Every load or init path calls mbClear first, so the collections are rebuilt
 * from empty each time. gbInitOrderType must set OrderType before gbInitTexts runs, because the
 * text lookup reads it back from the property bag. The position-number helpers only read the
 * collections and pass the chosen predecessor number to PurchaseOrderTools.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Purchase.Orders
{
    public class PurchaseOrder
    {
        /// <summary>
        /// Backing store for oMember, created on first use; mbClear empties it in place rather than
        /// replacing it, so the same instance lasts for the object's lifetime.
        /// </summary>
        private DynamicObject moDynamic;

        public DynamicObject oMember
        {
            get
            {
                if (moDynamic == null) moDynamic = new DynamicObject();
                return moDynamic;
            }
        }

        /// <summary>
        /// Builds a tdPurchaseOrder element with one child element per header property, followed by
        /// the XML of each position, tax and payment. Names containing spaces are made
        /// element-safe, so a property "Delivery Date" is written as
        /// &lt;Delivery_Date&gt;…&lt;/Delivery_Date&gt; and is read back by gbInitFromXml under the
        /// underscored name.
        /// </summary>
        public string sXmlOrder
        {
            get
            {
                var oResult = new FastString();

                oResult.bAppend("<tdPurchaseOrder>"+StringFunctions.vbCrLf());
                foreach (DynamicObjectProperty oMemberProp in oMember)
                {
                    var sPropName = (string)oMemberProp.sName;
                    sPropName = StringFunctions.Replace(sPropName," ","_",true);
                    // Header and footer texts may contain markup or line breaks, so they go inside
                    // CDATA as plain strings; every other value goes through gsFormatVariantValue
                    // instead.
                    if (sPropName == "FooterText" || sPropName =="HeaderText")
                        oResult.bAppend("<" + sPropName + "><![CDATA[" + DataTypeFunctions.gsCStr(oMemberProp.vntValue) + "]]></" + sPropName + ">"+StringFunctions.vbCrLf());
                    else
                        oResult.bAppend("<" + sPropName + ">" + PurchaseOrderTools.gsFormatVariantValue(oMemberProp.vntValue) + "</" + sPropName + ">"+StringFunctions.vbCrLf());
                }

                // Positions, taxes and payments follow the header elements; gbInitFromXml finds
                // them by element name, so their order relative to the header does not matter when
                // reading.
                foreach (PurchaseOrderPos oPos in Positions)
                    oResult.bAppend(oPos.sXml()+StringFunctions.vbCrLf());

                foreach (PurchaseOrderTax oTax in Taxes)
                    oResult.bAppend(oTax.sXml()+StringFunctions.vbCrLf());

                foreach (PurchaseOrderPayment oPayment in Payments)
                    oResult.bAppend(oPayment.sXml()+StringFunctions.vbCrLf());

                oResult.bAppend("</tdPurchaseOrder>"+StringFunctions.vbCrLf());

                return oResult.sString;
            }
        }

        
        /// <summary>
        /// Read-only view of the OrderID header property; to change the ID, set it through oMember.
        /// </summary>
        public int lOrderID
        {
            get { return oMember.get_lProp("OrderID"); }
        }

        /// <summary>
        /// Created on first access; mbClear sets it back to null, so the next access after a clear
        /// yields a new empty collection.
        /// </summary>
        private PurchaseOrderPositions moPositions;
        public PurchaseOrderPositions Positions
        {
            get
            {
                if (moPositions == null)
                    moPositions = new PurchaseOrderPositions();
                return moPositions;
            }
        }

        /// <summary>
        /// Same lazy pattern as moPositions: null after mbClear, recreated empty on the next read
        /// of Taxes.
        /// </summary>
        private PurchaseOrderTaxes moTaxes;

        public PurchaseOrderTaxes Taxes
        {
            get
            {
                if (moTaxes == null)
                    moTaxes = new PurchaseOrderTaxes();
                return moTaxes;
            }
        }

        /// <summary>
        /// Same lazy pattern as moPositions: null after mbClear, recreated empty on the next read
        /// of Payments.
        /// </summary>
        private PurchaseOrderPayments moPayments;

        public PurchaseOrderPayments Payments
        {
            get
            {
                if (moPayments == null)
                    moPayments = new PurchaseOrderPayments();
                return moPayments;
            }
        }

        /// <summary>
        /// Passes null options, which the full overload replaces with a default
        /// PurchaseOrderLoadOptions.
        /// </summary>
        public bool gbInitFromXml(ClientInfo oClientInfo, string sXmlOrder, bool bOnlyInfos = false)
        {
            return gbInitFromXml(oClientInfo,sXmlOrder,bOnlyInfos,null);
        }

        /// <summary>
        /// Rebuilds the order from the element layout that sXmlOrder produces. Returns false if the
        /// XML does not parse, with the parser reason logged, or if a position's sub-data fails to
        /// initialise. Positions added before such a failure stay in the collection.
        /// </summary>
        public bool gbInitFromXml(ClientInfo oClientInfo, string sXmlOrder, bool bOnlyInfos, PurchaseOrderLoadOptions oLoadOptions)
        {
            // Clearing happens before parsing, so even a parse failure leaves the object empty
            // rather than holding the previous order.
            mbClear();

            var oXmlDom = new Sys.Xml.XmlDocument();
            if (!oXmlDom.loadXML(sXmlOrder))
            {
                oClientInfo.LogSysEvent(StringFunctions.vbCrLf()
                    + "PurchaseOrder::gbInitFromXml " + oXmlDom.parseError.reason + StringFunctions.vbCrLf());
                return false;
            }

            // Defaults mean every position is loaded, and taxes and payments are included.
            if (oLoadOptions==null)
                oLoadOptions = new PurchaseOrderLoadOptions();


            Sys.Xml.XmlNode oNode;
            // Header Struktur initalisieren
            var oXmlOrderNode = oXmlDom.documentElement;
            // Every direct child of the root except the three collection element names becomes a
            // header property, using the element name as the property name and its text as the
            // value.
            foreach (Sys.Xml.XmlNode oXmlOrderSubNode in oXmlOrderNode.childNodes())
            {
                var sNodeName = oXmlOrderSubNode.nodeName;
                if (sNodeName!="tdPurchaseOrderPos"
                        && sNodeName!="tdPurchaseOrderTaxes"
                        && sNodeName!="tdPurchaseOrderPayments")
                {
                    oMember.set_Prop(sNodeName, oXmlOrderSubNode.text);
                }
            }


            foreach (Sys.Xml.XmlNode oXmlPosNode in oXmlOrderNode.selectNodes("tdPurchaseOrderPos"))
            {
                var bSkip = false;
                var oOrderPos = new PurchaseOrderPos();

                foreach (Sys.Xml.XmlNode oPosSubNode in oXmlPosNode.childNodes())
                {
                    var sNodeName = oPosSubNode.nodeName;
                    // With bOnlyOnePos, a position whose OrderPosID child (name compared
                    // case-insensitively) differs from lOrderPosID is dropped. For example, with
                    // lOrderPosID 7, a position containing <OrderPosID>5</OrderPosID> is skipped.
                    // Properties read before that child are discarded with the object. A position
                    // with no OrderPosID element is never skipped.
                    if (oLoadOptions.bOnlyOnePos
                        && StringFunctions.LCase(sNodeName) =="orderposid" 
                        && DataTypeFunctions.glCInt(oPosSubNode.text)!=oLoadOptions.lOrderPosID)
                    {
                        bSkip = true;
                        break;
                    }
                    else
                    {
                        // Referenzen und Varianten werden extra behandelt:
                        if (sNodeName != "tdPurchaseOrderPosReferences"
                            && sNodeName != "tdPurchaseOrderPosVariants")
                            oOrderPos.oMember.set_Prop(sNodeName, oPosSubNode.text);
                    }
                }

                if (bSkip)
                    continue;

                // Hier Referenzen und Varianten holen:
                foreach (Sys.Xml.XmlNode oPosRefNode in oXmlPosNode.selectNodes("tdPurchaseOrderPosReferences"))
                {
                    // Each references element becomes one PurchaseOrderPosRef; a missing
                    // ReferenceID or ReferenceType element leaves that field at its default.
                    var oPosRef = new PurchaseOrderPosRef();

                    oNode = oPosRefNode.selectSingleNode("ReferenceID");
                    if (oNode!=null)
                        oPosRef.lReferenceID = DataTypeFunctions.glCInt(oNode.text);

                    oNode = oPosRefNode.selectSingleNode("ReferenceType");
                    if (oNode != null)
                        oPosRef.lReferenceType = DataTypeFunctions.glCInt(oNode.text);

                    oOrderPos.PosReferences.Add(oPosRef);
                }

                // Variants and any further sub-data are read by the position itself; a failure
                // here stops the whole load with false.
                if (!oOrderPos.gbInitSubFromXML(oClientInfo, oXmlPosNode,bOnlyInfos,oLoadOptions))
                    return false;

                // A position is added only after its references and sub-data are in place.
                Positions.bAdd(oOrderPos);

            }

            // Tax elements are read field by field; missing TaxKey, TaxRate, TaxBase or TaxValue
            // elements leave the default, and the amounts are converted with gcCCur.
            if (!oLoadOptions.bNoTaxes)
            {
                foreach (Sys.Xml.XmlNode oXmlTaxNode in oXmlOrderNode.selectNodes("tdPurchaseOrderTaxes"))
                {
                    var oTax = new PurchaseOrderTax();
                    oNode = oXmlTaxNode.selectSingleNode("TaxKey");
                    if (oNode != null)
                        oTax.lTaxKey = DataTypeFunctions.glCInt(oNode.text);
                    oNode = oXmlTaxNode.selectSingleNode("TaxRate");
                    if (oNode != null)
                        oTax.cTaxRate = DataTypeFunctions.gcCCur(oNode.text);
                    oNode = oXmlTaxNode.selectSingleNode("TaxBase");
                    if (oNode != null)
                        oTax.cTaxBase = DataTypeFunctions.gcCCur(oNode.text);
                    oNode = oXmlTaxNode.selectSingleNode("TaxValue");
                    if (oNode != null)
                        oTax.cTaxValue = DataTypeFunctions.gcCCur(oNode.text);

                    Taxes.bAdd(oTax, 0);
                }
            }

            // Payments copy every child element into the payment's property bag, the same way
            // header elements are copied.
            if (!oLoadOptions.bNoPayments)
            {
                foreach (Sys.Xml.XmlNode oXmlPaymentNode in oXmlOrderNode.selectNodes("tdPurchaseOrderPayments"))
                {
                    var oPayment = new PurchaseOrderPayment();
                    foreach (Sys.Xml.XmlNode oPaySubNode in oXmlPaymentNode.childNodes())
                        oPayment.oMember.set_Prop(oPaySubNode.nodeName, oPaySubNode.text);

                    Payments.bAdd(oPayment);
                }
            }
            // Succeeds even when the XML has no positions, taxes or payments.
            return true;
        }

        /// <summary>
        /// Starts an empty order dated with the client's booking date for both OrderDate and
        /// BookingDate, plus the current period and language. Order type and texts are not set
        /// here; gbInitOrderType adds them.
        /// </summary>
        public bool gbNew(ClientInfo oClientInfo)
        {
            mbClear();
            oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
            oMember.set_Prop("BookingDate", oClientInfo.oClientProperties.dtBookingDate);
            oMember.set_Prop("BookingPeriod", oClientInfo.oClientProperties.lCurrentPeriod);
            oMember.set_Prop("Language", oClientInfo.oClientProperties.sCurrentLanguage);
            return true;
        }


        /// <summary>
        /// Passes null options; gbLoad stores no options object and uses defaults for the table
        /// reads.
        /// </summary>
        public bool gbLoad(ClientInfo oClientInfo, int lOrderID, bool bOnlyInfos = false)
        {
            return gbLoad(oClientInfo,lOrderID,bOnlyInfos,null);
        }

        /// <summary>
        /// Loads order lOrderID. It raises the before-load event, reads the header row, and then
        /// takes one of two paths: the XML stored in TmpXmlOrder, or the header, address,
        /// attribute, position, tax and payment tables. After either path it renumbers positions,
        /// keeps the original division, optionally strips identities for reuse, and raises the
        /// after-load event. Returns false on a veto, a missing row or a failed sub-load.
        /// </summary>
        public bool gbLoad(ClientInfo oClientInfo, int lOrderID, bool bOnlyInfos, PurchaseOrderLoadOptions oLoadOptions)
        {
            try
            {
                mbClear();

                string sErrorText = "";
                // A before-event handler can veto the load; its text is recorded as an error. The
                // same sErrorText variable is passed on to the after-event later.
                if (!Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "Load", Convert.ToString(lOrderID), this, ref sErrorText))
                {
                    oClientInfo.oErrors.bAdd(0, sErrorText, "", wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                var rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrders",
                    string.Format("OrderID={0:G}", lOrderID), "");

                // No header row means no such order: returns false without adding an error,
                // leaving the object cleared.
                if (rsOrder.EOF)
                    return false;

                // Dies heißt dass die Options jetzt auch im Business Object enthalten sind.
                // Dateien, die nicht geladen werden enhalten NULL.
                if (oLoadOptions != null)
                    oMember.set_Prop("LoadOptionsObject", oLoadOptions);

                // Wenn der Auftrag als XML gespeichert ist:
                if (!DataTypeFunctions.IsDBNull(rsOrder.get_Fields("TmpXmlOrder").Value))
                {
                    // When TmpXmlOrder holds a value, the whole order comes from that XML, and the
                    // other header columns and the child tables are not read.
                    if (!gbInitFromXml(oClientInfo,rsOrder.get_Fields("TmpXmlOrder").sValue, bOnlyInfos,oLoadOptions))
                        return false;
                }
                else
                {
                    // Table path: every column of the header row becomes a header property.
                    if (!DynamicObjectTools.gbInit(oMember, rsOrder))
                        return false;

                    // Defaults are needed here because the table path reads the option flags
                    // directly; the XML path creates its own.
                    if (oLoadOptions==null)
                        oLoadOptions = new PurchaseOrderLoadOptions();

                    // Copies every non-null column of the address row except OrderID into the
                    // header properties, overriding header values with the same name. Only the
                    // current (first) row is read.
                    if (!oLoadOptions.bNoAdditionalAddresses)
                    {
                        rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderAddresses",
                            "OrderID=" + lOrderID);
                        if (!rsOrder.EOF)
                        {
                            foreach (Field oField in rsOrder.Fields)
                            {
                                if (oField.Name!="OrderID" && !DataTypeFunctions.IsDBNull(oField.Value))
                                    oMember.set_Prop(oField.Name, oField.Value);
                            }
                        }
                    }

                    if (!oLoadOptions.bNoAttributes)
                    {
                        // Attribute columns are matched by a lower-cased "attr_" prefix and
                        // renamed. For example, column "Attr_Color" becomes "attr_color", then
                        // "color", and is stored as "Attribute_color". Null values are copied as
                        // they are.
                        rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues",
                            string.Format("EntityID=4000 AND RecordID={0:G}", lOrderID), "");

                        if (!rsOrder.EOF)
                        {
                            foreach (Field oField in rsOrder.Fields)
                            {
                                string sFName = StringFunctions.LCase(oField.Name);
                                if (StringFunctions.Left(sFName, 5) == "attr_")
                                {
                                    sFName = StringFunctions.Mid(sFName, 6);
                                    oMember.set_Prop("Attribute_" + sFName, oField.Value);
                                }
                            }
                        }
                    }

                    // With bOnlyOnePos, the position query is narrowed to the single requested
                    // OrderPosID.
                    string sSQL = "OrderID=" + lOrderID;

                    if (oLoadOptions.bOnlyOnePos)
                        sSQL = sSQL.gsClauseAnd("OrderPosID=" + oLoadOptions.lOrderPosID);

                    // Positionen laden
                    rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPos", sSQL, "", "PosIndex");

                    // Each position row becomes a PurchaseOrderPos, gets its references from
                    // tdPurchaseOrderPosReferences keyed by that row's OrderPosID, then loads its
                    // own sub-data; any failed init returns false.
                    while (!rsOrder.EOF)
                    {
                        var oOrderPos = new PurchaseOrderPos();
                        if (!DynamicObjectTools.gbInit(oOrderPos.oMember, rsOrder))
                            return false;

                        // Position-Referenzen holen
                        var rsRef = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPosReferences",
                            "OrderPosID=" + rsOrder.get_Fields("OrderPosID").lValue);

                        while (!rsRef.EOF)
                        {
                            var oPosRef = new PurchaseOrderPosRef();
                            oPosRef.lReferenceID = rsRef.get_Fields("ReferenceID").lValue;
                            oPosRef.lReferenceType = rsRef.get_Fields("ReferenceType").lValue;
                            oOrderPos.PosReferences.Add(oPosRef,"");
                            rsRef.MoveNext();
                        }
                        rsRef.Close();
                        // The position's own sub-data loads after its references are attached; a
                        // failure aborts the whole order load.
                        if (!oOrderPos.gbLoadSub(oClientInfo, bOnlyInfos, oLoadOptions))
                            return false;

                        Positions.bAdd(oOrderPos);

                        rsOrder.MoveNext();
                    }

                    // Each tax row maps its four columns onto a PurchaseOrderTax in the order the
                    // rows are returned.
                    if (!oLoadOptions.bNoTaxes)
                    {
                        // Steuersätze holen:
                        rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderTaxes", "OrderID=" + lOrderID);

                        while (!rsOrder.EOF)
                        {
                            var oTax = new PurchaseOrderTax();
                            oTax.lTaxKey = rsOrder.get_Fields("TaxKey").lValue;
                            oTax.cTaxBase = rsOrder.get_Fields("TaxBase").cValue;
                            oTax.cTaxRate = rsOrder.get_Fields("TaxRate").cValue;
                            oTax.cTaxValue = rsOrder.get_Fields("TaxValue").cValue;

                            Taxes.bAdd(oTax, 0);
                            rsOrder.MoveNext();
                        }
                    }

                    // Payment rows go through the same column-to-property init as the header.
                    if (!oLoadOptions.bNoPayments)
                    {
                        // Ratenzahlungen holen:
                        rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPayments", "OrderID=" + lOrderID);

                        while (!rsOrder.EOF)
                        {
                            var oPayment = new PurchaseOrderPayment();

                            if (!DynamicObjectTools.gbInit(oPayment.oMember, rsOrder))
                                return false;

                            Payments.bAdd(oPayment);

                            rsOrder.MoveNext();
                        }
                    }
                }

                // PosIndex neu neu durchnummerieren
                int lLen = Positions.lCount() - 1;
                // Makes PosIndex consecutive from 0 in collection order for both load paths. For
                // example, stored values 3, 7 and 9 become 0, 1 and 2.
                for (int lCounter = 0; lCounter <= lLen; lCounter++)
                {
                    Positions[lCounter].oMember.set_Prop("PosIndex", lCounter);
                }

                // Alte Mandantennummer merken
                oMember.set_Prop("TmpOld_DivisionNr", oMember.get_lProp("DivisionNr"));

                // AB ZUM ERFASSEN:
                if (bOnlyInfos)
                {
                    // With bOnlyInfos the loaded order becomes a template for a new one: its ID,
                    // number, state, division and ERP, stock and journal links are reset.
                    // TmpOld_DivisionNr, written just above before this reset, still holds the
                    // source division.
                    oMember.set_Prop("DivisionNr", 0);
                    oMember.set_Prop("OrderID", 0);
                    oMember.set_Prop("OrderNumber", "");
                    oMember.set_Prop("OrderState", 0);
                    oMember.set_Prop("Completed", 0);
                    oMember.set_Prop("PurchaseOrderERPID", 0);
                    oMember.set_Prop("StockSessionID", 0);
                    oMember.set_Prop("InvoiceJournal", 0);

                    // Each position drops its identity but keeps ReferencePosID pointing at its
                    // source position. OrderPosID must be read before it is zeroed on the next
                    // line.
                    foreach (PurchaseOrderPos oOrderPos in Positions)
                    {
                        oOrderPos.oMember.set_Prop("OrderID", 0);
                        oOrderPos.oMember.set_Prop("ReferencePosID", oOrderPos.oMember.get_lProp("OrderPosID"));
                        oOrderPos.oMember.set_Prop("OrderPosID", 0);
                        oOrderPos.oMember.set_Prop("MainPosQuantity", 0);
                        oOrderPos.oMember.set_Prop("StockPosID", 0);
                    }
                }

                // The after-event can still fail the load once all data is filled in; the object
                // is not cleared in that case.
                if (!Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "Load", Convert.ToString(lOrderID), this, ref sErrorText))
                {
                    oClientInfo.oErrors.bAdd(0, sErrorText, "", wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so callers see an exception here rather
                // than a false result.
                oClientInfo.LogSysEvent("Error in gbLoad: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Version 0 means the current order through gbLoad; any other version is rebuilt from the
        /// OrderXML column of the version row, looked up by VersionID only. An empty result returns
        /// false with the object cleared. Unlike gbLoad, no before or after events are raised on
        /// this path.
        /// </summary>
        public bool gbLoadVersion(ClientInfo oClientInfo, int lOrderID, int lVersionID, bool bOnlyInfos)
        {
            if (lVersionID == 0)
                return gbLoad(oClientInfo, lOrderID, bOnlyInfos);

            mbClear();

            string sXMLOrder = DataMethods.gsGetDBValue(oClientInfo, "OrderXML", "tdPurchaseOrderVersions","VersionID=" + lVersionID);
            if (sXMLOrder.bIsNullOrEmpty())
                return false;

            return gbInitFromXml(oClientInfo, sXMLOrder,bOnlyInfos);
        }


        /// <summary>
        /// Default overload also resolves header and footer texts for the type.
        /// </summary>
        public bool gbInitOrderType(ClientInfo oClientInfo, int lOrderType)
        {
            return gbInitOrderType(oClientInfo,lOrderType,true);
        }

        /// <summary>
        /// Copies the order type's initials, description, and delivery-date flag into the header.
        /// TypePrintDesc is used when it is not null, otherwise TypeDesc. Returns true even when
        /// the type row is missing, in which case nothing is changed.
        /// </summary>
        public bool gbInitOrderType(ClientInfo oClientInfo, int lOrderType, bool bInitTexts)
        {
            string sOrderTypeDesc;
            var rsOrderType = DataMethods.grsGetDBRecordset(oClientInfo, "TypeInitials,TypeDesc,TypePrintDesc,ShowDeliveryDate,IsOffer,StateOutput", "tdPurchaseOrderTypes", "OrderType=" + lOrderType);
            if (!rsOrderType.EOF)
            {
                if (DataTypeFunctions.IsDBNull(rsOrderType.get_Fields("TypePrintDesc").Value))
                    sOrderTypeDesc = rsOrderType.get_Fields("TypeDesc").sValue;
                else
                    sOrderTypeDesc = rsOrderType.get_Fields("TypePrintDesc").sValue;

                oMember.set_Prop("OrderType", lOrderType);
                oMember.set_Prop("OrderTypeInitials", rsOrderType.get_Fields("TypeInitials").Value);
                oMember.set_Prop("OrderTypeDesc", sOrderTypeDesc);
                oMember.set_Prop("ShowDeliveryDate", rsOrderType.get_Fields("ShowDeliveryDate").bValue);

                // Must run after OrderType is set above, because gbInitTexts builds its queries
                // from the OrderType property.
                if (bInitTexts)
                    gbInitTexts(oClientInfo);

                // KW anzeigen, wenn es ein Angebot ist
                if (rsOrderType.get_Item("IsOffer").bValue || rsOrderType.get_Item("StateOutput").lValue == 1)
                {
                    // ShowDeliveryWeek is only ever switched on here, for offers or StateOutput 1
                    // when the general property allows it. It is never reset to false, so an
                    // earlier true value stays.
                    if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrdersShowCalendarWeek", false, 0,0))
                        oMember.set_Prop("ShowDeliveryWeek", true);
                }
            }
            rsOrderType.Close();
            rsOrderType = null;
            return true;
        }

        /// <Beschreibung>
        /// Holt Vorgaben für Text (Kopf/Fuß) ausgehend von Auftragsart und Sprache
        /// </Beschreibung>
        public bool gbInitTexts(ClientInfo oClientInfo)
        {
            return gbInitTexts(oClientInfo, false);
        }

        /// <summary>
        /// Resolves HeaderText and FooterText independently through a fallback chain. It tries
        /// supplier-specific texts first (only when SupplierID is nonzero), then the defaults for
        /// the order's division, then the defaults for division 0. For each default it prefers the
        /// text in the order's language and falls back to the base text. For example, if a supplier
        /// has a header but no footer, the header comes from the supplier and the footer from the
        /// division defaults.
        /// </summary>
        public bool gbInitTexts(ClientInfo oClientInfo, bool bKeepEmpty)
        {
            string sSQLOrderTypKey;
            int lTextID;
            string sTxt = "";
            string sTAbbr;
            bool bFoundHeader = false;
            bool bFoundFooter = false;

            // hier nachsehen, ob es für den Lieferanten Standards gibt
            if (oMember.get_lProp("SupplierID") != 0)
            {
                // Selektionsprädikat erstellen
                sSQLOrderTypKey = "OrderType=" + oMember.get_lProp("OrderType") + " AND SupplierID=" + oMember.get_lProp("SupplierID");

                // Auftragskopf
                sTxt = DataMethods.gsGetDBValue(oClientInfo, "HeaderText", "tdSupplierOrderTexts", sSQLOrderTypKey);
                // The supplier result is written even when empty; a later step overwrites it if
                // the supplier had no header.
                oMember.set_Prop("HeaderText", sTxt);
                if (sTxt.bIsNotNullOrEmpty())
                    bFoundHeader = true;

                // Fuß
                sTxt = DataMethods.gsGetDBValue(oClientInfo, "FooterText", "tdSupplierOrderTexts", sSQLOrderTypKey);
                oMember.set_Prop("FooterText", sTxt);
                if (sTxt.bIsNotNullOrEmpty())
                    bFoundFooter = true;

                sTxt = "";
            }

            // Selektionsprädikat erstellen (mit Mandant)
            int lDivisionNr = oMember.get_lProp("DivisionNr");
            // An order without a division uses the client's current division for the first default
            // lookup.
            if (lDivisionNr == 0)
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

            sTAbbr = oMember.get_sProp("Language");
            sSQLOrderTypKey = "OrderType=" + oMember.get_lProp("OrderType") + " AND IsSales=0 AND DivisionNr=" + lDivisionNr;

            // A found TextID counts as a hit even if both text lookups return empty, which skips
            // the division-0 step and leaves HeaderText empty. If nothing is found, HeaderText is
            // set to the empty string.
            if (!bFoundHeader)
            {
                // Auftragskopf
                lTextID = DataMethods.glGetDBValue(oClientInfo, "HeaderText", "tdOrderTextDefaults", sSQLOrderTypKey);
                if (lTextID != 0)
                {
                    sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTextLanguages", "TextID=" + lTextID + " AND Language=" + sTAbbr.gs2Sql());
                    if (sTxt.bIsNullOrEmpty())
                        sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTexts", "TextID=" + lTextID);

                    bFoundHeader = true;
                }
                oMember.set_Prop("HeaderText", sTxt);
                sTxt = "";
            }

            // Second header step: company-wide defaults stored under DivisionNr 0, tried only when
            // neither the supplier nor the division gave a header.
            sSQLOrderTypKey = "OrderType=" + oMember.get_lProp("OrderType") + " AND IsSales=0 AND DivisionNr=0";
            if (!bFoundHeader)
            {
                // Auftragskopf
                // Selektionsprädikat erstellen (ohne Mandant)
                lTextID = DataMethods.glGetDBValue(oClientInfo, "HeaderText", "tdOrderTextDefaults", sSQLOrderTypKey);
                if (lTextID != 0)
                {
                    sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTextLanguages", "TextID=" + lTextID + " AND Language=" + sTAbbr.gs2Sql());
                    if (sTxt.bIsNullOrEmpty())
                        sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTexts", "TextID=" + lTextID);
                    bFoundHeader = true;
                }
                oMember.set_Prop("HeaderText", sTxt);
                sTxt = "";
            }



            // Selektionsprädikat erstellen (mit Mandant)
            sSQLOrderTypKey = "OrderType=" + oMember.get_lProp("OrderType") + " AND IsSales=0 AND DivisionNr=" + lDivisionNr;

            // Footer follows the same division-then-company order as the header, using the
            // FooterText column of the defaults.
            if (!bFoundFooter)
            {
                // Fuß
                lTextID = DataMethods.glGetDBValue(oClientInfo, "FooterText", "tdOrderTextDefaults", sSQLOrderTypKey);
                if (lTextID != 0)
                {
                    sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTextLanguages", "TextID=" + lTextID + " AND Language=" + sTAbbr.gs2Sql());
                    if (sTxt.bIsNullOrEmpty())
                        sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTexts", "TextID=" + lTextID);
                    bFoundFooter = true;
                }
                oMember.set_Prop("FooterText", sTxt);
            }

            // Selektionsprädikat erstellen (ohne Mandant)
            sSQLOrderTypKey = "OrderType=" + oMember.get_lProp("OrderType") + " AND IsSales=0 AND DivisionNr=0";

            if (!bFoundFooter)
            {
                lTextID = DataMethods.glGetDBValue(oClientInfo, "FooterText", "tdOrderTextDefaults", sSQLOrderTypKey);
                if (lTextID != 0)
                {
                    sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTextLanguages", "TextID=" + lTextID + " AND Language=" + sTAbbr.gs2Sql());
                    if (sTxt.bIsNullOrEmpty())
                        sTxt = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTexts", "TextID=" + lTextID);
                    bFoundFooter = true;
                }
                oMember.set_Prop("FooterText",  sTxt);
            }


            // A stored "[Leer]" or "[Empty]" counts as a found text, so it stops the fallback
            // chain above. Here it is blanked to an empty string unless bKeepEmpty asks to keep
            // the marker.
            if (!bKeepEmpty)
            {
                if (oMember.get_sProp("HeaderText") == "[Leer]" || oMember.get_sProp("HeaderText") == "[Empty]")
                    oMember.set_Prop("HeaderText","");
                if (oMember.get_sProp("FooterText") == "[Leer]" || oMember.get_sProp("FooterText") == "[Empty]")
                    oMember.set_Prop("FooterText","");
            }

            // Always returns true; missing texts just leave empty properties.
            return true;
        }

        public string gsGetNextPositionNumber(){
            return gsGetNextPositionNumber(null);
        }

        /// <summary>
        /// Takes the PosNumber of the last non-deleted, non-internal product or manual position
        /// with a nonempty number and hands it to PurchaseOrderTools. If no position qualifies, it
        /// passes an empty string. oClientInfo may be null, as the parameterless overload shows.
        /// </summary>
        public string gsGetNextPositionNumber(ClientInfo oClientInfo)
        {
            string sOldPosNumber = "";
            foreach (PurchaseOrderPos oPosTemp in Positions)
            {

                if (oPosTemp.oMember.get_lProp("PosDeleted") == 0 && !oPosTemp.oMember.get_bProp("IsInternalPos"))
                {
                    int lPosType = oPosTemp.oMember.get_lProp("PosType");
                    var sPosNumber = oPosTemp.oMember.get_sProp("PosNumber");
                    // Aus den Specials die die Positionsnummer inkrementieren einen Schritt mit umsetzen
                    if ((lPosType == (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct
                        || lPosType == (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeManual)
                        && sPosNumber.bIsNotNullOrEmpty())
                    {
                        sOldPosNumber = sPosNumber;
                    }
                }
            }

            return PurchaseOrderTools.gsGetNextPositionNumber(oClientInfo, sOldPosNumber);
        }

        public string gsGetNextPositionNumberPos(PurchaseOrderPos oInitialPos)
        {
            return gsGetNextPositionNumberPos(null, oInitialPos);
        }

        /// <summary>
        /// Computes the number for a position relative to oInitialPos. The initial position is
        /// located by OrderPosID, searching from the end; if it is not found, lPos stays at the
        /// count, so the search covers every position.
        /// </summary>
        public string gsGetNextPositionNumberPos(ClientInfo oClienInfo,PurchaseOrderPos oInitialPos)
        {
            if (oInitialPos == null)
            {
                return gsGetNextPositionNumber(oClienInfo);
            }

            int lPosType;
  
            int lPos = Positions.lCount();

            for(int lCounter = lPos-1; lCounter >=0; lCounter+=-1){
                if (Positions[lCounter].oMember.get_lProp("OrderPosID")==oInitialPos.oMember.get_lProp("OrderPosID")){
                    lPos = lCounter;
                    break;
                }
            }

            // For a sum position with DiscountType 0, walks backwards keeping a nesting depth:
            // each earlier such sum decrements it, and a group title at depth 0 supplies the
            // number. For example, with [group "1", group "2", sum, initial sum], the walk goes
            // sum (−1), group "2" (back to 0), group "1", and returns "1".
            int lDiscountDepthCounter = 0;
            // Wenn eine Rabattposition in der Mitte der Aufträge auftaucht 
            if (oInitialPos.oMember.get_lProp("PosType")==(int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum && oInitialPos.oMember.get_lProp("DiscountType")==0){
                for(int lCounter = lPos -1; lCounter>=0; lCounter+=-1) {
                    var oPosTemp = Positions[lCounter];
                    if (oPosTemp.oMember.get_lProp("PosDeleted")==0){
                        // zähle Rabatt Zähler runter
                        if (oPosTemp.oMember.get_lProp("PosType")==(int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum && oPosTemp.oMember.get_lProp("DiscountType")==0) {
                          lDiscountDepthCounter--;
                        // zähle Rabatt Zähler hoch und setze ihn auf die nächste Rabatt Position zurück
                        }else if (oPosTemp.oMember.get_lProp("PosType")==(int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeGrouptitle){
                            if (lDiscountDepthCounter==0){
                              // Rabattposition gefunden
                              return oPosTemp.oMember.get_sProp("PosNumber");
                            }else{
                              lDiscountDepthCounter++;
                            }
                        }
                    }
                }
            }
            
            // Otherwise the nearest earlier non-deleted, non-internal position decides. A product,
            // manual or sum position with a number yields the number that follows it. A group
            // title passes its number with ".0" appended to PurchaseOrderTools.
            for(int lCounter = lPos -1;lCounter >=0; lCounter+=-1) {
                var oPosTemp = Positions[lCounter];
                
                if (oPosTemp.oMember.get_lProp("PosDeleted")==0 && !oPosTemp.oMember.get_bProp("IsInternalPos")) {
                    lPosType = oPosTemp.oMember.get_lProp("PosType");
                    var sPosNumber = oPosTemp.oMember.get_sProp("PosNumber");  

                    if ((lPosType == (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct 
                        || lPosType == (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeManual 
                        || lPosType == (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum)
                        && sPosNumber.bIsNotNullOrEmpty())
                    {
                        // Aus den Specials die die Positionsnummer inkrementieren einen Schritt mit umsetzen
                        return PurchaseOrderTools.gsGetNextPositionNumber(oClienInfo, sPosNumber);
                      }else if (lPosType == (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeGrouptitle){
                        // Wenn Rabattposition dann Zwischenwert einfügen
                        return PurchaseOrderTools.gsGetNextPositionNumber(oClienInfo, sPosNumber + ".0");
                      }
                }
            }
    
            // No earlier numbered position: the numbering starts from an empty predecessor.
            return PurchaseOrderTools.gsGetNextPositionNumber(oClienInfo, "");
        }


  

        /// <Beschreibung>
        /// Methode löscht alle Orderobjekte
        /// </Beschreibung>

        public bool mbClear()
        {
            // Collections are dropped rather than emptied, so references callers still hold to the
            // old collections are no longer part of this order. The property bag is cleared in
            // place on the next line, and the method always returns true.
            moPositions = null;
            moTaxes = null;
            moPayments = null;

            oMember.gbClear();

            return true;
        }

    }
}
