/*
 * Holds a set of stock variant positions plus free-form named values and turns them into XML text
 * and back. VariantInfo keeps the named values in a DynamicObject and the positions, each a
 * VariantInfoPos, in a Collection, both created on first access. sXML writes the named values
 * under Params and the positions under Configs, and bSetXml empties both stores and refills them
 * from such text. The bOnlyConfigs flag chooses between a full Params document and a bare Configs
 * fragment, and reading with a flag that does not match how the text was written either finds no
 * Variant nodes or returns false.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Stock.StockVariants
{
    public class VariantInfo
    {
        /// <summary>
        /// Created lazily by oMember and replaced by bSetXml, so any reference taken earlier stops
        /// reflecting this object after a reload.
        /// </summary>
        private DynamicObject moDynamic = null;
        private Collection mcolPos = null;
        public DynamicObject oMember
        {
            get
            {
                if (moDynamic == null)
                {
                    moDynamic = new DynamicObject();
                }
                return moDynamic;
            }
        }
        public Collection VariantPositions
        {
            get
            {
                if (mcolPos == null)
                {
                    mcolPos = new Collection();
                }
                return mcolPos;
            }
        }
        /// <summary>
        /// Emits DividingExpected, MainVariantID and the summed QuantitySelected inside Configs, so
        /// those two named values are left out of the Params loop to avoid writing them twice.
        /// </summary>
        public string sXML(bool bOnlyConfigs = false)
        {
            FastString osbXML = new FastString();
            decimal cTotalQuantity = 0;
            int lPositionCount = 0;
            if (!bOnlyConfigs)
            {
                osbXML.bAppend("<Params>" + StringFunctions.vbCrLf());
                foreach (DynamicObjectProperty oProp in oMember)
                {
                    if (oProp.sName != "DividingExpected" && oProp.sName != "MainVariantID")
                    {
                        osbXML.bAppend("<" + oProp.sName + ">" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsCStr(oProp.vntValue)) + "</" + oProp.sName + ">" + StringFunctions.vbCrLf());
                    }
                }
            }
            osbXML.bAppend("<Configs>" + StringFunctions.vbCrLf());
            foreach (VariantInfoPos oPos in VariantPositions)
            {
                osbXML.bAppend(oPos.sXML());
                cTotalQuantity += oPos.cQuantity;
                lPositionCount += 1;
            }
            // With two or more positions this writes -1 into oMember, so calling sXML changes the
            // object; with zero or one position any stored value is kept.
            if (lPositionCount > 1)
            {
                oMember.set_Prop("DividingExpected", -1);
            }
            osbXML.bAppend("<DividingExpected>" + oMember.get_lProp("DividingExpected", 0) + "</DividingExpected>");
            osbXML.bAppend("<MainVariantID>" + oMember.get_lProp("MainVariantID", -1) + "</MainVariantID>");
            // For example, positions with quantities 2 and 3.5 give 5.5 here.
            osbXML.bAppend("<QuantitySelected>" + cTotalQuantity + "</QuantitySelected>");
            osbXML.bAppend("</Configs>" + StringFunctions.vbCrLf());
            if (!bOnlyConfigs)
            {
                osbXML.bAppend("</Params>" + StringFunctions.vbCrLf());
            }
            return osbXML.sString;
        }
        public bool bSetXml(string sXmlVar)
        {
            return bSetXml(sXmlVar, false);
        }
        public bool bSetXml(string sXmlVar, bool bOnlyConfigs)
        {
            // Both stores are replaced before the text is parsed, so when loading fails the object
            // is left empty, not holding its earlier data.
            moDynamic = new DynamicObject();
            mcolPos = new Collection();
            XmlDocument oXmlDoc = new XmlDocument();
            if (!oXmlDoc.loadXML(sXmlVar))
            {
                return false;
            }
            XmlNode oRootXML = oXmlDoc.documentElement;
            string sNodeName = null;
            string sNodeValue = null;
            VariantInfoPos oConfig = null;
            foreach (XmlNode oChild in oRootXML.childNodes())
            {
                sNodeName = oChild.nodeName;
                sNodeValue = oChild.text;
                switch (sNodeName)
                {
                    // Configs is skipped here because its contents are read separately below;
                    // every other root child becomes a named value, keyed by its node name.
                    case "Configs":
                        {
                            break;
                        }

                    default:
                        {
                            oMember.set_Prop(sNodeName, sNodeValue);
                            break;
                        }
                }
            }
            // In full mode the Variant search moves down into Configs, and of that node's scalar
            // children only DividingExpected is copied into oMember; in Configs-only mode the root
            // is already Configs, so the loop above has stored them all.
            if (!bOnlyConfigs)
            {
                oRootXML = oRootXML.selectSingleNode("Configs");
                if (oRootXML == null)
                {
                    return false;
                }
                var oDividingExpected = oRootXML.selectSingleNode("DividingExpected");
                if (oDividingExpected != null)
                {
                    oMember.set_Prop(oDividingExpected.nodeName, oDividingExpected.text);
                }
            }
            foreach (XmlNode oChild in oRootXML.selectNodes("Variant"))
            {
                oConfig = new VariantInfoPos();
                // Reset for each Variant so that a node without IdentGroups does not inherit the
                // previous node's list.
                sNodeValue = "";
                // Any exception while reading a field is swallowed, so that field keeps its
                // default of 0, 0 or null.
                try
                {
                    oConfig.cQuantity = DataTypeFunctions.gcCCur(oChild.selectSingleNode("Quantity").text);
                }
                catch
                {
                }
                try
                {
                    oConfig.lVariantID = DataTypeFunctions.glCInt(oChild.selectSingleNode("VariantID").text);
                }
                catch
                {
                }
                try
                {
                    oConfig.sVariantDesc = oChild.selectSingleNode("VariantDesc").text;
                }
                catch
                {
                }
                try
                {
                    sNodeValue = oChild.selectSingleNode("IdentGroups").text;
                }
                catch
                {
                }
                if (sNodeValue.bIsNotNullOrEmpty())
                {
                    // For example, "A;B" is split and added as two entries, "A" and "B".
                    var aIdentGroups = StringFunctions.Split(sNodeValue, ";");
                    for (int lPos = 0; lPos <= BasicFunctions.UBound(aIdentGroups); lPos++)
                    {
                        oConfig.IdentGroups.Add(aIdentGroups[lPos]);
                    }
                }
                VariantPositions.Add(oConfig);
            }
            return true;
        }
    }
    /// <summary>
    /// One variant position; sXML writes it as a Variant element that bSetXml reads back field by
    /// field.
    /// </summary>
    public class VariantInfoPos
    {
        public decimal cQuantity = 0;
        public int lVariantID = 0;
        public string sVariantDesc = null;
        private string msIdentGroupsComplete = null;
        private Collection mcolIdentGroups = null;
        public Collection IdentGroups
        {
            get
            {
                if (mcolIdentGroups == null)
                {
                    mcolIdentGroups = new Collection();
                }
                return mcolIdentGroups;
            }
        }
        /// <summary>
        /// Setting stores the raw string and drops the collection, so sIdentGroups returns that
        /// string until IdentGroups is read again, which creates a new empty collection that the
        /// getter then joins in its place.
        /// </summary>
        public string sIdentGroupsComplete
        {
            get
            {
                return sIdentGroups;
            }
            set
            {
                msIdentGroupsComplete = value;
                mcolIdentGroups = null;
            }
        }
        public string sIdentGroups
        {
            get
            {
                string sResult = "";
                if (mcolIdentGroups == null)
                {
                    return msIdentGroupsComplete;
                }
                // Each entry is prefixed with a semicolon, so ["A","B"] builds ";A;B" and Mid from
                // position 2 drops the leading separator, giving "A;B"; an empty collection gives
                // an empty string.
                foreach (object oSeriennummer in mcolIdentGroups)
                {
                    sResult += ";" + DataTypeFunctions.gsCStr(oSeriennummer);
                }
                return StringFunctions.Mid(sResult, 2);
            }
        }
        public string sXML()
        {
            FastString osbXML = new FastString();
            osbXML.bAppend("<Variant>" + StringFunctions.vbCrLf());
            osbXML.bAppend("<Quantity>" + cQuantity + "</Quantity>" + StringFunctions.vbCrLf());
            osbXML.bAppend("<VariantID>" + lVariantID + "</VariantID>" + StringFunctions.vbCrLf());
            // Only the description is XML-encoded; the identifier groups are written as the joined
            // text from sIdentGroups.
            osbXML.bAppend("<VariantDesc>" + XmlFunctions.gsXMLEncode(sVariantDesc) + "</VariantDesc>" + StringFunctions.vbCrLf());
            osbXML.bAppend("<IdentGroups>" + sIdentGroups + "</IdentGroups>" + StringFunctions.vbCrLf());
            osbXML.bAppend("</Variant>" + StringFunctions.vbCrLf());
            return osbXML.sString;
        }
    }
}
