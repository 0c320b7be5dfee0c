/*
 * Represents purchase order positions with their dynamic properties, references and variants, and
 * keeps them in an ordered list that can be searched by OrderPosID. gbNew resets a position.
 * gbLoadSub then fills attributes and variants from the database, or gbInitSubFromXML fills
 * variants from an XML node. Both load variants only when HasVariants or HasSerialNumbers is set,
 * so those properties must be present before the call. sXml writes the properties, the references
 * and each variant's own XML as nested elements. The bOnlyInfos flag zeroes the OrderPosID of
 * every variant loaded.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.TalsaLor.Purchase.Orders.PurchaseOrderTools;

namespace dorrador.TalsaLor.Purchase.Orders
{
    public class PurchaseOrderPos
    {
        private Collection mcolReferences;
        private Collection mcolVariants;
        private DynamicObject moDynamic;
        /// <summary>
        /// Created on first access; mbClear empties it in place rather than replacing it.
        /// </summary>
        public DynamicObject oMember => moDynamic ?? (moDynamic = new DynamicObject());

        /// <summary>
        /// Created on first read. The setter lets a caller supply its own list, whose items sXml
        /// casts to PurchaseOrderPosRef.
        /// </summary>
        public Collection PosReferences
        {
            get
            {
                if (mcolReferences == null) mcolReferences = new Collection();
                return mcolReferences;
            }
            set => mcolReferences = value;
        }

        /// <summary>
        /// Read-only: gbNew and gClearVariants replace the list, and the load methods append to it.
        /// </summary>
        public Collection Variants
        {
            get
            {
                if (mcolVariants == null) mcolVariants = new Collection();
                return mcolVariants;
            }
        }

        /// <summary>
        /// Drops all properties, references and variants before setting PosType, so a reused
        /// position carries nothing over. The client info is not used.
        /// </summary>
        public bool gbNew(ClientInfo oClientInfo, PublicEnums.wfEnumPurchasePosTypes lPosType)
        {
            mbClear();
            oMember.set_Prop("PosType", (int)lPosType);
            return true;
        }

        public string sXml()
        {
            var oXml = new FastString();
            oXml.bAppend("<tdPurchaseOrderPos>" + StringFunctions.vbCrLf());
            foreach (DynamicObjectProperty oProp in oMember)
            {
                var sName = oProp.sName;
                // Spaces in property names become underscores so each name can serve as an element
                // name; the payment class does not do this.
                sName = StringFunctions.Replace(sName, " ", "_", true);
                oXml.bAppend("<" + sName + ">" + gsFormatVariantValue(oProp.vntValue) + "</" + sName + ">" +
                             StringFunctions.vbCrLf());
            }

            // Each reference is written as its own wrapper element holding only its ID and type.
            foreach (PurchaseOrderPosRef oRef in PosReferences)
            {
                oXml.bAppend("<tdPurchaseOrderPosReferences>" + StringFunctions.vbCrLf());
                oXml.bAppend("<ReferenceID>" + oRef.lReferenceID + "</ReferenceID>" + StringFunctions.vbCrLf());
                oXml.bAppend("<ReferenceType>" + oRef.lReferenceType + "</ReferenceType>" + StringFunctions.vbCrLf());
                oXml.bAppend("</tdPurchaseOrderPosReferences>" + StringFunctions.vbCrLf());
            }

            foreach (PurchaseOrderPosVar oVar in Variants)
                oXml.bAppend(oVar.sXml());
            oXml.bAppend("</tdPurchaseOrderPos>" + StringFunctions.vbCrLf());
            return oXml.sString;
        }

        public void gClearVariants()
        {
            mcolVariants = new Collection();
        }

        public bool gbLoadSub(ClientInfo oClientInfo, bool bOnlyInfos)
        {
            return gbLoadSub(oClientInfo, bOnlyInfos, null);
        }

        public bool gbLoadSub(ClientInfo oClientInfo, bool bOnlyInfos, PurchaseOrderLoadOptions oLoadOptions)
        {
            var bRet = true;
            if (oLoadOptions == null) oLoadOptions = new PurchaseOrderLoadOptions();
            // Reads attribute values from the row whose RecordID is this position's OrderPosID,
            // under a fixed EntityID.
            if (!oLoadOptions.bNoPosAttributes)
            {
                var oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues",
                    "EntityID=4100 AND RecordID=" + oMember.get_lProp("OrderPosID", 0));
                if (!oRs.EOF)
                    foreach (Sys.Data.Field oField in oRs.Fields)
                    {
                        // Only columns starting with attr_, in any case, are copied. A column
                        // Attr_Color is lowercased to attr_color, cut to color and stored as
                        // Attribute_color.
                        var sProp = StringFunctions.LCase(oField.Name);
                        if (StringFunctions.Left(sProp, 5) == "attr_")
                        {
                            sProp = StringFunctions.Mid(sProp, 6);
                            oMember.set_Prop("Attribute_" + sProp, oField.Value);
                        }
                    }

                oRs.Close();
            }

            // Variants load only for positions flagged with variants or serial numbers. They are
            // appended to the current list, not swapped in.
            if (!oLoadOptions.bNoVariants)
                if (oMember.get_lProp("HasVariants", 0) != 0 || oMember.get_lProp("HasSerialNumbers", 0) != 0)
                    bRet = bRet && mbLoadVariants(oClientInfo, bOnlyInfos);

            return bRet;
        }

        public bool gbInitSubFromXML(ClientInfo oClientInfo, XmlNode oNode, bool bOnlyInfos)
        {
            return gbInitSubFromXML(oClientInfo, oNode, bOnlyInfos, null);
        }

        public bool gbInitSubFromXML(ClientInfo oClientInfo, XmlNode oNode, bool bOnlyInfos,
            PurchaseOrderLoadOptions oLoadOptions)
        {
            var bRet = true;
            if (oLoadOptions == null) oLoadOptions = new PurchaseOrderLoadOptions();
            if (!oLoadOptions.bNoVariants)
                if (oMember.get_lProp("HasVariants", 0) != 0 || oMember.get_lProp("HasSerialNumbers", 0) != 0)
                    bRet = bRet && mbInitVariantsFromXML(oClientInfo, oNode, bOnlyInfos);

            return bRet;
        }

        private bool mbClear()
        {
            if (moDynamic != null) moDynamic.gbClear();
            mcolReferences = new Collection();
            mcolVariants = new Collection();
            return true;
        }

        private bool mbLoadVariants(ClientInfo oClientInfo, bool bOnlyInfos)
        {
            Recordset oRs;
            bool bRet = true;

            oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPosVariants",
                "OrderPosID=" + oMember.get_lProp("OrderPosID", 0));
            while (!oRs.EOF)
            {
                var oVar = new PurchaseOrderPosVar();
                // Fills the variant from the current row before the cursor moves on; everything
                // after MoveNext reads the variant's own properties, not the recordset.
                DynamicObjectTools.gbInit(oVar.oMember, oRs);
                oRs.MoveNext();
                // With bOnlyInfos the variant's OrderPosID becomes 0; the serial number query
                // below still uses the position's own ID.
                if (bOnlyInfos) oVar.oMember.set_Prop("OrderPosID", 0);
                if (oMember.get_lProp("HasSerialNumbers", 0) != 0)
                {
                    var oSNRs = DataMethods.grsGetDBRecordset(oClientInfo, "IdentGroup", "tdPurchaseOrderPosSerialNumbers",
                        "OrderPosID=" + oMember.get_lProp("OrderPosID", 0) + " AND VariantID=" +
                        oVar.oMember.get_lProp("VariantID", 0));
                    while (!oSNRs.EOF)
                    {
                        // Each IdentGroup value is cast directly to int.
                        oVar.SerialNumbers.Add((int)oSNRs.get_Fields("IdentGroup").Value);
                        oSNRs.MoveNext();
                    }

                    oSNRs.Close();
                }

                Variants.Add((object)oVar);
            }

            oRs.Close();

            return bRet;
        }

        private bool mbInitVariantsFromXML(ClientInfo oClientInfo, XmlNode oParentNode, bool bOnlyInfos)
        {
            PurchaseOrderPosVar oVar;
            bool bRet = true;

            // Each node selected under the name tdPurchaseOrderPosVariants becomes one variant.
            var oVarNodes = oParentNode.selectNodes("tdPurchaseOrderPosVariants");
            foreach (XmlNode oVarNode in oVarNodes)
            {
                oVar = new PurchaseOrderPosVar();
                foreach (XmlNode oVarChildNode in oVarNode.childNodes())
                {
                    var sProp = oVarChildNode.nodeName;
                    // Every other child becomes a property named after the node and holding the
                    // node's text.
                    if (sProp != "tdPurchaseOrderPosSerialNumbers")
                        oVar.oMember.set_Prop(sProp, oVarChildNode.text);
                }

                if (oMember.get_lProp("HasSerialNumbers", 0) != 0)
                {
                    var oSNNodes = oVarNode.selectNodes("tdPurchaseOrderPosSerialNumbers");
                    foreach (XmlNode oSNNode in oSNNodes)
                    {
                        // Serial number texts that convert to 0 are skipped.
                        if (glCInt(oSNNode.text) != 0) oVar.SerialNumbers.Add(glCInt(oSNNode.text));
                    }
                }

                // Runs after the child properties are copied, so it overrides any OrderPosID given
                // in the XML.
                if (bOnlyInfos) oVar.oMember.set_Prop("OrderPosID", 0);
                Variants.Add(oVar);
            }

            return bRet;
        }
    } // class PurchaseOrderPos

    public class PurchaseOrderPositions : IEnumerable
    {
        /// <summary>
        /// Created lazily by bAdd and GetEnumerator and dropped by bClear, as in the payments list.
        /// </summary>
        private Collection mcolPositions;

        [IndexerName("oItem")]
        public PurchaseOrderPos this[int lIndex]
        {
            get
            {
                // Returns null on any failure, including a null list, so callers must check the
                // result.
                try
                {
                    return (PurchaseOrderPos)mcolPositions[lIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        [IndexerName("oItem")]
        public PurchaseOrderPos this[string sIndex]
        {
            get
            {
                try
                {
                    return (PurchaseOrderPos)mcolPositions[sIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        public int lCount()
        {
            if (mcolPositions == null) return 0;
            return mcolPositions.Count();
        }

        public bool bAdd(PurchaseOrderPos oPurchasePos, int lPos = -1)
        {
            if (mcolPositions == null) mcolPositions = new Collection();
            // A negative or too large position appends; any other inserts at lPos with an empty
            // key.
            if (lPos < 0 || lPos > mcolPositions.Count())
                mcolPositions.Add((object)oPurchasePos);
            else
                mcolPositions.Add(oPurchasePos, "", lPos);
            return true;
        }

        public bool bRemove(int lIndex)
        {
            if (mcolPositions == null) return false;
            // Only indexes above the count are rejected here; any other invalid index is left to
            // Remove.
            if (lIndex > mcolPositions.Count()) return false;
            mcolPositions.Remove(lIndex);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            if (mcolPositions == null) mcolPositions = new Collection();
            return mcolPositions.GetEnumerator();
        }

        public bool bClear()
        {
            mcolPositions = null;
            return true;
        }

        /// <summary>
        /// Linear scan that returns the first position with the given OrderPosID and skips entries
        /// the indexer returns as null. Returns null when the list is empty or nothing matches.
        /// Searching for 0 also matches positions that have no OrderPosID.
        /// </summary>
        public PurchaseOrderPos goGetPosition(int lOrderPosID)
        {
            if (mcolPositions == null) return null;
            for (var l = 0; l <= mcolPositions.Count() - 1; l++)
            {
                var oPos = this[l];
                if (oPos == null) continue;
                if (oPos.oMember.get_lProp("OrderPosID", 0) == lOrderPosID) return oPos;
            }

            return null;
        }
    } // class PurchaseOrderPositions
}
