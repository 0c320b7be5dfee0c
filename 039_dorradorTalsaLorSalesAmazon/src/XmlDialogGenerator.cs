/*
 * Loads a product XSD from a remote schema folder, compiles it into an XmlSchemaSet and walks its
 * elements to drive a product-property editor and to export stored product data.
 * mbGetDialogElement flattens the schema into an <ELEMENTS> string of <ELEMENT> entries with NAME,
 * TYPE, DATA, MAX and REQUIERED fields, and moFindParentElement narrows that walk to one nested
 * element. The element lists feed the choosable-property lists, the seeding of required rows in
 * tdAmazonProductProperties and a two-column dialog page. msGetNodeValue walks the schema the
 * other way, turning stored rows and product or variant values into the product's data XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Each public method downloads and compiles its schema again, so no compiled schema set is
    /// kept between calls. The one piece of shared state is msRefListNames, which survives from
    /// call to call on the same instance.
    /// </summary>
    public class XmlDialogGenerator
    {
        private string msRefListNames = "";

        /// <summary>
        /// Top-level form of the overload below: passing an empty parent makes the element list
        /// start at the root element named by sSchema instead of at a nested element.
        /// </summary>
        public bool gbBuildPossibleProperties(ClientInfo oClientInfo, string sSchema, int lAmazonProductID, string sXSDName, ref string sSrc, ref string sData)
        {
            return gbBuildPossibleProperties(oClientInfo: oClientInfo, sSchema: sSchema, lAmazonProductID: lAmazonProductID, sXSDName: sXSDName, sSrc: ref sSrc, sData: ref sData, sParentElement: "");
        }

        /// <summary>
        /// Fills sSrc with display names and sData with schema names of the properties that can
        /// still be added to product lAmazonProductID. Both are ";"-separated, and new entries are
        /// appended to whatever the caller passed in. It returns false, with an entry added to
        /// oClientInfo.oErrors, when no schema could be read.
        /// </summary>
        public bool gbBuildPossibleProperties(ClientInfo oClientInfo, string sSchema, int lAmazonProductID, string sXSDName, ref string sSrc, ref string sData, string sParentElement)
        {
            XmlSchema oSchema;
            XmlSchemaSet oSchemaSet;
            XmlTextReader oTextReader;
            string sSchemaLocation;
            try
            {
                // The file is tried in the first release folder. Any exception while opening or
                // parsing it, such as a missing file, triggers one retry in the second folder. An
                // exception on the retry is not caught and reaches the caller.
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_4_1/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                // Passing a handler makes XmlSchema.Read report schema errors through
                // mValidationCallBack instead of throwing. Because that handler is empty, problems
                // in the schema are silently ignored, and only a null result is treated as
                // failure.
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            catch
            {
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_1_9/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            // Only the reader that produced oSchema is closed here. If the first attempt threw,
            // its reader is not closed by this method.
            oTextReader.Close();
            //-------------------------------------------------------------------------
            //gibt es keine definition wird hier abgebrochen.
            //-------------------------------------------------------------------------
            if (oSchema == null)
            {
                // The message text goes through the client's translation dictionary before it is
                // queued, so the stored text depends on the user's language.
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "XSD Definitionen konnten nicht geladen werden"));
                return false;
            }
            //-------------------------------------------------------------------------
            //schema Definition ins set.
            //-------------------------------------------------------------------------
            oSchemaSet = new XmlSchemaSet();
            // With a handler attached, Compile reports errors and warnings to the empty callback
            // rather than throwing, so a schema that does not fully compile still reaches the
            // element walk.
            oSchemaSet.ValidationEventHandler += new ValidationEventHandler(mValidationCallBack);
            // An XmlUrlResolver lets Compile fetch included and imported schema files by URL,
            // relative to the downloaded file. Without it, types defined in those files would stay
            // unresolved.
            oSchemaSet.XmlResolver = new XmlUrlResolver();
            //-------------------------------------------------------------------------
            //Definitionen hinzufügen und kompileren.
            //-------------------------------------------------------------------------
            oSchemaSet.Add(oSchema);
            // Compile must run before the walk, because ElementSchemaType, TypeCode and DerivedBy,
            // which the element builders read, are only filled in post-compilation.
            oSchemaSet.Compile();

            //-------------------------------------------------------------------------
            //build element xml
            //-------------------------------------------------------------------------
            string sElementXML = msBuildSchemaElementList(oClientInfo, oSchemaSet, (sSchema.Replace(".xsd", "", true)), lAmazonProductID, sParentElement);

            // The element list is passed on as a string and parsed again by mbBuildPropertieList,
            // which appends the allowed entries to sSrc and sData.
            if (mbBuildPropertieList(oClientInfo, sElementXML, lAmazonProductID, ref sSrc, ref sData, sParentElement) == true)
            {
                return true;
            }
            else
            {
                sSrc = "";
                sData = "";
                return false;
            }
        }

        /// <summary>
        /// Makes sure every element marked REQUIERED under sParentElement has a row in
        /// tdAmazonProductProperties for the product, inserting one where none exists. It reports
        /// true after the loop whatever it did. Rows for top-level elements are keyed with
        /// PropertyParent IS NULL and nested ones with the parent's name, the same key
        /// mbBuildPropertieList and msGetNodeValue use.
        /// </summary>
        public bool gbCheckRequieredProperties(ClientInfo oClientInfo, string sSchema, string sXSDName, int lAmazonProductID, string sParentElement = "")
        {
            string sElementXML;

            XmlDocument oElementXML = new XmlDocument();

            //Elemente erstellen
            sElementXML = gsConvertSchemaToElementXML(oClientInfo, sSchema, sXSDName, sParentElement);

            // gsConvertSchemaToElementXML returns an empty string when the schema cannot be read,
            // and LoadXml throws an XmlException on an empty string, so in that case the exception
            // reaches the caller.
            oElementXML.LoadXml(sElementXML);

            bool bHasRequieredChilds;
            string sName;
            string sData;

            // Each child of <ELEMENTS> is one entry produced by mbGetDialogElement or by the
            // simple-type branch of the converter.
            foreach (XmlNode xnChildNode in oElementXML.SelectSingleNode("ELEMENTS").ChildNodes)
            {
                bHasRequieredChilds = false;

                // Entries without a REQUIERED node make SelectSingleNode return null. The
                // resulting NullReferenceException is swallowed, so such entries count as not
                // required.
                try
                {
                    if (xnChildNode.SelectSingleNode("REQUIERED").InnerText == "-1")
                        bHasRequieredChilds = true;
                }
                catch { }

                if (bHasRequieredChilds == true)
                {
                    // An entry with an empty NAME is stored under the parent's name. The value is
                    // quoted with gsStr2Sql, because it is concatenated straight into the WHERE
                    // clause below.
                    if (xnChildNode.SelectSingleNode("NAME").InnerText.bIsNullOrEmpty())
                    {
                        sName = sParentElement.gsStr2Sql();
                    }
                    else
                    {
                        sName = xnChildNode.SelectSingleNode("NAME").InnerText.gsStr2Sql();
                    }

                    // The lookup key is product, property name and parent. For example, product
                    // 12, name 'Color' and an empty parent check for ProductID=12 AND
                    // PropertyName='Color' AND PropertyParent IS NULL.
                    string sCondition = "ProductID=" + lAmazonProductID.ToString() + " AND PropertyName=" + sName;
                    if (string.IsNullOrEmpty(sParentElement))
                        sCondition = sCondition.gsClauseAnd("PropertyParent IS NULL");
                    else
                        sCondition = sCondition.gsClauseAnd("PropertyParent=" + sParentElement.gsStr2Sql());

                    // A row is inserted only when this exact product, name and parent combination
                    // is missing, so running the check again adds no duplicates.
                    if (DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonProductProperties", sCondition, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
                    {
                        // The $n$ markers are filled in order: a fresh RecordID for the table, the
                        // product ID, the quoted name and the quoted parent. PropertyValue is left
                        // out of the insert.
                        sData = "INSERT INTO tdAmazonProductProperties(RecordID,ProductID,PropertyName,PropertyParent)VALUES($1$,$2$,$3$,$4$)";
                        sData = sData.Replace("$1$", Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdAmazonProductProperties"), true);
                        sData = sData.Replace("$2$", lAmazonProductID, true);
                        sData = sData.Replace("$3$", sName, true);
                        sData = sData.Replace("$4$", sParentElement.gsStr2Sql(), true);

                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sData);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a ready-made dialog page from an XSD, starting at the element named "Home". It
        /// returns an empty string, with an error queued, when the schema cannot be read.
        /// </summary>
        public string gsGetElementXML(ClientInfo oClientInfo, string sXSDName)
        {
            XmlSchema oSchema;
            XmlSchemaSet oSchemaSet;
            XmlTextReader oTextReader;
            string sSchemaLocation;
            try
            {
                // The load, fallback and compile steps are the same as in
                // gbBuildPossibleProperties, and so are their failure rules.
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_4_1/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            catch
            {
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_1_9/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            oTextReader.Close();
            //-------------------------------------------------------------------------
            //gibt es keine definition wird hier abgebrochen.
            //-------------------------------------------------------------------------
            if (oSchema == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "XSD Definitionen konnten nicht geladen werden"));
                return "";
            }
            //-------------------------------------------------------------------------
            //schema Definition ins set.
            //-------------------------------------------------------------------------
            oSchemaSet = new XmlSchemaSet();
            oSchemaSet.ValidationEventHandler += new ValidationEventHandler(mValidationCallBack);
            oSchemaSet.XmlResolver = new XmlUrlResolver();
            //-------------------------------------------------------------------------
            //Definitionen hinzufügen und kompileren.
            //-------------------------------------------------------------------------
            oSchemaSet.Add(oSchema);
            oSchemaSet.Compile();

            // The private converter does both steps: it flattens the schema to <ELEMENTS>, then
            // regroups those entries into <wfDialogPage> rows.
            return msConvertSchemaToElementXML(oClientInfo, oSchemaSet);
        }

        /// <summary>
        /// Returns the raw &lt;ELEMENTS&gt; list without database filtering. It is used by
        /// gbCheckRequieredProperties to find required entries. With no sParentName the walk starts
        /// at the root element named by sSchema; otherwise it starts at the first nested element
        /// whose name matches sParentName.
        /// </summary>
        public string gsConvertSchemaToElementXML(ClientInfo oClientInfo, string sSchema, string sXSDName, string sParentName = "")
        {
            Sys.Tools.FastString ofsElementXML = new Sys.Tools.FastString();
            XmlSchemaElement oSchemaElement;

            XmlSchema oSchema;
            XmlSchemaSet oSchemaSet;
            XmlTextReader oTextReader;
            string sSchemaLocation;
            try
            {
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_4_1/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            catch
            {
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_1_9/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            oTextReader.Close();
            //-------------------------------------------------------------------------
            //gibt es keine definition wird hier abgebrochen.
            //-------------------------------------------------------------------------
            if (oSchema == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "XSD Definitionen konnten nicht geladen werden"));
                return "";
            }
            //-------------------------------------------------------------------------
            //schema Definition ins set.
            //-------------------------------------------------------------------------
            oSchemaSet = new XmlSchemaSet();
            oSchemaSet.ValidationEventHandler += new ValidationEventHandler(mValidationCallBack);
            oSchemaSet.XmlResolver = new XmlUrlResolver();
            //-------------------------------------------------------------------------
            //Definitionen hinzufügen und kompileren.
            //-------------------------------------------------------------------------
            oSchemaSet.Add(oSchema);
            oSchemaSet.Compile();

            // The wrapper is written even if no item matches, so the result parses as XML. It then
            // holds an empty <ELEMENTS/> list.
            ofsElementXML.bAppend("<ELEMENTS>");
            // Schemas() also yields the included and imported schemas added by Compile, so their
            // items are scanned too.
            foreach (XmlSchema oSchem in oSchemaSet.Schemas())
            {
                foreach (object obj in oSchem.Items)
                {
                    //-------------------------------------------------------------------------
                    //element im schema
                    //-------------------------------------------------------------------------
                    if (string.IsNullOrEmpty(sParentName))
                    {
                        if (obj is XmlSchemaElement)
                        {
                            // The file name sSchema, with ".xsd" removed, must equal a top-level
                            // element name. Only that element is expanded, with product ID 0, so
                            // the database check inside mbGetDialogElement looks up product 0.
                            if (((XmlSchemaElement)obj).Name == (sSchema.Replace(".xsd", "", true)))
                                mbGetDialogElement(oClientInfo, oSchemaSet, (XmlSchemaElement)obj, ofsElementXML, 0, false);
                        }
                        //-------------------------------------------------------------------------
                        //simple datatyp im schema
                        //-------------------------------------------------------------------------
                        else if (obj is XmlSchemaSimpleType)
                        {
                            XmlSchemaSimpleType oSchemaSimpleType = (XmlSchemaSimpleType)obj;
                            // Named top-level simple types of string or normalizedString kind are
                            // listed as entries of their own, next to the root element's entries.
                            if (oSchemaSimpleType.TypeCode == XmlTypeCode.String)
                            {
                                if (oSchemaSimpleType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
                                {
                                    // sFacets starts as " ", so each facet adds ";" and then its
                                    // value. Facets "A" and "B" give " ;A;B". Unlike
                                    // mbGetDialogElement, this does not filter out length or
                                    // pattern facets, so their values end up in the list too.
                                    string sFacets = " ";
                                    // The cast assumes that any string type derived by restriction
                                    // has a XmlSchemaSimpleTypeRestriction as its Content.
                                    foreach (XmlSchemaObject oType in ((XmlSchemaSimpleTypeRestriction)oSchemaSimpleType.Content).Facets)
                                    {
                                        XmlSchemaFacet oFacet = (XmlSchemaFacet)oType;
                                        if (!string.IsNullOrEmpty(sFacets))
                                            sFacets += ";";

                                        if (!string.IsNullOrEmpty(oFacet.Value))
                                            sFacets += oFacet.Value;
                                    }

                                    ofsElementXML.bAppend("<ELEMENT>");
                                    ofsElementXML.bAppend("<NAME>");
                                    ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                    ofsElementXML.bAppend("</NAME>");
                                    ofsElementXML.bAppend("<TYPE>");
                                    ofsElementXML.bAppend("LISTCOMBO");
                                    ofsElementXML.bAppend("</TYPE>");
                                    ofsElementXML.bAppend("<DATA>");
                                    ofsElementXML.bAppend(sFacets);
                                    ofsElementXML.bAppend("</DATA>");
                                    ofsElementXML.bAppend("</ELEMENT>");
                                }
                                else
                                {
                                    ofsElementXML.bAppend("<ELEMENT>");
                                    ofsElementXML.bAppend("<NAME>");
                                    ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                    ofsElementXML.bAppend("</NAME>");
                                    ofsElementXML.bAppend("<TYPE>");
                                    ofsElementXML.bAppend("INPUT");
                                    ofsElementXML.bAppend("</TYPE>");
                                    ofsElementXML.bAppend("</ELEMENT>");
                                }
                            }
                            else if (oSchemaSimpleType.TypeCode == XmlTypeCode.NormalizedString)
                            {
                                ofsElementXML.bAppend("<ELEMENT>");
                                ofsElementXML.bAppend("<NAME>");
                                ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                ofsElementXML.bAppend("</NAME>");
                                ofsElementXML.bAppend("<TYPE>");
                                ofsElementXML.bAppend("INPUT");
                                ofsElementXML.bAppend("</TYPE>");
                                ofsElementXML.bAppend("</ELEMENT>");
                            }
                        }
                    }
                    else
                    {
                        // When a parent name is given, each top-level element is searched
                        // depth-first for the matching nested element, and simple types are
                        // ignored.
                        if (obj is XmlSchemaElement)
                        {
                            // A match is expanded with bIsParentElement true, so a referenced
                            // element lists its children instead of showing as a single BUTTON.
                            oSchemaElement = moFindParentElement(oClientInfo, ref oSchemaSet, (XmlSchemaElement)obj, sParentName);
                            if (oSchemaElement != null)
                                mbGetDialogElement(oClientInfo, oSchemaSet, oSchemaElement, ofsElementXML, 0, true);
                        }
                    }
                }
            }
            ofsElementXML.bAppend("</ELEMENTS>");

            //-------------------------------------------------------------------------
            return ofsElementXML.sString;
        }

        /// <summary>
        /// Works in two passes. The first builds &lt;ELEMENTS&gt; from the element named "Home"
        /// plus named string types. The second reparses that string and pairs its entries into
        /// &lt;wfDialogRow&gt;s of two &lt;wfDialogField&gt;s each.
        /// </summary>
        private string msConvertSchemaToElementXML(ClientInfo oClientInfo, XmlSchemaSet oSchemaSet)
        {
            Sys.Tools.FastString ofsElementXML = new Sys.Tools.FastString();
            // This buffer is returned. It stays empty if the element list were empty, because the
            // page is only built inside the check below.
            Sys.Tools.FastString ofsDialogXML = new Sys.Tools.FastString();

            ofsElementXML.bAppend("<ELEMENTS>");
            foreach (XmlSchema oSchem in oSchemaSet.Schemas())
            {
                foreach (object obj in oSchem.Items)
                {
                    //-------------------------------------------------------------------------
                    //element im schema
                    //-------------------------------------------------------------------------
                    if (obj is XmlSchemaElement)
                    {
                        // Unlike the other builders, the root element is fixed to "Home" and not
                        // taken from a schema name, and the product ID passed is 0.
                        if (((XmlSchemaElement)obj).Name == "Home")
                            mbGetDialogElement(oClientInfo, oSchemaSet, (XmlSchemaElement)obj, ofsElementXML, 0, false);
                    }
                    //-------------------------------------------------------------------------
                    //simple datatyp im schema
                    //-------------------------------------------------------------------------
                    else if (obj is XmlSchemaSimpleType)
                    {
                        XmlSchemaSimpleType oSchemaSimpleType = (XmlSchemaSimpleType)obj;
                        if (oSchemaSimpleType.TypeCode == XmlTypeCode.String)
                        {
                            if (oSchemaSimpleType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
                            {
                                // This is the same facet join as in gsConvertSchemaToElementXML.
                                // One facet "X" yields " ;X".
                                string sFacets = " ";
                                foreach (XmlSchemaObject oType in ((XmlSchemaSimpleTypeRestriction)oSchemaSimpleType.Content).Facets)
                                {
                                    XmlSchemaFacet oFacet = (XmlSchemaFacet)oType;
                                    if (!string.IsNullOrEmpty(sFacets))
                                        sFacets += ";";

                                    if (!string.IsNullOrEmpty(oFacet.Value))
                                        sFacets += oFacet.Value;
                                }

                                ofsElementXML.bAppend("<ELEMENT>");
                                ofsElementXML.bAppend("<NAME>");
                                ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                ofsElementXML.bAppend("</NAME>");
                                ofsElementXML.bAppend("<TYPE>");
                                ofsElementXML.bAppend("LISTCOMBO");
                                ofsElementXML.bAppend("</TYPE>");
                                ofsElementXML.bAppend("<DATA>");
                                ofsElementXML.bAppend(sFacets);
                                ofsElementXML.bAppend("</DATA>");
                                ofsElementXML.bAppend("</ELEMENT>");
                            }
                            else
                            {
                                ofsElementXML.bAppend("<ELEMENT>");
                                ofsElementXML.bAppend("<NAME>");
                                ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                ofsElementXML.bAppend("</NAME>");
                                ofsElementXML.bAppend("<TYPE>");
                                ofsElementXML.bAppend("INPUT");
                                ofsElementXML.bAppend("</TYPE>");
                                ofsElementXML.bAppend("</ELEMENT>");
                            }
                        }
                        else if (oSchemaSimpleType.TypeCode == XmlTypeCode.NormalizedString)
                        {
                            ofsElementXML.bAppend("<ELEMENT>");
                            ofsElementXML.bAppend("<NAME>");
                            ofsElementXML.bAppend(oSchemaSimpleType.Name);
                            ofsElementXML.bAppend("</NAME>");
                            ofsElementXML.bAppend("<TYPE>");
                            ofsElementXML.bAppend("INPUT");
                            ofsElementXML.bAppend("</TYPE>");
                            ofsElementXML.bAppend("</ELEMENT>");
                        }
                    }
                }
            }
            ofsElementXML.bAppend("</ELEMENTS>");

            // The buffer always holds at least "<ELEMENTS></ELEMENTS>", so this branch is always
            // taken and the result is a <wfDialogPage>.
            if (!string.IsNullOrEmpty(ofsElementXML.sString))
            {
                XmlDocument oXML = new XmlDocument();
                Boolean bFirst = true;

                oXML.LoadXml(ofsElementXML.sString);

                ofsDialogXML.bAppend("<wfDialogPage>");

                foreach (XmlNode oNode in oXML.SelectSingleNode("ELEMENTS").ChildNodes)
                {
                    // Each field uses the schema name as both DESC and NAME, so the label shown is
                    // not translated.
                    string sField;

                    sField = "<wfDialogField>";
                    sField += "<DESC>";
                    sField += oNode.SelectSingleNode("NAME").InnerText;
                    sField += "</DESC>";
                    sField += "<NAME>";
                    sField += oNode.SelectSingleNode("NAME").InnerText;
                    sField += "</NAME>";
                    sField += "<TYPE>";
                    sField += oNode.SelectSingleNode("TYPE").InnerText;
                    sField += "</TYPE>";

                    // Only LISTCOMBO entries carry a DATA node, so DATA is read only here, and the
                    // same list is used for both DATA and SRC. Reading DATA for other types would
                    // return null.
                    switch (oNode.SelectSingleNode("TYPE").InnerText)
                    {
                        case "LISTCOMBO":
                            sField += "<DATA>";
                            sField += oNode.SelectSingleNode("DATA").InnerText;
                            sField += "</DATA>";
                            sField += "<SRC>";
                            sField += oNode.SelectSingleNode("DATA").InnerText;
                            sField += "</SRC>";
                            break;
                        default:
                            break;
                    }

                    sField += "</wfDialogField>";

                    // bFirst toggles for each field: true opens a row, false closes it. Three
                    // fields give row(f1,f2) and then row(f3) left open for the step below.
                    if (bFirst)
                    {
                        ofsDialogXML.bAppend("<wfDialogRow>");
                        ofsDialogXML.bAppend(sField);

                        bFirst = false;
                    }
                    else
                    {
                        ofsDialogXML.bAppend(sField);

                        ofsDialogXML.bAppend("</wfDialogRow>");
                        bFirst = true;
                    }
                }

                // An odd field count leaves the last row open. It is closed with an empty field
                // spanning two columns, so every row lines up to two columns.
                if (!bFirst)
                    ofsDialogXML.bAppend("<wfDialogField COLSPAN=\"2\"></wfDialogField></wfDialogRow>");

                ofsDialogXML.bAppend("</wfDialogPage>");
            }
            //-------------------------------------------------------------------------
            return ofsDialogXML.sString;
        }


        /// <summary>
        /// Erstellt ein XML der verfügbaren Elemente anhand des XSD Schemas..
        /// </summary>
        /// <param name="oClientInfo">Clientinfo des Aktuellen users.</param>
        private string msBuildSchemaElementList(ClientInfo oClientInfo, XmlSchemaSet oSchemaSet, string sSchemaName, int lAmazonProductID, string sParentElement = "")
        {
            // Serves gbBuildPossibleProperties. Unlike gsConvertSchemaToElementXML, the root
            // element is expanded with the real product ID, so the msRefListNames check in
            // mbGetDialogElement looks up that product's stored values.
            Sys.Tools.FastString ofsElementXML = new Sys.Tools.FastString();
            //-------------------------------------------------------------------------
            XmlSchemaElement oSchemaElement;

            ofsElementXML.bAppend("<ELEMENTS>");
            foreach (XmlSchema oSchem in oSchemaSet.Schemas())
            {
                foreach (object obj in oSchem.Items)
                {
                    // An empty parent lists the root element and named top-level simple types. A
                    // parent name lists only the children of that nested element.
                    if (string.IsNullOrEmpty(sParentElement))
                    {
                        //-------------------------------------------------------------------------
                        //element im schema
                        //-------------------------------------------------------------------------
                        if (obj is XmlSchemaElement)
                        {
                            // sSchemaName already has ".xsd" removed by the caller and must match
                            // a top-level element name exactly.
                            if (((XmlSchemaElement)obj).Name == sSchemaName)
                                mbGetDialogElement(oClientInfo, oSchemaSet, (XmlSchemaElement)obj, ofsElementXML, lAmazonProductID, false);
                        }
                        //-------------------------------------------------------------------------
                        //simple datatyp im schema
                        //-------------------------------------------------------------------------
                        else if (obj is XmlSchemaSimpleType)
                        {
                            XmlSchemaSimpleType oSchemaSimpleType = (XmlSchemaSimpleType)obj;
                            if (oSchemaSimpleType.TypeCode == XmlTypeCode.String)
                            {
                                if (oSchemaSimpleType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
                                {
                                    string sFacets = " ";
                                    foreach (XmlSchemaObject oType in ((XmlSchemaSimpleTypeRestriction)oSchemaSimpleType.Content).Facets)
                                    {
                                        XmlSchemaFacet oFacet = (XmlSchemaFacet)oType;
                                        if (!string.IsNullOrEmpty(sFacets))
                                            sFacets += ";";

                                        if (!string.IsNullOrEmpty(oFacet.Value))
                                            sFacets += oFacet.Value;
                                    }

                                    ofsElementXML.bAppend("<ELEMENT>");
                                    ofsElementXML.bAppend("<NAME>");
                                    ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                    ofsElementXML.bAppend("</NAME>");
                                    ofsElementXML.bAppend("<TYPE>");
                                    ofsElementXML.bAppend("LISTCOMBO");
                                    ofsElementXML.bAppend("</TYPE>");
                                    ofsElementXML.bAppend("<DATA>");
                                    ofsElementXML.bAppend(sFacets);
                                    ofsElementXML.bAppend("</DATA>");
                                    ofsElementXML.bAppend("</ELEMENT>");
                                }
                                else
                                {
                                    ofsElementXML.bAppend("<ELEMENT>");
                                    ofsElementXML.bAppend("<NAME>");
                                    ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                    ofsElementXML.bAppend("</NAME>");
                                    ofsElementXML.bAppend("<TYPE>");
                                    ofsElementXML.bAppend("INPUT");
                                    ofsElementXML.bAppend("</TYPE>");
                                    ofsElementXML.bAppend("</ELEMENT>");
                                }
                            }
                            else if (oSchemaSimpleType.TypeCode == XmlTypeCode.NormalizedString)
                            {
                                // Unlike the other two builders, restricted normalizedString types
                                // become LISTCOMBO entries here, with the same " ;A;B" style facet
                                // join.
                                if (oSchemaSimpleType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
                                {
                                    string sFacets = " ";
                                    foreach (XmlSchemaObject oType in ((XmlSchemaSimpleTypeRestriction)oSchemaSimpleType.Content).Facets)
                                    {
                                        XmlSchemaFacet oFacet = (XmlSchemaFacet)oType;
                                        if (!string.IsNullOrEmpty(sFacets))
                                            sFacets += ";";

                                        if (!string.IsNullOrEmpty(oFacet.Value))
                                            sFacets += oFacet.Value;
                                    }

                                    ofsElementXML.bAppend("<ELEMENT>");
                                    ofsElementXML.bAppend("<NAME>");
                                    ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                    ofsElementXML.bAppend("</NAME>");
                                    ofsElementXML.bAppend("<TYPE>");
                                    ofsElementXML.bAppend("LISTCOMBO");
                                    ofsElementXML.bAppend("</TYPE>");
                                    ofsElementXML.bAppend("<DATA>");
                                    ofsElementXML.bAppend(sFacets);
                                    ofsElementXML.bAppend("</DATA>");
                                    ofsElementXML.bAppend("</ELEMENT>");
                                }
                                else
                                {
                                    ofsElementXML.bAppend("<ELEMENT>");
                                    ofsElementXML.bAppend("<NAME>");
                                    ofsElementXML.bAppend(oSchemaSimpleType.Name);
                                    ofsElementXML.bAppend("</NAME>");
                                    ofsElementXML.bAppend("<TYPE>");
                                    ofsElementXML.bAppend("INPUT");
                                    ofsElementXML.bAppend("</TYPE>");
                                    ofsElementXML.bAppend("</ELEMENT>");
                                }
                            }
                        }
                    }
                    else
                    {
                        if (obj is XmlSchemaElement)
                        {
                            // moFindParentElement returns the first match in depth-first order
                            // within each top-level element. If several top-level elements contain
                            // the name, each of them adds its expansion.
                            oSchemaElement = moFindParentElement(oClientInfo, ref oSchemaSet, (XmlSchemaElement)obj, sParentElement);
                            if (oSchemaElement != null)
                                mbGetDialogElement(oClientInfo, oSchemaSet, oSchemaElement, ofsElementXML, 0, true);
                        }
                    }
                }
            }
            ofsElementXML.bAppend("</ELEMENTS>");

            return ofsElementXML.sString;
        }


        /// <summary>
        /// Turns the element list into the ";"-separated lists of still-allowed properties. Each
        /// allowed entry adds ";"+translated name to sSrc and ";"+schema name to sData, so a
        /// non-empty result starts with ";". It reports true once all entries are processed.
        /// </summary>
        private bool mbBuildPropertieList(ClientInfo oClientInfo, string sElementXML, int lAmazonProductID, ref string sSrc, ref string sData, string sParentElement)
        {
            XmlDocument oElementXML = new XmlDocument();
            oElementXML.LoadXml(sElementXML);

            string sName;
            string sDesc;
            int lMax;
            bool bIgnore;

            foreach (XmlNode xnChildNode in oElementXML.SelectSingleNode("ELEMENTS").ChildNodes)
            {
                bIgnore = true;

                // "Parentage" is never offered, matching mbGetDialogElement, which never emits it.
                sName = xnChildNode.SelectSingleNode("NAME").InnerText;
                if (sName == "Parentage")
                    continue;

                if (string.IsNullOrEmpty(sName))
                {
                    continue;
                }

                // Entries without MAX make SelectSingleNode return null. The exception is caught
                // and lMax becomes 0, which means no limit.
                try
                {
                    lMax = xnChildNode.SelectSingleNode("MAX").InnerText.glCInt();
                }
                catch
                {
                    lMax = 0;
                }

                // For an entry with MAX 1 and one stored row for the same product, name and
                // parent, the count reaches the limit and the property is dropped from both lists.
                // With no stored row, it stays.
                if (lMax > 0)
                {
                    string sCondition = "PropertyName=" + sName.gsStr2Sql() + " AND ProductID=" + lAmazonProductID.ToString();
                    if (string.IsNullOrEmpty(sParentElement))
                        sCondition = sCondition.gsClauseAnd("PropertyParent IS NULL");
                    else
                        sCondition = sCondition.gsClauseAnd("PropertyParent=" + sParentElement.gsStr2Sql());

                    // The count uses the same product, name and parent key that
                    // gbCheckRequieredProperties uses when inserting, so rows seeded there count
                    // toward the limit.
                    if (DataMethods.glGetDBCount(oClientInfo, "tdAmazonProductProperties", sCondition, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) >= lMax)
                        bIgnore = false;
                }

                if (bIgnore == true)
                {
                    // sSrc and sData are built in step, so the n-th display name in sSrc belongs
                    // to the n-th schema name in sData.
                    sDesc = Tools.gsGetNameTranslation(oClientInfo, sName);
                    sSrc = sSrc + ";" + sDesc;
                    sData = sData + ";" + sName;
                }
            }

            return true;
        }

        /// <summary>
        /// Receives schema read and compile events and does nothing with them, which means schema
        /// errors and warnings are dropped and never stop processing.
        /// </summary>
        private static void mValidationCallBack(object sender, ValidationEventArgs args)
        {
        }


        /// <summary>
        /// Depth-first search below oElement for the element whose Name, or RefName when Name is
        /// null, equals sParentName. It returns the first match, or null. The search descends only
        /// through sequence and choice particles of complex types.
        /// </summary>
        private XmlSchemaElement moFindParentElement(ClientInfo oClientInfo, ref XmlSchemaSet oSchemaSet, XmlSchemaElement oElement, string sParentName)
        {
            // Compare with Name, otherwise with Ref Name
            if (oElement.Name != null)
            {
                // A named element is compared by Name only. Its RefName is used only when Name is
                // null, which is the case for ref="..." elements.
                if (oElement.Name == sParentName)
                    return oElement;
            }
            else if (oElement.RefName != null)
            {
                if (oElement.RefName.Name == sParentName)
                    return oElement;
            }

            // Check if the element type is XmlSchemaComplexType (i.e. XmlSchemaSequence)
            if (oElement.ElementSchemaType is XmlSchemaComplexType)
            {
                // ElementSchemaType is filled in by Compile. For referenced elements it is the
                // type of the referenced global element, so the search can follow references.
                XmlSchemaComplexType oComplexType = (XmlSchemaComplexType)oElement.ElementSchemaType;
                if (oComplexType.Particle != null)
                {
                    // it is XmlSchemaSequence type
                    if (oComplexType.Particle is XmlSchemaSequence)
                    {
                        XmlSchemaSequence oSequence = (XmlSchemaSequence)oComplexType.Particle;
                        foreach (object item in oSequence.Items)
                        {
                            // Nested choices inside a sequence are not searched, so a parent that
                            // only occurs inside such a choice is not found from here.
                            if (item.GetType() == typeof(XmlSchemaChoice)) // It is child XmlSchemaChoice (among XmlSchemaElements), just ignore.
                                continue;
                            // The as cast yields null for sequence items that are not elements.
                            // Reading IsAbstract on the next line assumes that only elements and
                            // choices occur.
                            XmlSchemaElement oChildElement = item as XmlSchemaElement;

                            // Skip abstract element
                            if (oChildElement.IsAbstract == true)
                                continue;

                            XmlSchemaElement oParentElement = moFindParentElement(oClientInfo, ref oSchemaSet, oChildElement, sParentName);
                            if (oParentElement != null)
                                return oParentElement;
                        }
                    }
                    else if (oComplexType.Particle is XmlSchemaChoice)
                    {
                        XmlSchemaChoice oChoice = (XmlSchemaChoice)oComplexType.Particle;
                        foreach (XmlSchemaObject oSchemaObject in oChoice.Items)
                        {
                            // A choice is assumed to hold only elements; any other particle type
                            // would make this cast throw.
                            XmlSchemaElement oChildElement = (XmlSchemaElement)oSchemaObject;

                            // Skip abstract element
                            if (oChildElement.IsAbstract == true)
                                continue;

                            XmlSchemaElement oParentElement = moFindParentElement(oClientInfo, ref oSchemaSet, oChildElement, sParentName);
                            if (oParentElement != null)
                                return oParentElement;
                        }
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Appends the entries for oElement to ofsDialog. Complex sequences expand into their
        /// children or become a BUTTON, choices become a LISTCOMBO of alternatives, and simple
        /// types become INPUT, LISTCOMBO or CHECKBOX. It reports true on every path, including
        /// skipped elements. The buffer itself is the record of visited names.
        /// </summary>
        private bool mbGetDialogElement(ClientInfo oClientInfo, XmlSchemaSet oSchemaSet, XmlSchemaElement oElement, Sys.Tools.FastString ofsDialog, int lAmazonProductID, bool bIsParentElement)
        {
            // Check if the element is already defined and has name
            if (oElement.Name != null)
            {
                // A name already written as <NAME>x</NAME> is not added again, so the first
                // occurrence in walk order wins. A positive result from InStr means the text was
                // found.
                if (StringFunctions.InStr(-1, ofsDialog.sString, "<NAME>" + oElement.Name + "</NAME>") > 0)
                    return true;

                // A name that an earlier choice listed as a referenced alternative is skipped
                // unless the product already has a row whose PropertyValue is that name. For
                // example, if the choice lists "Shirt" and product 12 has no stored value "Shirt",
                // the "Shirt" entries are omitted.
                if ((StringFunctions.InStr(-1, msRefListNames, ";" + oElement.Name + ";") > 0))
                {
                    // Prüfen ob dieses Product schon existiert
                    if (DataMethods.gbDBExists(oClientInfo, "RecordID", "tdAmazonProductProperties", "ProductID=" + lAmazonProductID.ToString() + " AND PropertyValue=" + oElement.Name.gsStr2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
                        return true;
                }

                // Ignore Parentage Element
                if (oElement.Name == "Parentage")
                    return true;
            }

            // Check if the element is already defined and has RefName
            if (oElement.RefName != null && !string.IsNullOrEmpty(oElement.RefName.Name))
            {
                // Reference elements have a null Name, so duplicates are checked here by their
                // RefName instead.
                if (StringFunctions.InStr(-1, ofsDialog.sString, "<NAME>" + oElement.RefName.Name + "</NAME>") > 0)
                    return true;
            }


            // Check if the element type is XmlSchemaComplexType (i.e. XmlSchemaSequence)
            if (oElement.ElementSchemaType is XmlSchemaComplexType)
            {
                XmlSchemaComplexType oComplexType = (XmlSchemaComplexType)oElement.ElementSchemaType;
                if (oComplexType.Particle != null)
                {
                    // it is XmlSchemaSequence type
                    if (oComplexType.Particle is XmlSchemaSequence)
                    {
                        // A referenced complex element becomes a single BUTTON entry with REFLIST
                        // -1 instead of expanding its children. A root reached through a parent
                        // name is expanded even when it is a reference.
                        if (oElement.RefName.Name.bIsNotNullOrEmpty() && !bIsParentElement)
                        {
                            ofsDialog.bAppend("<ELEMENT>");
                            ofsDialog.bAppend("<NAME>");
                            ofsDialog.bAppend(oElement.RefName.Name);
                            ofsDialog.bAppend("</NAME>");
                            ofsDialog.bAppend("<TYPE>BUTTON</TYPE>");
                            ofsDialog.bAppend("<REFLIST>");
                            ofsDialog.bAppend("-1");
                            ofsDialog.bAppend("</REFLIST>");
                            // MaxOccurs is a decimal and defaults to 1, so MAX is nearly always
                            // written. For "unbounded" it holds decimal.MaxValue.
                            if (oElement.MaxOccurs > 0)
                                ofsDialog.bAppend("<MAX>" + oElement.MaxOccurs.ToString() + "</MAX>");
                            if (oElement.MinOccurs > 0)
                                ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                            ofsDialog.bAppend("</ELEMENT>");
                        }
                        else
                        {
                            XmlSchemaSequence oSequence = (XmlSchemaSequence)oComplexType.Particle;
                            foreach (object item in oSequence.Items)
                            {
                                if (item.GetType() == typeof(XmlSchemaChoice)) // It is child XmlSchemaChoice (among XmlSchemaElements), just ignore.
                                    continue;
                                XmlSchemaElement oChildElement = item as XmlSchemaElement;

                                // This writes MinOccurs 0 into the shared compiled schema objects.
                                // Every child of an optional parent becomes optional, and the
                                // change stays in oSchemaSet for the rest of the walk.
                                if (oElement.MinOccurs <= 0)
                                {
                                    oChildElement.MinOccurs = 0;
                                }

                                // Skip abstract element
                                if (oChildElement.IsAbstract == false)
                                    mbGetDialogElement(oClientInfo, oSchemaSet, oChildElement, ofsDialog, lAmazonProductID, false);
                            }
                        }
                    }
                    // it is XmlSchemaChoice type
                    else if (oComplexType.Particle is XmlSchemaChoice)
                    {
                        // A choice becomes one LISTCOMBO whose DATA lists the names of its
                        // alternatives.
                        XmlSchemaChoice oChoice = (XmlSchemaChoice)oComplexType.Particle;
                        string sName;
                        string sList = "";
                        bool bIsRef = false;

                        sName = oElement.Name;

                        // An optional choice starts with " ", which leaves a blank first option.
                        // Required A|B gives ";A;B" and optional A|B gives " ;A;B".
                        if (oElement.MinOccurs == 0)
                            sList = " ";

                        foreach (XmlSchemaObject oSchemaObject in oChoice.Items)
                        {
                            XmlSchemaElement oChildElement = (XmlSchemaElement)oSchemaObject;

                            if (oChildElement.RefName.Name.bIsNotNullOrEmpty())
                            {
                                bIsRef = true;
                                msRefListNames = msRefListNames + ";" + oChildElement.RefName.Name + ";";
                            }

                            // The two checks together add exactly one ";" before every item: the
                            // first fires on a non-empty list, and the second fires only when the
                            // list was still empty.
                            if (!string.IsNullOrEmpty(sList))
                                sList += ";";
                            if (string.IsNullOrEmpty(sList))
                                sList += ";";

                            // Referenced alternatives have no Name, so their QualifiedName, which
                            // after Compile carries the referenced name, is listed instead.
                            if (string.IsNullOrEmpty(oChildElement.Name))
                                sList += oChildElement.QualifiedName.Name;
                            else
                                sList += oChildElement.Name;
                        }

                        ofsDialog.bAppend("<ELEMENT>");
                        ofsDialog.bAppend("<NAME>");
                        ofsDialog.bAppend(sName);
                        ofsDialog.bAppend("</NAME>");
                        ofsDialog.bAppend("<TYPE>");
                        ofsDialog.bAppend("LISTCOMBO");
                        ofsDialog.bAppend("</TYPE>");
                        ofsDialog.bAppend("<DATA>");
                        ofsDialog.bAppend(sList);
                        ofsDialog.bAppend("</DATA>");
                        ofsDialog.bAppend("<REFLIST>");
                        // REFLIST is -1 when at least one alternative is a reference, and 0 when
                        // all are inline elements.
                        if (bIsRef)
                            ofsDialog.bAppend("-1");
                        else
                            ofsDialog.bAppend("0");
                        ofsDialog.bAppend("</REFLIST>");
                        if (oElement.MaxOccurs > 0)
                            ofsDialog.bAppend("<MAX>" + oElement.MaxOccurs.ToString() + "</MAX>");
                        if (oElement.MinOccurs > 0)
                            ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                        ofsDialog.bAppend("</ELEMENT>");
                    }
                }
                else
                {
                    // A complex type without a particle, for example simple content with
                    // attributes, is edited as a single INPUT under the reference name or else its
                    // own name.
                    ofsDialog.bAppend("<ELEMENT>");
                    ofsDialog.bAppend("<NAME>");
                    // RefName is XmlQualifiedName.Empty for non-reference elements, so its Name is
                    // "" and the element's own Name is used.
                    if (oElement.RefName.Name != "")
                    {
                        ofsDialog.bAppend(oElement.RefName.Name);
                    }
                    else
                    {
                        ofsDialog.bAppend(oElement.Name);
                    }
                    
                    ofsDialog.bAppend("</NAME>");
                    ofsDialog.bAppend("<TYPE>");
                    ofsDialog.bAppend("INPUT");
                    ofsDialog.bAppend("</TYPE>");
                    if (oElement.MinOccurs > 0)
                        ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                    ofsDialog.bAppend("</ELEMENT>");
                }
            }
            // Element type is XmlSchemaSimpleType and it is normalizedString or String.
            else if (oElement.ElementSchemaType is XmlSchemaSimpleType)
            {
                if (oElement.ElementSchemaType.TypeCode == XmlTypeCode.String
                    || oElement.ElementSchemaType.TypeCode == XmlTypeCode.NormalizedString)
                {
                    // Restricted string types list their facet values. Other string types become a
                    // plain INPUT.
                    if (oElement.ElementSchemaType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
                    {
                        XmlSchemaSimpleType oSchemaSimpleType = (XmlSchemaSimpleType)oElement.ElementSchemaType;
                        string sList = "";

                        if (oElement.MinOccurs == 0)
                            sList = " ";

                        // The cast assumes restricted string types always have a
                        // XmlSchemaSimpleTypeRestriction as their Content.
                        foreach (XmlSchemaObject oType in ((XmlSchemaSimpleTypeRestriction)oSchemaSimpleType.Content).Facets)
                        {
                            XmlSchemaFacet oFacet = (XmlSchemaFacet)oType;
                            // Length and pattern facets are skipped, so in practice the list holds
                            // the enumeration values. A type with only maxLength ends up with ""
                            // or " ".
                            if (!(oFacet is XmlSchemaMaxLengthFacet) && !(oFacet is XmlSchemaMinLengthFacet) && !(oFacet is XmlSchemaPatternFacet))
                            {
                                if (!string.IsNullOrEmpty(sList))
                                    sList += ";";
                                if (string.IsNullOrEmpty(sList))
                                    sList += ";";

                                if (!string.IsNullOrEmpty(oFacet.Value))
                                    sList += oFacet.Value;
                            }
                        }

                        ofsDialog.bAppend("<ELEMENT>");
                        ofsDialog.bAppend("<NAME>");
                        if (oElement.RefName != null && !string.IsNullOrEmpty(oElement.RefName.Name))
                            ofsDialog.bAppend(oElement.RefName.Name);
                        else
                            ofsDialog.bAppend(oElement.Name);
                        ofsDialog.bAppend("</NAME>");
                        ofsDialog.bAppend("<TYPE>");
                        // An empty or blank list means no choices were found and a free INPUT is
                        // used. For example, an optional element with maxLength only gives " " and
                        // therefore an INPUT.
                        if (string.IsNullOrEmpty(sList) || sList == " ")
                            ofsDialog.bAppend("INPUT");
                        else
                            ofsDialog.bAppend("LISTCOMBO");
                        ofsDialog.bAppend("</TYPE>");
                        ofsDialog.bAppend("<DATA>");
                        ofsDialog.bAppend(sList);
                        ofsDialog.bAppend("</DATA>");
                        if (oElement.MaxOccurs > 0)
                            ofsDialog.bAppend("<MAX>" + oElement.MaxOccurs.ToString() + "</MAX>");
                        if (oElement.MinOccurs > 0)
                            ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                        ofsDialog.bAppend("</ELEMENT>");
                    }
                    else
                    {
                        ofsDialog.bAppend("<ELEMENT>");
                        ofsDialog.bAppend("<NAME>");
                        if (oElement.RefName != null && !string.IsNullOrEmpty(oElement.RefName.Name))
                            ofsDialog.bAppend(oElement.RefName.Name);
                        else
                            ofsDialog.bAppend(oElement.Name);
                        ofsDialog.bAppend("</NAME>");
                        ofsDialog.bAppend("<TYPE>");
                        ofsDialog.bAppend("INPUT");
                        ofsDialog.bAppend("</TYPE>");
                        if (oElement.MaxOccurs > 0)
                            ofsDialog.bAppend("<MAX>" + oElement.MaxOccurs.ToString() + "</MAX>");
                        if (oElement.MinOccurs > 0)
                            ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                        ofsDialog.bAppend("</ELEMENT>");
                    }
                }
                else if (oElement.ElementSchemaType.TypeCode == XmlTypeCode.Decimal
                    || oElement.ElementSchemaType.TypeCode == XmlTypeCode.PositiveInteger)
                {
                    ofsDialog.bAppend("<ELEMENT>");
                    ofsDialog.bAppend("<NAME>");
                    if (oElement.RefName != null && !string.IsNullOrEmpty(oElement.RefName.Name))
                        ofsDialog.bAppend(oElement.RefName.Name);
                    else
                        ofsDialog.bAppend(oElement.Name);
                    ofsDialog.bAppend("</NAME>");
                    ofsDialog.bAppend("<TYPE>");
                    ofsDialog.bAppend("INPUT");
                    ofsDialog.bAppend("</TYPE>");
                    if (oElement.MaxOccurs > 0)
                        ofsDialog.bAppend("<MAX>" + oElement.MaxOccurs.ToString() + "</MAX>");
                    if (oElement.MinOccurs > 0)
                        ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                    ofsDialog.bAppend("</ELEMENT>");
                }
                else if (oElement.ElementSchemaType.TypeCode == XmlTypeCode.Boolean)
                {
                    ofsDialog.bAppend("<ELEMENT>");
                    ofsDialog.bAppend("<NAME>");
                    if (oElement.RefName != null && !string.IsNullOrEmpty(oElement.RefName.Name))
                        ofsDialog.bAppend(oElement.RefName.Name);
                    else
                        ofsDialog.bAppend(oElement.Name);
                    ofsDialog.bAppend("</NAME>");
                    ofsDialog.bAppend("<TYPE>");
                    // Boolean simple types become a CHECKBOX. Like the other entries, they carry
                    // MAX and, when MinOccurs is above 0, REQUIERED.
                    ofsDialog.bAppend("CHECKBOX");
                    ofsDialog.bAppend("</TYPE>");
                    if (oElement.MaxOccurs > 0)
                        ofsDialog.bAppend("<MAX>" + oElement.MaxOccurs.ToString() + "</MAX>");
                    if (oElement.MinOccurs > 0)
                        ofsDialog.bAppend("<REQUIERED>-1</REQUIERED>");
                    ofsDialog.bAppend("</ELEMENT>");
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the data node for the whole product, using variant 0.
        /// </summary>
        public Sys.Xml.XmlNode goBuildProductDetailDataXmlNode(ClientInfo oClientInfo, string sSchema, string sXSDName, Sys.Xml.XmlDocument oXmlDocument, int lProductID)
        {
            return goBuildProductDetailDataXmlNode(oClientInfo, sSchema, sXSDName, oXmlDocument, lProductID, 0);
        }

        /// <summary>
        /// Builds the XML for the element named by sSchema, filled with this product's or variant's
        /// values, and returns it as a node created through oXmlDocument. It returns null, with an
        /// error queued, when no schema could be read.
        /// </summary>
        public Sys.Xml.XmlNode goBuildProductDetailDataXmlNode(ClientInfo oClientInfo, string sSchema, string sXSDName, Sys.Xml.XmlDocument oXmlDocument, int lProductID, int lVariantID)
        {
            XmlSchema oSchema;
            XmlSchemaSet oSchemaSet;
            XmlTextReader oTextReader;
            string sSchemaLocation;
            try
            {
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_4_1/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            catch
            {
                sSchemaLocation = "https://images-na.ssl-images-amazon.com/images/G/01/rainier/help/xsd/release_1_9/" + sXSDName;
                oTextReader = new XmlTextReader(sSchemaLocation);
                oTextReader.DtdProcessing = DtdProcessing.Ignore;
                oSchema = XmlSchema.Read(oTextReader, mValidationCallBack);
            }
            oTextReader.Close();

            string sNodeXML = "";

            //-------------------------------------------------------------------------
            //gibt es keine definition wird hier abgebrochen.
            //-------------------------------------------------------------------------
            if (oSchema == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "XSD Definitionen konnten nicht geladen werden"));
                return null;
            }
            //-------------------------------------------------------------------------
            //schema Definition ins set.
            //-------------------------------------------------------------------------
            oSchemaSet = new XmlSchemaSet();
            oSchemaSet.ValidationEventHandler += new ValidationEventHandler(mValidationCallBack);
            oSchemaSet.XmlResolver = new XmlUrlResolver();
            //-------------------------------------------------------------------------
            //Definitionen hinzufügen und kompileren.
            //-------------------------------------------------------------------------
            oSchemaSet.Add(oSchema);
            oSchemaSet.Compile();

            Sys.Xml.XmlNode oNode;

            foreach (XmlSchema oSchem in oSchemaSet.Schemas())
            {
                foreach (object obj in oSchem.Items)
                {
                    //-------------------------------------------------------------------------
                    //element im schema
                    //-------------------------------------------------------------------------
                    if (obj is XmlSchemaElement)
                    {
                        // Only the top-level element whose name equals the file name without
                        // ".xsd" is serialized. If none matches, sNodeXML stays empty.
                        if (((XmlSchemaElement)obj).Name == (sSchema.Replace(".xsd", "", true)))
                            sNodeXML = msGetNodeValue(oClientInfo, (XmlSchemaElement)obj, lProductID, lVariantID, "");
                    }
                }
            }

            // The generated string has no single guaranteed root, so it is parsed inside a
            // SUBELEMENT wrapper element that the document creates.
            oNode = oXmlDocument.createElement("SUBELEMENT");
            oNode.innerXml = sNodeXML;

            // The wrapper is not returned. Instead the first node in it named after the schema
            // root is selected, so the caller gets the root element of the generated product XML.
            return oNode.selectSingleNode("//" + (sSchema.Replace(".xsd", "", true)));
        }

        private string msGetNodeValue(ClientInfo oClientInfo, XmlSchemaElement oSchemaElement, int lProductID, string sParentName)
        {
            return msGetNodeValue(oClientInfo, oSchemaElement, lProductID, 0, sParentName);
        }

        /// <summary>
        /// Recursively builds the XML text for oSchemaElement. sParentName is the stored
        /// PropertyParent for rows beneath a referenced element, and it is empty at top level.
        /// Elements without a value produce "", and container elements are written only when some
        /// child produced output.
        /// </summary>
        private string msGetNodeValue(ClientInfo oClientInfo, XmlSchemaElement oSchemaElement, int lProductID, int lVariantID, string sParentName)
        {
            string sOut = "";

            // Check if the element type is XmlSchemaComplexType (i.e. XmlSchemaSequence)
            if (oSchemaElement.ElementSchemaType is XmlSchemaComplexType)
            {
                XmlSchemaComplexType oComplexType = (XmlSchemaComplexType)oSchemaElement.ElementSchemaType;
                if (oComplexType.Particle != null)
                {
                    // it is XmlSchemaSequence type
                    if (oComplexType.Particle is XmlSchemaSequence)
                    {
                        // A referenced sequence becomes the new parent scope. Its children are
                        // looked up with PropertyParent equal to the reference name, and the
                        // output is wrapped in that name.
                        if (oSchemaElement.RefName.Name.bIsNotNullOrEmpty())
                        {
                            foreach (object item in ((XmlSchemaSequence)oComplexType.Particle).Items)
                            {
                                if (item.GetType() == typeof(XmlSchemaChoice)) // It is child XmlSchemaChoice (among XmlSchemaElements), just ignore.
                                    continue;
                                XmlSchemaElement oChildElement = item as XmlSchemaElement;

                                sOut += msGetNodeValue(oClientInfo, oChildElement, lProductID, lVariantID, oSchemaElement.RefName.Name);
                            }
                            // Empty child output suppresses the wrapper, so containers with no
                            // stored values do not appear in the data XML.
                            if (!string.IsNullOrEmpty(sOut))
                            {
                                sOut = "<" + oSchemaElement.RefName.Name + ">" + sOut;
                                sOut = sOut + "</" + oSchemaElement.RefName.Name + ">";
                            }
                        }
                        else
                        {
                            // An inline sequence keeps the current parent scope, so its children's
                            // rows are looked up under the same PropertyParent as the sequence
                            // itself.
                            XmlSchemaSequence oSequence = (XmlSchemaSequence)oComplexType.Particle;
                            foreach (XmlSchemaObject oType in oSequence.Items)
                            {
                                // The direct cast assumes this sequence holds only elements. Any
                                // other particle type would make it throw.
                                XmlSchemaElement oChildElement = (XmlSchemaElement)oType;
                                // Skip abstract element
                                if (oChildElement.IsAbstract == false)
                                    sOut += msGetNodeValue(oClientInfo, oChildElement, lProductID, lVariantID, sParentName);
                            }
                            if (!string.IsNullOrEmpty(sOut))
                            {
                                sOut = "<" + oSchemaElement.Name + ">" + sOut;
                                sOut = sOut + "</" + oSchemaElement.Name + ">";
                            }
                        }
                    }
                    // it is XmlSchemaChoice type
                    else if (oComplexType.Particle is XmlSchemaChoice)
                    {
                        // A referenced choice produces no output, so sOut stays "".
                        if (oSchemaElement.RefName.Name.bIsNotNullOrEmpty())
                        {

                        }
                        else
                        {
                            string sName;
                            string sListItemsOut;
                            string sFacetValue;

                            XmlSchemaChoice oChoice = (XmlSchemaChoice)oComplexType.Particle;

                            sName = oSchemaElement.Name;
                            sListItemsOut = "";

                            // The stored PropertyValue of a choice names the chosen alternative. A
                            // missing row leaves the configured default, the empty string passed
                            // here.
                            if (string.IsNullOrEmpty(sParentName))
                                sFacetValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProductProperties", "ProductID=" + lProductID.ToString() + " AND PropertyName=" + oSchemaElement.Name.gsStr2Sql() + " AND PropertyParent IS NULL", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            else
                                sFacetValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProductProperties", "ProductID=" + lProductID.ToString() + " AND PropertyName=" + oSchemaElement.Name.gsStr2Sql() + " AND PropertyParent=" + sParentName.gsStr2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            foreach (object item in oChoice.Items)
                            {
                                if (item.GetType() == typeof(XmlSchemaChoice)) // It is child XmlSchemaChoice (among XmlSchemaElements), just ignore.
                                    continue;

                                XmlSchemaElement oChildElement = item as XmlSchemaElement;

                                // Only referenced alternatives whose name equals the stored value
                                // are expanded, with that name as the new parent scope. Inline
                                // alternatives are never expanded.
                                if (oChildElement.RefName.Name.bIsNotNullOrEmpty())
                                {
                                    // Skip non-selected item. Compare only Ref Name.
                                    if (oChildElement.RefName.Name == sFacetValue)
                                    {
                                        sListItemsOut += msGetNodeValue(oClientInfo, oChildElement, lProductID, lVariantID, oChildElement.RefName.Name);
                                    }
                                }
                            }
                            // "ProductType" is still written when the chosen alternative produced
                            // no content. A stored value "Shirt" gives
                            // <ProductType><Shirt></Shirt></ProductType>, and no value gives an
                            // empty <ProductType></ProductType>.
                            if (oSchemaElement.Name == "ProductType" && string.IsNullOrEmpty(sListItemsOut))
                            {
                                if (string.IsNullOrEmpty(sFacetValue))
                                    sOut = "<" + oSchemaElement.Name + "></" + oSchemaElement.Name + ">";
                                else
                                {
                                    sOut = "<" + oSchemaElement.Name + "><" + sFacetValue + "></" + sFacetValue + ">";
                                    sOut = sOut + "</" + oSchemaElement.Name + ">";
                                }
                            }
                            else if (sListItemsOut.bIsNotNullOrEmpty())
                            {
                                sOut = "<" + oSchemaElement.Name + ">";
                                sOut += sListItemsOut;
                                sOut = sOut + "</" + oSchemaElement.Name + ">";
                            }
                            else
                            {
                                // If nothing was selected or expanded, the raw stored value is
                                // written as text. With no value, this still emits an empty
                                // element.
                                sOut = "<" + oSchemaElement.Name + ">" + sFacetValue;
                                sOut = sOut + "</" + oSchemaElement.Name + ">";
                            }
                        }
                    }
                    else
                    {
                        // Unexpected type
                        string sFacetValue = "";

                        // For complex types with some other kind of particle, the stored value is
                        // written as text, and the element is left out when no value is stored.
                        if (string.IsNullOrEmpty(sParentName))
                            sFacetValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProductProperties", "ProductID=" + lProductID.ToString() + " AND PropertyName=" + oSchemaElement.Name.gsStr2Sql() + " AND PropertyParent IS NULL", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        else
                            sFacetValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProductProperties", "ProductID=" + lProductID.ToString() + " AND PropertyName=" + oSchemaElement.Name.gsStr2Sql() + " AND PropertyParent=" + sParentName.gsStr2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        if (!string.IsNullOrEmpty(sFacetValue))
                        {
                            sOut = "<" + oSchemaElement.Name + ">" + sFacetValue;
                            sOut = sOut + "</" + oSchemaElement.Name + ">";
                        }
                    }
                }
                else
                {
                    // A complex type without a particle takes its value from the stored row under
                    // the reference name, or else under its own name.
                    string sChoice;
                    if (oSchemaElement.RefName.Name.bIsNotNullOrEmpty())
                        sChoice = oSchemaElement.RefName.Name;
                    else
                        sChoice = oSchemaElement.Name;

                    string sFacetValue = "";

                    if (string.IsNullOrEmpty(sParentName))
                        sFacetValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProductProperties", "ProductID=" + lProductID.ToString() + " AND PropertyName=" + sChoice.gsStr2Sql() + " AND PropertyParent IS NULL", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    else
                        sFacetValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProductProperties", "ProductID=" + lProductID.ToString() + " AND PropertyName=" + sChoice.gsStr2Sql() + " AND PropertyParent=" + sParentName.gsStr2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // "ProductType" is written with the stored value as an empty child element,
                    // for example <ProductType><Shirt/></ProductType>. This happens even when the
                    // value is empty.
                    if (sChoice == "ProductType")
                        sOut = "<" + sChoice + "><" + sFacetValue + "/></" + sChoice + ">";
                    else if (!string.IsNullOrEmpty(sFacetValue))
                    {
                        string sData = "<" + sChoice;

                        // The four age-recommendation elements get a unitOfMeasure attribute of
                        // "years". Every other element is written without attributes.
                        if (sChoice == "MinimumManufacturerAgeRecommended")
                            sData += " unitOfMeasure=\"years\"";
                        if (sChoice == "MaximumManufacturerAgeRecommended")
                            sData += " unitOfMeasure=\"years\"";
                        if (sChoice == "MinimumMerchantAgeRecommended")
                            sData += " unitOfMeasure=\"years\"";
                        if (sChoice == "MaximumMerchantAgeRecommended")
                            sData += " unitOfMeasure=\"years\"";

                        sData = sData + ">" + sFacetValue;
                        sData = sData + "</" + sChoice + ">";
                        sOut = sData;
                    }
                }
            }
            // Element type is not a complex type: value comes from the product or variant.
            else
            {
                // Simple-typed elements take their value from the product or variant through Tools
                // instead of from tdAmazonProductProperties. The lookup name is the reference name
                // if there is one, else the element's own name.
                string sChoice;
                if (oSchemaElement.RefName.Name.bIsNotNullOrEmpty())
                {
                    sChoice = oSchemaElement.RefName.Name;
                }
                else
                {
                    sChoice = oSchemaElement.Name;
                }

                // lVariantID and sParentName are passed through. An empty result leaves the
                // element out, and a non-empty one is wrapped in the lookup name.
                sOut = Tools.gsGetProductOrVariantValue(oClientInfo, lProductID, lVariantID, sChoice, sParentName);

                if (sChoice == "ProductType" && oSchemaElement.ElementSchemaType is XmlSchemaComplexType)
                    sOut = "<" + sChoice + "><" + sOut + "/></" + sChoice + ">";
                else if (!string.IsNullOrEmpty(sOut))
                {
                    sOut = "<" + sChoice + ">" + sOut;
                    sOut = sOut + "</" + sChoice + ">";
                }
            }

            // The returned text is a fragment that may be empty and may hold several siblings.
            // Callers join fragments and add wrappers themselves.
            return sOut;
        }
    }
}
