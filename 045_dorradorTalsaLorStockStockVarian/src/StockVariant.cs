/*
 * Finds, creates and describes product variants and saves the prices, discounts, stock limits,
 * validity and active flags that hang off them. A variant is a row in tdProductVariants, and its
 * dimension values are rows in tdDimensionCombinations under the same VariantID. Combinations come
 * in two encodings: the underscore form "dim-value_dim-value" used by glSetVariantID,
 * glGetVariantID and mrsGetVariantRS, and the "$:$" form whose second field holds "dim$,$value"
 * pairs joined by "$;$", used by gsXMLGetVariant. mrsGetVariantRS is the shared lookup behind
 * both, and the save routines first call gsXMLGetVariant so a variant exists, then glGetVariantID
 * to read its ID. Many public methods catch exceptions, log them through LogSysEvent and return an
 * empty or neutral value instead of throwing.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Stock.StockVariants
{
    public class StockVariant
    {

        #region Variants
        //******************************************************
        //Set, Get and modify Variants  
        //******************************************************

        public static string gsXMLGetVariant(ClientInfo oClientInfo, int lProductID, string sCombinations, string sIdentGroups)
        {
            //Returns or Generates Variant for this ProductID and sCombinations
            //sCombinations uses $:$ and $,$ and $;$ as delimiters
            //retturns an xmldocument string with 
            //-quantity
            //-variantdescription
            //-variantid

            string sXML;
            // Finds or creates the variant for a product and a "$:$"-encoded combination, and
            // returns it as a <Variant> fragment with Quantity, VariantID, VariantDesc,
            // VariantText and IdentGroups. Field 0 is echoed as Quantity, field 1 holds the pairs,
            // and field 3, when present, replaces sIdentGroups. Example: "2$:$5$,$17$;$8$,$3" asks
            // for quantity 2 with dimension 5 set to value 17 and dimension 8 set to value 3.
            // After an exception the transaction is rolled back and an empty string comes back,
            // which glGetMainVariantID reads as "no variant".
            string[] sValues, sValuesCombi, sValues2;
            // lHasCombi holds the upper bound of the pair array, not the number of pairs, so the
            // loop below uses <= to include the last pair.
            int lCounter2, lCounter1, lHasCombi, lVariantID;
            string sCombiValue = "";
            string sQuery;
            string sQuery2;
            string sVariantDesc = "";
            string sMatching;
            string sVariantText;
            int lNextVariantID;

            // Counts of pairs whose dimension has Mandetory equal to -1 versus all other pairs;
            // together they pick lSetMandetory, which decides MainVariantID of a newly created
            // row.
            int lMandetoryTrue = 0;
            int lMandetoryFalse = 0;
            int lTotalDimensions = 0;
            // sDimValues collects every pair in underscore form for the lookup; sAllValues
            // collects only the mandatory pairs, so their own variant can serve as the main
            // variant.
            string sDimValues = "";
            string sAllValues = "";
            // 1 = mandatory and optional dimensions mixed, 2 = only mandatory ones, 3 = none
            // mandatory; set after the loop.
            int lSetMandetory = 0;
            // MainVariantID for a newly created row; 0 means the new variant has no main variant.
            int lMainVariant = 0;

            // VariantText is built as one line per pair, so it has to start empty before the
            // creation loop appends to it.
            sVariantText = "";

            try
            {
                // Template for one combination row; the markers are replaced textually for each
                // pair once the new VariantID is known, so the template itself is never executed.
                sQuery = "Insert into tdDimensionCombinations(VariantID,DimensionID,DimensionValueID) VALUES($1$,$2$,$3$)";

                //split sCombinations
                sValues = StringFunctions.Split(sCombinations, "$:$");

                // Field 0 is passed through unchanged into the Quantity element of the result; it
                // takes no part in the lookup.
                sMatching = sValues[0];
                // Field 1 split into single "dim$,$value" entries; an input without a "$:$"
                // separator has no field 1 and ends in the catch block.
                sValuesCombi = StringFunctions.Split(sValues[1], "$;$");

                //IdentGroups
                if (BasicFunctions.UBound(sValues) > 2)
                    sIdentGroups = sValues[3];

                sDimValues = "";
                sAllValues = "";

                // Loops over all pairs to validate them and to build the underscore strings before
                // any database lookup of the variant happens.
                lHasCombi = BasicFunctions.UBound(sValuesCombi);
                for (lCounter2 = 0; lCounter2 <= lHasCombi; lCounter2++)
                {
                    if (lTotalDimensions > 0)
                        sCombiValue += " or ";

                    lTotalDimensions++;

                    //split row in combi
                    sValues2 = StringFunctions.Split(sValuesCombi[lCounter2], "$,$");

                    //Check if there is a value for the dimension
                    if (DataTypeFunctions.glCInt(sValues2[1]) == 0)
                    {
                        // A pair whose value converts to 0 means a dimension without a chosen
                        // value. The whole call then returns an empty variant with ID 0 and writes
                        // nothing, even if earlier pairs were fine, so callers reading VariantID
                        // see 0.
                        sXML = "<Variant>";
                        sXML += "<Quantity>";
                        sXML += "0"; //sngCol
                        sXML += "</Quantity>";
                        sXML += "<VariantID>";
                        sXML += "0"; //glVariantID
                        sXML += "</VariantID>";
                        sXML += "<VariantDesc>";
                        sXML += ""; //sVariantDesc
                        sXML += "</VariantDesc>";
                        sXML += "<VariantText>";
                        sXML += ""; //sVariantText
                        sXML += "</VariantText>";
                        sXML += "<IdentGroups>";
                        sXML += ""; //sIdentGroups
                        sXML += "</IdentGroups>";
                        sXML += "</Variant>";
                        return sXML;
                    }

                    sCombiValue += " dc.DimensionID=" + DataTypeFunctions.glCInt(sValues2[0]) + " and dc.DimensionValueID=" + DataTypeFunctions.glCInt(sValues2[1]);

                    // A dimension counts as mandatory when its Mandetory column equals -1; such
                    // pairs are also appended to sAllValues in input order.
                    if (DataMethods.glGetDBValue(oClientInfo, "Mandetory", "tdDimensions", "DimensionID=" + DataTypeFunctions.glCInt(sValues2[0])) == -1)
                    {
                        lMandetoryTrue++;
                        if (sAllValues.bIsNotNullOrEmpty())
                            sAllValues += "_" + sValues2[0] + "-" + sValues2[1];
                        else
                            sAllValues = sValues2[0] + "-" + sValues2[1];
                    }
                    else
                        lMandetoryFalse++;

                    // Every pair, mandatory or not, is appended in input order; pairs 5/17 and 8/3
                    // give "5-17_8-3", the form mrsGetVariantRS expects.
                    if (sDimValues.bIsNotNullOrEmpty())
                        sDimValues += "_" + sValues2[0] + "-" + sValues2[1];
                    else
                        sDimValues = sValues2[0] + "-" + sValues2[1];

                }

                // Decides the main-variant rule: a mix of mandatory and optional dimensions gives
                // 1, only mandatory gives 2, and no mandatory dimension gives 3.
                if (lMandetoryTrue > 0)
                    if (lMandetoryFalse > 0)
                        lSetMandetory = 1;
                    else
                        lSetMandetory = 2;
                else
                    lSetMandetory = 3;

                // For a mixed combination the main variant is the one made only of the mandatory
                // pairs; glSetVariantID returns it or creates it first. This runs before the
                // lookup below and before this method opens its own transaction.
                if (lSetMandetory == 1)
                    lMainVariant = glSetVariantID(oClientInfo, lProductID, sAllValues);

                //#### number of records with found combinations		
                var rsSearch = mrsGetVariantRS(oClientInfo, " VariantID , VariantDesc, VariantText", lProductID, sDimValues);

                //#### Get or generate recordset
                if (rsSearch.EOF)
                {
                    // A new ID is drawn only when no variant matched; for an all-mandatory
                    // combination the new variant becomes its own main variant, for one without
                    // mandatory dimensions MainVariantID stays 0.
                    lNextVariantID = RecordID.glGetNextRecordID(oClientInfo, "tdProductVariants");

                    //#### Sets MainVariantID 
                    if (lSetMandetory == 2)
                        lMainVariant = lNextVariantID;

                    if (lSetMandetory == 3)
                        lMainVariant = 0;

                    // The general property NoVariantDescDelimiter switches the separator between
                    // description parts from " / " to a single space.
                    var sNoVariantDescDelimiter = GeneralProperties.gbGetGeneralProperty(oClientInfo, "NoVariantDescDelimiter");
                    string sVariantDescDelimiter = " / ";
                    if (sNoVariantDescDelimiter)
                        sVariantDescDelimiter = " ";

                    // The combination rows and the variant row are written in one transaction; if
                    // any statement or lookup throws, the catch block rolls it back.
                    oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                    //#### save values in matrix table	
                    lCounter2 = BasicFunctions.UBound(sValuesCombi);
                    // Second pass over the same pairs, now writing one tdDimensionCombinations row
                    // per pair under the new ID.
                    for (lCounter1 = 0; lCounter1 <= lCounter2; lCounter1++)
                    {
                        //split row in combi
                        sValues2 = StringFunctions.Split(sValuesCombi[lCounter1], "$,$");
                        // Both parts are converted to integers and back to text before they go
                        // into the SQL string, so non-numeric text ends up as whatever glCInt
                        // returns.
                        sValues2[0] = DataTypeFunctions.glCInt(sValues2[0]).ToString();
                        sValues2[1] = DataTypeFunctions.glCInt(sValues2[1]).ToString();
                        // $1$ becomes the new VariantID, $2$ the DimensionID and $3$ the
                        // DimensionValueID.
                        sQuery2 = StringFunctions.Replace(sQuery, "$1$", lNextVariantID);
                        sQuery2 = StringFunctions.Replace(sQuery2, "$2$", sValues2[0]);
                        sQuery2 = StringFunctions.Replace(sQuery2, "$3$", sValues2[1]);

                        // One insert per pair; the pair order of the input does not matter for
                        // later lookups because mrsGetVariantRS matches by EXISTS subqueries.
                        DataMethods2.glDBExecute(oClientInfo, sQuery2);

                        // Parts of VariantDesc are joined by the configured delimiter and lines of
                        // VariantText by CRLF, in input order; values Red and XL give "Red / XL"
                        // by default.
                        if (sVariantDesc.bIsNotNullOrEmpty())
                            sVariantDesc += sVariantDescDelimiter;
                        if (sVariantText.bIsNotNullOrEmpty())
                            sVariantText += StringFunctions.vbCrLf();

                        //#### Get DimensionValue and ChargeNumber 	

                        //charge
                        var rsDimensions = DataMethods.grsGetDBRecordset(oClientInfo, "IsCharge", "tdDimensions as d inner join tdDimensionTypes as dt on d.DimensionType = dt.DimensionTypeID", "DimensionID = " + sValues2[0]);
                        // For a charge dimension (IsCharge -1) the value ID refers to tdCharges
                        // and its ChargeNumber is shown; otherwise the ValueDesc from
                        // tdDimensionValues is used.
                        if (rsDimensions.get_Fields("IsCharge").lValue == -1)
                        {
                            // The same charge number is read twice, once for the short description
                            // and once for the "DimensionName: value" line.
                            sVariantDesc += DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + sValues2[1]);
                            sVariantText += DataMethods.gsGetDBValue(oClientInfo, "DimensionName", "tdDimensions", "DimensionID=" + sValues2[0]) + ": " + DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + sValues2[1]);

                        }
                        else
                        {
                            // Non-charge values: the description gets the bare value text, the
                            // text line prefixes it with the dimension name.
                            sVariantDesc += DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + sValues2[1]);
                            sVariantText += DataMethods.gsGetDBValue(oClientInfo, "DimensionName", "tdDimensions", "DimensionID=" + sValues2[0]) + ": " + DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + sValues2[1]);
                        }
                    }

                    //#### save new variant entry
                    sVariantDesc = StringFunctions.Left(sVariantDesc, 255);

                    // The new row starts with IsExpired 0; VariantDesc was cut to 255 characters
                    // just before, and both texts pass through gs2Sql before they are placed in
                    // the statement.
                    sQuery = "Insert Into tdProductVariants(VariantID,ProductID,VariantDesc,IsExpired,MainVariantID,VariantText) VALUES($1$,$2$,$3$,0,$4$,$5$)";
                    sQuery = StringFunctions.Replace(sQuery, "$1$", lNextVariantID);
                    sQuery = StringFunctions.Replace(sQuery, "$2$", lProductID);
                    sQuery = StringFunctions.Replace(sQuery, "$3$", sVariantDesc.gs2Sql());
                    sQuery = StringFunctions.Replace(sQuery, "$4$", lMainVariant);
                    sQuery = StringFunctions.Replace(sQuery, "$5$", sVariantText.gs2Sql());

                    // The variant row is inserted after its combination rows, inside the same
                    // transaction, so a failure leaves neither.
                    DataMethods2.glDBExecute(oClientInfo, sQuery);

                    // Committed before the after-event is raised, so handlers already see the new
                    // variant and its combination rows.
                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                    // Handlers of Stock/SetVariantID receive VariantID and ProductID, and the ID
                    // as text as the event key.
                    var oEventObj = new DynamicObject();
                    oEventObj.set_Prop("VariantID", lNextVariantID);
                    oEventObj.set_Prop("ProductID", lProductID);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "Stock", "SetVariantID", DataTypeFunctions.gsCStr(lNextVariantID), oEventObj);

                    // Description and text are XML-encoded; Quantity and IdentGroups are inserted
                    // exactly as passed, so they must already be valid XML content.
                    sXML = "<Variant>";
                    sXML += "<Quantity>";
                    sXML += sMatching;
                    sXML += "</Quantity>";
                    sXML += "<VariantID>";
                    sXML += lNextVariantID.ToString();
                    sXML += "</VariantID>";
                    sXML += "<VariantDesc>";
                    sXML += XmlFunctions.gsXMLEncode(sVariantDesc);
                    sXML += "</VariantDesc>";
                    sXML += "<VariantText>";
                    sXML += XmlFunctions.gsXMLEncode(sVariantText);
                    sXML += "</VariantText>";
                    sXML += "<IdentGroups>";
                    sXML += sIdentGroups;
                    sXML += "</IdentGroups>";
                    sXML += "</Variant>";
                }
                else
                {
                    // A matching variant already exists: ID, description and text are read from
                    // the matched row and nothing is written here, though the main-variant step
                    // above may have created a row.
                    sXML = "<Variant>";
                    sXML += "<Quantity>";
                    sXML += sMatching;
                    sXML += "</Quantity>";
                    sXML += "<VariantID>";
                    sXML += rsSearch.get_Fields("VariantID").sValue;
                    sXML += "</VariantID>";
                    sXML += "<VariantDesc>";
                    sXML += XmlFunctions.gsXMLEncode(rsSearch.get_Fields("VariantDesc").sValue);
                    sXML += "</VariantDesc>";
                    sXML += "<VariantText>";
                    sXML += XmlFunctions.gsXMLEncode(rsSearch.get_Fields("VariantText").sValue);
                    sXML += "</VariantText>";
                    sXML += "<IdentGroups>";
                    sXML += sIdentGroups;
                    sXML += "</IdentGroups>";
                    sXML += "</Variant>";
                }
                // Both branches leave a complete <Variant> fragment in sXML.
                return sXML;
            }
            catch (Exception ex)
            {
                // Logs and rolls back; callers get an empty string, which gbSaveVariantActivation
                // and the price savers ignore and glGetMainVariantID maps to 0.
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsXMLGetVariant " + ex.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return "";
            }
        }

        /// <summary>
        /// Short form: an existing variant keeps its stored description and is reused.
        /// </summary>
        public static int glSetVariantID(ClientInfo oClientInfo, int lProductID, string sCombinations)
        {
            // Passes bUpdateDesc false.
            return glSetVariantID(oClientInfo, lProductID, sCombinations, false);
        }
        /// <summary>
        /// Same as the five-argument form with bForceNew false, so an existing match is always
        /// looked for first.
        /// </summary>
        public static int glSetVariantID(ClientInfo oClientInfo, int lProductID, string sCombinations, bool bUpdateDesc)
        {
            // Passes bForceNew false.
            return glSetVariantID(oClientInfo, lProductID, sCombinations, bUpdateDesc, false);
        }

        /// <summary>
        /// Returns the VariantID for a product and an underscore-encoded combination such as
        /// "5-17_8-3", creating the variant when none matches or when bForceNew is set. With
        /// bUpdateDesc and an existing match it rebuilds that variant's VariantDesc and VariantText
        /// instead. After an exception the transaction is rolled back and 0 is returned; when a
        /// before-event handler cancels creation, the VariantID it set is returned.
        /// </summary>
        public static int glSetVariantID(ClientInfo oClientInfo, int lProductID, string sCombinations, bool bUpdateDesc, bool bForceNew)
        {
            //generates VariantID for ProductID and sCombinations
            //sCombinations uses $-$ and $,$ as delimiters
            //if !bUpdateDesc, keeps the old variant description, just for speed

            string[] sValuesCombi, sValues;
            // lCounter2 holds the upper bound of the part array, lCounter1 the current index.
            int lCounter2, lCounter1;
            string sVariantDesc = "";
            string sQuery;
            string sQuery2;
            // Stays null when bForceNew is set; the short-circuit in the creation test keeps it
            // from being read in that case.
            Recordset rsSearch = null;
            Recordset rsTest;
            string sVariantText = "";
            int lNextVariantID, lVariantID, lDimensionID, lValueID;
            // Set to true when any pair is a charge, serial-number or non-mandatory dimension; the
            // CheckCombinations handlers may change it. When true at the end, MainVariantID is
            // pointed at a separate main variant.
            bool bOptionalDim = false;
            string sPlaceholder;
            // Local result named like the method; stays 0 unless one of the branches below assigns
            // it.
            int glSetVariantID = 0;


            try
            {
                // Same combination-row template as in gsXMLGetVariant, filled per part after the
                // new ID is drawn.
                sQuery = "Insert into tdDimensionCombinations(VariantID,DimensionID,DimensionValueID) VALUES($1$,$2$,$3$)";

                //#### split sCombinations
                sValuesCombi = StringFunctions.Split(sCombinations, "_");

                //#### number of records with found combinations		
                if (!bForceNew)
                    rsSearch = mrsGetVariantRS(oClientInfo, "VariantID", lProductID, sCombinations);

                //#### Get or generate recordset
                if (bForceNew || rsSearch.EOF)
                {
                    // Before-event StockVariant/SetVariantID gets ProductID and Combinations. A
                    // handler that sets Cancel stops the creation before any ID is drawn or
                    // transaction opened, and its VariantID property (default 0) is returned as
                    // is.
                    var oEvtParams = new DynamicObject();
                    oEvtParams.set_Prop("ProductID",lProductID);
                    oEvtParams.set_Prop("Combinations",sCombinations);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "StockVariant", "SetVariantID", "", oEvtParams);
                    //return new variant id and cancel creation when event canceled
                    if (oEvtParams.get_bProp("Cancel", false))
                        return oEvtParams.get_lProp("VariantID", 0);

                    // The ID is drawn only after the event did not cancel.
                    lNextVariantID = RecordID.glGetNextRecordID(oClientInfo, "tdProductVariants");

                    // Same delimiter switch as in gsXMLGetVariant.
                    var sNoVariantDescDelimiter = GeneralProperties.gbGetGeneralProperty(oClientInfo, "NoVariantDescDelimiter");
                    string sVariantDescDelimiter = " / ";
                    if (sNoVariantDescDelimiter)
                        sVariantDescDelimiter = " ";

                    // From here on everything up to the commit runs in one transaction, rolled
                    // back by the catch block on failure.
                    oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                    //#### save values in matrix table	
                    lCounter2 = BasicFunctions.UBound(sValuesCombi);
                    // One pass per "dim-value" part, writing the combination row and building both
                    // texts.
                    for (lCounter1 = 0; lCounter1 <= lCounter2; lCounter1++)
                    {
                        //#### split row in combi
                        sValues = StringFunctions.Split(sValuesCombi[lCounter1], "-");
                        // Each part is split on "-", so "5-17" gives DimensionID 5 and value 17; a
                        // part without "-" has no second element and makes the call fail into the
                        // catch block.
                        sQuery2 = StringFunctions.Replace(sQuery, "$1$", DataTypeFunctions.glCInt(lNextVariantID)); //nextid
                        sQuery2 = StringFunctions.Replace(sQuery2, "$2$", DataTypeFunctions.glCInt(sValues[0]));
                        sQuery2 = StringFunctions.Replace(sQuery2, "$3$", DataTypeFunctions.glCInt(sValues[1])); //ValueID

                        // Each part is inserted immediately; combination rows and variant row
                        // share the open transaction.
                        DataMethods2.glDBExecute(oClientInfo, sQuery2);

                        // Parts of VariantDesc are joined by the configured delimiter, lines of
                        // VariantText by CRLF.
                        if (sVariantDesc.bIsNotNullOrEmpty())
                            sVariantDesc += sVariantDescDelimiter;
                        if (sVariantText.bIsNotNullOrEmpty())
                            sVariantText += StringFunctions.vbCrLf();

                        //#### optional dimension, complicated, but we need the earlier values				
                        lDimensionID = DataTypeFunctions.glCInt(sValues[0]);
                        // Both IDs are converted once and reused for the lookups and the event
                        // below.
                        lValueID = DataTypeFunctions.glCInt(sValues[1]);

                        //charge
                        var rsDimensions = DataMethods.grsGetDBRecordsetCache(oClientInfo, "dt.IsCharge, dt.IsSerialNumber, d.Mandetory", "tdDimensions as d inner join tdDimensionTypes as dt on d.DimensionType = dt.DimensionTypeID", "DimensionID = " + lDimensionID.ToString());
                        // The dimension type row is read through the cache; IsCharge -1 means the
                        // value ID is a ChargeID in tdCharges.
                        if (rsDimensions.get_Fields("IsCharge").lValue == -1)
                        {
                            sPlaceholder = DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + lValueID.ToString()); //#### no cache because chargenumbers change (#78653)
                        }
                        else
                        {
                            // Non-charge values take their text from tdDimensionValues.
                            sPlaceholder = DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + lValueID.ToString());
                        }
                        sVariantDesc += sPlaceholder;
                        // The dimension name comes through the cached lookup, while the value text
                        // above is read without cache.
                        sVariantText += DataMethods.gsGetDBValueCache(oClientInfo, "DimensionName", "tdDimensions", "DimensionID=" + lDimensionID.ToString()) + ": " + sPlaceholder;
                        // Charge and serial-number dimensions and those without the Mandetory flag
                        // all mark the variant as not purely mandatory; once set, the flag is only
                        // cleared by an event handler.
                        if (rsDimensions.get_Item("IsCharge").bValue)
                            bOptionalDim = true;
                        if (rsDimensions.get_Item("IsSerialNumber").bValue)
                            bOptionalDim = true;
                        if (!rsDimensions.get_Item("Mandetory").bValue)
                            bOptionalDim = true;

                        // Raised once per part with the current flag, the dimension type recordset
                        // and the IDs; the flag read back from the event object replaces the local
                        // one, so a handler can set or clear it.
                        var oEventObj = new DynamicObject();
                        oEventObj.set_Prop("OptionalDim", bOptionalDim);
                        oEventObj.set_Prop("rsTypes", rsDimensions);
                        oEventObj.set_Prop("DimensionID", lDimensionID);
                        oEventObj.set_Prop("ValueID", lValueID);
                        oEventObj.set_Prop("ProductID", lProductID);

                        SysEvents.gbRaiseBeforeEventObject(oClientInfo, "StockVariantSetVariantID", "CheckCombinations", "", oEventObj);
                        // If a handler does not set OptionalDim, the default false is read back.
                        bOptionalDim = oEventObj.get_bProp("OptionalDim", false);
                    }

                    // Cut to 255 characters, the same limit the other writers of VariantDesc in
                    // this class use.
                    sVariantDesc = StringFunctions.Left(sVariantDesc, 255);
                    if (sVariantDesc.bIsNullOrEmpty())
                        sVariantDesc = "*"; //Otherwise when we go to the configuration of this VariantId; we go into the creation; which is not possible because the VariantDescription has been saved

                    //#### save new variant entry
                    sQuery = "Insert Into tdProductVariants(VariantID,ProductID,VariantDesc,IsExpired,MainVariantID,VariantText,DimensionCombinations)"
                           + " VALUES($1$,$2$,$3$,0,$5$,$4$,$6$)";
                    // $5$ sets MainVariantID to the new ID itself, so a new variant starts as its
                    // own main variant; $4$ fills VariantText, following the order of the VALUES
                    // list.
                    sQuery = StringFunctions.Replace(sQuery, "$1$", lNextVariantID);
                    sQuery = StringFunctions.Replace(sQuery, "$2$", lProductID);
                    sQuery = StringFunctions.Replace(sQuery, "$3$", sVariantDesc.gs2Sql());
                    sQuery = StringFunctions.Replace(sQuery, "$4$", sVariantText.gs2Sql());
                    sQuery = StringFunctions.Replace(sQuery, "$5$", lNextVariantID);
                    // The raw combination string is cached in DimensionCombinations only when
                    // shorter than 100 characters, the same limit mrsGetVariantRS uses for its
                    // fast lookup; longer strings store NULL and are found by the subquery path.
                    if (StringFunctions.Len(sCombinations) < 100)
                        sQuery = StringFunctions.Replace(sQuery, "$6$", DataTools.gsStr2Sql(sCombinations));
                    else
                        sQuery = StringFunctions.Replace(sQuery, "$6$", "NULL");

                    // The variant row is written after all its combination rows, still inside the
                    // transaction.
                    DataMethods2.glDBExecute(oClientInfo, sQuery);

                    // glGetMainVariantID returns the variant made only of this variant's mandatory
                    // values, creating it through gsXMLGetVariant if needed, 0 when there are
                    // none, or -1 on error; that value overwrites MainVariantID. It runs before
                    // the commit.
                    if (bOptionalDim)
                    {
                        lVariantID = glGetMainVariantID(oClientInfo, lProductID, lNextVariantID);
                        DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "MainVariantID=" + DataTypeFunctions.glCInt(lVariantID), "VariantID=" + lNextVariantID + " and ProductID=" + lProductID);
                    }

                    // Committed before the after-event, so handlers see the finished variant.
                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                    // The new ID becomes the method's result.
                    glSetVariantID = lNextVariantID;

                    // A fresh event object for the after-event Stock/SetVariantID, carrying
                    // VariantID and ProductID.
                    oEvtParams = new DynamicObject();
                    oEvtParams.set_Prop("VariantID", lNextVariantID);
                    oEvtParams.set_Prop("ProductID", lProductID);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "Stock", "SetVariantID", DataTypeFunctions.gsCStr(lNextVariantID), oEvtParams);
                }
                else if (bUpdateDesc)
                {
                    //#### Update variant desc
                    lCounter2 = BasicFunctions.UBound(sValuesCombi);
                    // Rebuilds VariantDesc and VariantText of the matched variant from the given
                    // parts; no combination rows are inserted in this branch.
                    for (lCounter1 = 0; lCounter1 <= lCounter2; lCounter1++)
                    {
                        //#### split row in combi
                        sValues = StringFunctions.Split(sValuesCombi[lCounter1], "-");

                        if (sVariantDesc.bIsNotNullOrEmpty())
                            sVariantDesc += " / ";
                        if (sVariantText.bIsNotNullOrEmpty())
                            sVariantText += StringFunctions.vbCrLf();

                        // The parts are read the same way as in the creation loop.
                        lDimensionID = DataTypeFunctions.glCInt(sValues[0]);
                        lValueID = DataTypeFunctions.glCInt(sValues[1]);

                        // The dimension type is read without cache here.
                        rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "IsCharge", "tdDimensions as d inner join tdDimensionTypes as dt on d.DimensionType = dt.DimensionTypeID", "DimensionID = " + lDimensionID.ToString());
                        // Charge dimensions show the charge number, others the value text, as in
                        // the creation branch.
                        if (rsTest.get_Fields("IsCharge").lValue == -1)
                        {
                            sVariantDesc += DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + lValueID.ToString());
                            sVariantText += DataMethods.gsGetDBValue(oClientInfo, "DimensionName", "tdDimensions", "DimensionID=" + lDimensionID.ToString()) + ": " + DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + lValueID.ToString());
                        }
                        else
                        {
                            sVariantDesc += DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + lValueID.ToString());
                            sVariantText += DataMethods.gsGetDBValue(oClientInfo, "DimensionName", "tdDimensions", "DimensionID=" + lDimensionID.ToString()) + ": " + DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + lValueID.ToString());
                        }
                    }

                    // VariantDesc is cut to 255 characters before the update; VariantText is
                    // written uncut.
                    sVariantDesc = StringFunctions.Left(sVariantDesc, 255);
                    // The update targets only the matched VariantID, read from the lookup
                    // recordset.
                    DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "VariantDesc=" + DataTools.gsStr2Sql(sVariantDesc) + ",VariantText=" + DataTools.gsStr2Sql(sVariantText), "VariantID=" + rsSearch.get_Fields("VariantID").lValue.ToString());
                }
                else
                    glSetVariantID = rsSearch.get_Fields("VariantID").lValue; //not generated new, or updated, just give back
            }
            catch (Exception ex)
            {
                // Logs, rolls back any open transaction and returns 0.
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.glSetVariantID" + ex.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                glSetVariantID = 0;
            }

            // Holds the new ID, the matched ID or 0.
            return glSetVariantID;
        }

        /// <summary>
        /// Returns a stored variant's combination in the pair form, ordered by each dimension's
        /// OrderIndex for the variant's product, e.g. "5$,$17$;$8$,$3". The inner join drops
        /// dimensions no longer assigned to the product. Returns an empty string for an unknown
        /// variant or after an exception.
        /// </summary>
        public static string gsGetDimensions(ClientInfo oClientInfo, int lVariantID)
        {
            //#### Returns all dimensions of this variant, sorted by orderIndex in productdimensions
            //#### sCombinations uses $,$ and $;$ as delimiters

            Recordset rsTest;
            // Local result named like the method; stays empty when no rows match.
            string gsGetDimensions = "";

            try
            {
                // The product is read from the variant row; the join needs it to pick the
                // product's OrderIndex for each dimension.
                var lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProductVariants", "VariantID=" + lVariantID.ToString());
                rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "d.DimensionID, d.DimensionValueID", "tdDimensionCombinations d INNER JOIN tdProductDimensions pd ON pd.DimensionID=d.DimensionID AND pd.ProductID=" + lProductID.ToString(), "d.VariantID=" + lVariantID, "", "pd.OrderIndex");

                // Entries are appended in OrderIndex order.
                while (!rsTest.EOF)
                {
                    // "$;$" goes only between entries, never before the first.
                    if (gsGetDimensions.bIsNotNullOrEmpty())
                        gsGetDimensions += "$;$";
                    // Each entry is "DimensionID$,$DimensionValueID".
                    gsGetDimensions += rsTest.get_Fields("DimensionID").lValue + "$,$" + rsTest.get_Fields("DimensionValueID").lValue;
                    rsTest.MoveNext();
                }

                return gsGetDimensions;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetDimensions " + ex.Message);
                // Empty string on error, the same as for a variant without combination rows.
                return "";
            }
        }

        /// <summary>
        /// Lists the product's DimensionIDs joined by ";", ordered by DimensionID; empty when the
        /// product has none. It has no exception handling of its own, so database errors reach the
        /// caller.
        /// </summary>
        public static string gsGetProductDimensions(ClientInfo oClientInfo, int lProductID)
        {
            //#### Returns all dimensions of this product, sorted by orderIndex in productdimensions
            //#### delimiter ;

            Recordset rsTest;
            var sResult = "";

            // The last argument is the sort order.
            rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "DimensionID", "tdProductDimensions", "ProductID=" + lProductID.ToString(), "", "DimensionID");

            while (!rsTest.EOF)
            {
                // ";" goes only between entries.
                if (sResult.bIsNotNullOrEmpty())
                    sResult += ";";
                // get_Item(0) is the only selected column, DimensionID.
                sResult += rsTest.get_Item(0).sValue;
                rsTest.MoveNext();
            }

            return sResult;

        }

        /// <summary>
        /// Optional language and bForceNew; passes bSingleTranslate false.
        /// </summary>
        public static string gsGetVariantDesc(ClientInfo oClientInfo, int lVariantID, int lProductID, string sLanguage = "", bool bForceNew = false)
        {
            // Forwards to the six-argument form.
            return gsGetVariantDesc(oClientInfo, lVariantID, lProductID, sLanguage, bForceNew, false);
        }

        /// <summary>
        /// Forwards with an empty charge prefix.
        /// </summary>
        public static string gsGetVariantDesc(ClientInfo oClientInfo, int lVariantID, int lProductID, string sLanguage, bool bForceNew, bool bSingleTranslate)
        {
            return gsGetVariantDesc(oClientInfo, lVariantID, lProductID, sLanguage, bForceNew, bSingleTranslate, "");
        }
        /// <summary>
        /// Returns a variant's description. Unless bForceNew is set, the stored VariantDesc is read
        /// and passed through Dictionary.gsTranslate; if it is empty, or bForceNew is set, the text
        /// is rebuilt from the combination rows and returned without being stored. bSingleTranslate
        /// translates each non-charge value into sLanguage and forces the rebuild, but is dropped
        /// when no language is given or the language is the internal one. sChargePrefix goes before
        /// every charge number.
        /// </summary>
        public static string gsGetVariantDesc(ClientInfo oClientInfo, int lVariantID, int lProductID, string sLanguage, bool bForceNew, bool bSingleTranslate, string sChargePrefix)
        {
            // This routine will return the variant description, and optionaly writes it to the DB
            Recordset rsTest;
            var sResult = "";
            string sDescription;

            try
            {
                // Single translation needs a target language.
                if (bSingleTranslate && sLanguage.bIsNullOrEmpty())
                    bSingleTranslate = false;
                if (bSingleTranslate)
                {
                    string sIntLang;
                    // The internal language is cached per session under
                    // Main/Dictionary/InternalLanguage after the first read from the general
                    // properties.
                    if (oClientInfo.oSessionCache.gbExistsValue("Main", "Dictionary", "InternalLanguage"))
                        sIntLang = oClientInfo.oSessionCache.gsGetValue("Main", "Dictionary", "InternalLanguage");
                    else
                    {
                        sIntLang = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage", null);
                        oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "InternalLanguage", sIntLang);
                    }

                    // Translating into the internal language is unnecessary, so the stored
                    // description can be used.
                    if (sIntLang == sLanguage)
                        bSingleTranslate = false;
                }
                // Per-value translation needs the values themselves, so the stored text is
                // bypassed.
                if (bSingleTranslate)
                    bForceNew = true;
                // The stored description must match both the variant and the product.
                if (!bForceNew)
                    sResult = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + lVariantID.ToString() + " AND ProductID=" + lProductID.ToString());

                // Same delimiter switch as used when variants are created.
                var sNoVariantDescDelimiter = GeneralProperties.gbGetGeneralProperty(oClientInfo, "NoVariantDescDelimiter");
                string sVariantDescDelimiter = " / ";
                if (sNoVariantDescDelimiter)
                    sVariantDescDelimiter = " ";

                // The rebuilt text is not translated as a whole; only single-translate mode
                // translates values one by one. gbUpdateVariantDesc writes a rebuilt text back.
                if (sResult.bIsNullOrEmpty())
                {
                    //#### Get info
                    rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "DimensionDesc,DimensionName,IsCharge,DimensionValueID", "tdDimensionCombinations" +
                                                                                     " INNER JOIN tdDimensions on tdDimensionCombinations.DimensionID = tdDimensions.DimensionID" +
                                                                                     " INNER JOIN tdProductDimensions on tdProductDimensions.DimensionID = tdDimensions.DimensionID AND tdProductDimensions.ProductID=" + lProductID.ToString() +
                                                                                     " INNER JOIN tdDimensionTypes ON tdDimensions.DimensionType = tdDimensionTypes.DimensionTypeID",
                                                                                     "VariantID=" + lVariantID.ToString() + " AND IsSerialNumber=0", "", "tdProductDimensions.OrderIndex");
                    // Serial-number dimensions are left out by IsSerialNumber=0, and parts follow
                    // the product's OrderIndex; values Red and XL give "Red / XL" with the default
                    // delimiter.
                    while (!rsTest.EOF)
                    {
                        // The delimiter goes only between parts.
                        if (sResult.bIsNotNullOrEmpty())
                            sResult += sVariantDescDelimiter;

                        // Charge dimensions show the prefixed charge number; charge numbers are
                        // never translated.
                        if (rsTest.get_Fields("IsCharge").lValue == -1)
                        {
                            sDescription = sChargePrefix + DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + rsTest.get_Fields("DimensionValueID").lValue.ToString());
                        }
                        else
                        {
                            // Non-charge values use their text from tdDimensionValues, translated
                            // only in single-translate mode.
                            sDescription = DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + rsTest.get_Fields("DimensionValueID").lValue.ToString());
                            if (bSingleTranslate)
                                sDescription = Dictionary.gsTranslateUserLanguage(oClientInfo, sDescription, sLanguage);
                        }
                        sResult += sDescription;
                        rsTest.MoveNext();
                    }
                }
                else
                    sResult = Dictionary.gsTranslate(oClientInfo, sResult, sLanguage);

                return sResult;
            }
            catch (Exception ex)
            {
                // Empty string on error.
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetVariantDesc: " + ex.Message);
                return "";
            }
        }


        /// <summary>
        /// Returns the multi-line variant text, one "DimensionName: value" line per non-serial
        /// dimension in OrderIndex order, joined by CRLF. Unless bForceNew is set it first reads
        /// the stored VariantDesc column and, when that is not empty, returns it translated.
        /// gbUpdateVariantText calls it with bForceNew set and stores the result.
        /// </summary>
        public static string gsGetVariantText(ClientInfo oClientInfo, int lVariantID, int lProductID, string sLanguage = "", bool bForceNew = false)
        {
            //#### This routine will return the vrariant description, and optionaly writes it to the DB
            Recordset rsTest;
            string gsGetVariantText = "";

            try
            {
                // The stored value must match both the variant and the product.
                if (!bForceNew)
                    gsGetVariantText = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + lVariantID.ToString() + " AND ProductID=" + lProductID);

                if (gsGetVariantText.bIsNullOrEmpty())
                {
                    //#### Get info
                    rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "DimensionDesc,DimensionName,IsCharge,DimensionValueID,tdDimensions.DimensionID", "tdDimensionCombinations" +
                                                                                     " INNER JOIN tdDimensions on tdDimensionCombinations.DimensionID = tdDimensions.DimensionID" +
                                                                                     " INNER JOIN tdProductDimensions on tdProductDimensions.DimensionID = tdDimensions.DimensionID AND tdProductDimensions.ProductID=" + lProductID.ToString() +
                                                                                     " INNER JOIN tdDimensionTypes ON tdDimensions.DimensionType = tdDimensionTypes.DimensionTypeID",
                                                                                     "VariantID=" + lVariantID.ToString() + " AND IsSerialNumber=0", "", "tdProductDimensions.OrderIndex");
                    // One line per combination row, in the product's OrderIndex order;
                    // serial-number dimensions are excluded by the query.
                    while (!rsTest.EOF)
                    {
                        // CRLF goes only between lines.
                        if (gsGetVariantText.bIsNotNullOrEmpty())
                            gsGetVariantText += StringFunctions.vbCrLf();
                        string sLine;
                        // Charge dimensions show the charge number from tdCharges, others the
                        // value text from tdDimensionValues; the dimension name comes from the
                        // joined row.
                        if (rsTest.get_Fields("IsCharge").lValue == -1)
                            sLine = rsTest.get_Item("DimensionName").sValue + ": " + DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "ChargeID=" + rsTest.get_Fields("DimensionValueID").lValue.ToString());
                        else
                            sLine = rsTest.get_Item("DimensionName").sValue + ": " + DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "ValueID=" + rsTest.get_Fields("DimensionValueID").lValue.ToString());
                        gsGetVariantText += sLine;
                        rsTest.MoveNext();
                    }
                }
                else
                    gsGetVariantText = Dictionary.gsTranslate(oClientInfo, gsGetVariantText, sLanguage);

                return gsGetVariantText;
            }
            catch (Exception ex)
            {
                // Empty string on error.
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetVariantText: " + ex.Message);
                return "";
            }

        }

        /// <summary>
        /// Forwards unchanged to glGetMainVariantID.
        /// </summary>
        public static int glGetMainVariantID2(ClientInfo oClientInfo, int lProductID, int lVariantID) //#### obsolete
        {
            return glGetMainVariantID(oClientInfo, lProductID, lVariantID);
        }

        /// <summary>
        /// Returns the VariantID of the variant made only of the mandatory values of lVariantID,
        /// creating it through gsXMLGetVariant if needed. Results: 0 for variant 0, for a variant
        /// without mandatory dimensions or when no variant XML comes back, and -1 after an
        /// exception. glSetVariantID stores the result as MainVariantID.
        /// </summary>
        public static int glGetMainVariantID(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {

            //#### Return the main variant ID for this variant ID.
            //#### uses xmlgetvariant with all mandetory dimension values

            var sCombinations = "";


            try
            {
                // Variant 0 has no combination rows, so it has no main variant.
                if (lVariantID == 0)
                {
                    return 0;
                }

                // Only combination rows of dimensions assigned to the product and with Mandetory
                // -1 are taken, in the product's OrderIndex order.
                var sQuery = "SELECT tdDimensionCombinations.* FROM tdDimensionCombinations " +
                             " INNER JOIN tdDimensions ON tdDimensionCombinations.DimensionID=tdDimensions.DimensionID " +
                             " INNER JOIN tdProductDimensions on tdProductDimensions.DimensionID = tdDimensions.DimensionID AND tdProductDimensions.ProductID=" + DataTypeFunctions.gsCStr(lProductID) +
                             "WHERE VariantID=" + lVariantID + " AND Mandetory=-1 ORDER BY tdProductDimensions.OrderIndex";
                var rsTest = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);

                // No mandatory row means there is nothing to build a main variant from.
                if (rsTest.EOF)
                {
                    //#### we dont have any mandetory values, so no main variant
                    return 0;
                }
                // Builds the "$:$" form gsXMLGetVariant expects: quantity 1, the pairs joined by
                // "$;$", then two more fields. Mandatory pairs 5/17 and 8/3 give
                // "1$:$5$,$17$;$8$,$3$:$0$:$", whose empty fourth field sets the ident groups to
                // empty.
                sCombinations = "1$:$";
                while (!rsTest.EOF)
                {
                    sCombinations += rsTest.get_Fields("DimensionID").lValue.ToString() + "$,$" + rsTest.get_Fields("DimensionValueID").lValue.ToString();
                    rsTest.MoveNext();
                    // "$;$" goes only between pairs.
                    if (!rsTest.EOF)
                        sCombinations += "$;$";
                }
                sCombinations += "$:$0"; //#### no charges?
                sCombinations += "$:$"; //#### no identgroups
                // gsXMLGetVariant looks up the variant with exactly these pairs or creates it; the
                // ID is read back out of the returned XML.
                string sXml = gsXMLGetVariant(oClientInfo, lProductID, sCombinations, "");
                if (sXml.bIsNullOrEmpty())
                {
                    //#### no variant found
                    return 0;
                }
                var oXML = new XmlDocument();
                // XML that does not parse gives 0.
                if (oXML.loadXML(sXml))
                {
                    var ndVariant = oXML.selectSingleNode("//Variant/VariantID");
                    // VariantID may be 0 when gsXMLGetVariant hit an unset value.
                    return DataTypeFunctions.glCInt(ndVariant.text);
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.glGetMainVariantID: " + ex.Message);
                // -1 separates an error from "no main variant" (0).
                return -1;
            }
        }

        /// <summary>
        /// Looks up, without creating, the VariantID for an underscore-encoded combination. Returns
        /// -1 when no variant matches and 0 after an exception, so callers must treat both as no
        /// usable variant; the save methods below rely on -1 for "not found".
        /// </summary>
        public static int glGetVariantID(ClientInfo oClientInfo, int lProductID, string sCombinations)
        {

            //#### Returns VariantID for ProductID and sCombinations
            //#### sCombinations uses $-$ and $,$ as delimiters

            Recordset rsSearch = null;
            // Local result; -1 for no match, otherwise the found ID.
            int gsGetVariantID;

            try
            {
                //#### number of records with found combinations		
                rsSearch = mrsGetVariantRS(oClientInfo, "VariantID", lProductID, sCombinations);


                //#### number of records with found combinations		
                if (rsSearch.EOF)
                    gsGetVariantID = -1;
                else
                    gsGetVariantID = rsSearch.get_Fields(0).lValue;

                // Closed before returning; only the ID is kept.
                rsSearch.Close();

                return gsGetVariantID;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.glGetVariantID: " + ex.Message);
                // 0 here includes the case where mrsGetVariantRS returned null after its own
                // error.
                return 0;
            }
        }

        /// <summary>
        /// Builds a description from an underscore-encoded combination without a stored variant:
        /// each "dim-value" part is looked up in tdDimensionValues by DimensionID and ValueID, and
        /// the texts are joined by " / ". "5-17_8-3" gives the text of value 17 followed by " / "
        /// and the text of value 3. Charge values are looked up the same way. Empty string after an
        /// exception.
        /// </summary>
        public static string gsGetVariantDescCombination(ClientInfo oClientInfo, string sCombinations)
        {

            //#### Returns VariantDescription for the combinations given
            //#### sCombinations uses $-$ and $,$ as delimiters
            try
            {
                string[] sValuesCombi, sValues;
                int lCounter2, lCounter1;
                string gsGetVariantDescCombination = "";

                // Underscore separates the parts, "-" separates dimension and value inside a part.
                sValuesCombi = StringFunctions.Split(sCombinations, "_");

                lCounter2 = BasicFunctions.UBound(sValuesCombi);

                // Parts are processed in the order given.
                for (lCounter1 = 0; lCounter1 <= lCounter2; lCounter1++)
                {
                    //#### split row in combi
                    sValues = StringFunctions.Split(sValuesCombi[lCounter1], "-");

                    // " / " goes only between parts; the configured delimiter setting is not used
                    // here.
                    if (gsGetVariantDescCombination.bIsNotNullOrEmpty())
                        gsGetVariantDescCombination +=
                           " / " + DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "DimensionID=" + DataTypeFunctions.glCInt(sValues[0]) + " AND ValueID=" + DataTypeFunctions.glCInt(sValues[1]));
                    else
                        gsGetVariantDescCombination =
                           DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "DimensionID=" + DataTypeFunctions.glCInt(sValues[0]) + " AND ValueID=" + DataTypeFunctions.glCInt(sValues[1]));
                }
                // Empty for empty input.
                return gsGetVariantDescCombination;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetVariantDescCombination : " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// -1 tells the full form to use the ValueType stored on the product dimension.
        /// </summary>
        public static string gsGetDynamicValue(ClientInfo oClientInfo, int lDimensionID, int lProductID, string sValue, bool bCheckOnly)
        {
            // Forwards with no type override.
            return gsGetDynamicValue(oClientInfo, lDimensionID, lProductID, sValue, bCheckOnly, -1);
        }
        /// <summary>
        /// Checks a typed-in value against the product dimension's ValueType and Min/MaxValue,
        /// normalises it, and returns "message;ValueID;value". When the check passes it looks up
        /// the ValueID by exact ValueDesc and, unless bCheckOnly is set, inserts a new value row if
        /// none exists. An expired value gives ValueID 0 and its own message. Exceptions are logged
        /// and thrown on.
        /// </summary>
        public static string gsGetDynamicValue(ClientInfo oClientInfo, int lDimensionID, int lProductID, string sValue, bool bCheckOnly, int lValueType)
        {
            // Returns DimensionValueID and a message  error when selected value is not in range for this dimension 
            // Checks also if the value type is correct

            int lValueID = 0;
            string sQuery;
            Recordset rsTypes;
            int lCompValue;
            decimal cCompValue;
            DateTime dCompValue;
            bool bCheckOk = true;
            string sErrMsg = "";
            try
            {
                //#### Check if ValueType is Correct, is this the right choice ? Check if in ValueRange
                if (lProductID != 0)
                {
                    rsTypes = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductDimensions", "DimensionID=" + lDimensionID + " AND ProductID=" + lProductID);
                    // A dimension not assigned to the product is also accepted without checks.
                    if (!rsTypes.EOF)
                    {
                        // An lValueType other than -1 replaces the stored ValueType for this
                        // check, so values can be tested against a type before it is saved, as
                        // gbCheckProductDimensionValueType does.
                        if (lValueType != -1)
                            rsTypes.get_Fields("ValueType").Value = lValueType;
                        // 0 alpha, 1 integer, 2 fixed-point, 3 date; other types skip the check.
                        switch (rsTypes.get_Fields("ValueType").lValue)
                        {
                            // Alpha values are compared with culture-sensitive string.Compare, so
                            // with MinValue "A" and MaxValue "C" the value "B" passes and "D"
                            // fails.
                            case 0: // Alpha
                                // Each bound applies only when its field is not empty; with both
                                // set a single range message is used.
                                if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty() && rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                {
                                    if (string.Compare(sValue, rsTypes.get_Fields("MinValue").sValue) < 0 || string.Compare(sValue, rsTypes.get_Fields("MaxValue").sValue) > 0)
                                    {
                                        bCheckOk = false;

                                        sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert aushalb des Bereiches Min: ") + rsTypes.get_Fields("MinValue").sValue + " " + Dictionary.gsTranslate(oClientInfo, "und Max:") + rsTypes.get_Fields("MaxValue").sValue;
                                    }
                                }
                                else if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty())
                                {
                                    if (string.Compare(sValue, rsTypes.get_Fields("MinValue").sValue) < 0)
                                    {
                                        bCheckOk = false;
                                        sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert kleiner als Min: ") + rsTypes.get_Fields("MinValue").sValue;
                                    }
                                }
                                else if (rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                {
                                    if (string.Compare(sValue, rsTypes.get_Fields("MaxValue").sValue) > 0)
                                    {
                                        bCheckOk = false;
                                        sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert größer als Max: ") + rsTypes.get_Fields("MaxValue").sValue;
                                    }
                                }
                                break;
                            // Integer values must be numeric; they are converted with glCInt,
                            // compared with the integer bounds and written back as plain integer
                            // text.
                            case 1: // Int

                                // A non-numeric value fails with a translated message and leaves
                                // the value text unchanged.
                                if (!DataTypeFunctions.IsNumeric(sValue))
                                {
                                    bCheckOk = false;
                                    sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert ist keine Ganzzahl");
                                }
                                else
                                {
                                    // The converted integer is used for the comparisons below.
                                    lCompValue = DataTypeFunctions.glCInt(sValue);
                                    if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty() && rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        // Both bounds set: outside either one fails with the range
                                        // message, e.g. 12 against MinValue 1 and MaxValue 10.
                                        if (lCompValue < rsTypes.get_Fields("MinValue").lValue || lCompValue > rsTypes.get_Fields("MaxValue").lValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert aushalb des Bereiches Min: ") + rsTypes.get_Fields("MinValue").sValue + " " + Dictionary.gsTranslate(oClientInfo, "und Max:") + rsTypes.get_Fields("MaxValue").sValue;
                                        }
                                    }
                                    else if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (lCompValue < rsTypes.get_Fields("MinValue").lValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert kleiner als Min: ") + rsTypes.get_Fields("MinValue").sValue;
                                        }
                                    }
                                    else if (rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (lCompValue > rsTypes.get_Fields("MaxValue").lValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert größer als Max: ") + rsTypes.get_Fields("MaxValue").sValue;
                                        }
                                    }
                                    // The rewrite runs whether or not the range check passed.
                                    sValue = DataTypeFunctions.gsCStr(lCompValue); //Gleichungen muessen ohne 1000erpunkt uebergeben werden
                                }
                                break;

                            // Fixed-point values are first formatted to ValueDecimals places and
                            // parsed back, so comparison and stored text use the formatted number.
                            case 2: // Float

                                if (!DataTypeFunctions.IsNumeric(sValue))
                                {
                                    bCheckOk = false;
                                    sErrMsg = "Wert ist keine Festkommazahl";
                                }
                                else
                                {
                                    // ValueDecimals of the product dimension drives both this
                                    // formatting and gsFormatPlanNumber below.
                                    cCompValue = DataTypeFunctions.gcCCur(DataTypeFunctions.gsFormatNumber(sValue, rsTypes.get_Fields("ValueDecimals").lValue));
                                    if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty() && rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        // Compared against the decimal values of the bound fields.
                                        if (cCompValue < rsTypes.get_Fields("MinValue").cValue || cCompValue > rsTypes.get_Fields("MaxValue").cValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert aushalb des Bereiches Min:") + rsTypes.get_Fields("MinValue").sValue + " " + Dictionary.gsTranslate(oClientInfo, "und Max:") + rsTypes.get_Fields("MaxValue").sValue;
                                        }
                                    }
                                    else if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (cCompValue < rsTypes.get_Fields("MinValue").cValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert kleiner als Min:") + rsTypes.get_Fields("MinValue").sValue;
                                        }
                                    }
                                    else if (rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (cCompValue > rsTypes.get_Fields("MaxValue").cValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert größer als Max:") + rsTypes.get_Fields("MaxValue").sValue;
                                        }
                                    }
                                    // Written back through gsFormatPlanNumber, e.g. 3.5 with 2
                                    // decimals becomes "3.50", so lookups by ValueDesc see one
                                    // form.
                                    sValue = gsFormatPlanNumber(cCompValue, rsTypes.get_Fields("ValueDecimals").lValue);

                                }
                                break;
                            // Type 3 is a date: it must pass IsDate, is compared with the date
                            // bounds and is written back with ToShortDateString in the current
                            // culture.
                            case 3:
                                if (!DataTypeFunctions.IsDate(sValue))
                                {
                                    bCheckOk = false;
                                    sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert ist kein Datum");
                                }
                                else
                                {
                                    // The parsed date is compared with the bound fields read as
                                    // dates.
                                    dCompValue = DataTypeFunctions.gdtCDate(sValue);
                                    if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty() && rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (dCompValue < rsTypes.get_Fields("MinValue").dtValue || dCompValue > rsTypes.get_Fields("MaxValue").dtValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert aushalb des Bereiches Min: ") + rsTypes.get_Fields("MinValue").sValue + " " + Dictionary.gsTranslate(oClientInfo, "und Max:") + rsTypes.get_Fields("MaxValue").sValue;
                                        }
                                    }
                                    else if (rsTypes.get_Fields("MinValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (dCompValue < rsTypes.get_Fields("MinValue").dtValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert kleiner als Min: ") + rsTypes.get_Fields("MinValue").sValue;
                                        }
                                    }
                                    else if (rsTypes.get_Fields("MaxValue").sValue.bIsNotNullOrEmpty())
                                    {
                                        if (dCompValue > rsTypes.get_Fields("MaxValue").dtValue)
                                        {
                                            bCheckOk = false;
                                            sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert größer als Max: ") + rsTypes.get_Fields("MaxValue").sValue;
                                        }
                                    }
                                    // The short date form makes equal dates typed differently map
                                    // to the same ValueDesc.
                                    sValue = dCompValue.ToShortDateString();
                                }
                                break;
                        }
                    }
                }
                // A failed check skips the lookup and insert, leaving ValueID 0 while the message
                // is returned.
                if (bCheckOk)
                {
                    //#### Get ValueID
                    lValueID = DataMethods.glGetDBValue(oClientInfo, "ValueID", "tdDimensionValues", "DimensionID=" + lDimensionID + " AND ValueDesc= " + DataTools.gsStr2Sql(sValue));


                    // Check-only mode returns before any insert and before the expiry test;
                    // ValueID is 0 for a value not yet stored.
                    if (bCheckOnly)
                    {
                        return sErrMsg + ";" + lValueID + ";" + sValue;
                    }


                    //#### If not exists, add entry
                    if (lValueID == 0)
                    {
                        // New values get the next record ID of tdDimensionValues and are stored
                        // with the normalised text, so later lookups by ValueDesc find them.
                        sQuery = "INSERT INTO tdDimensionValues(ValueID,DimensionID,ValueDesc) VALUES($1$,$2$,$3$)";
                        lValueID = RecordID.glGetNextRecordID(oClientInfo, "tdDimensionValues");
                        sQuery = StringFunctions.Replace(sQuery, "$1$", lValueID);
                        sQuery = StringFunctions.Replace(sQuery, "$2$", lDimensionID);
                        sQuery = StringFunctions.Replace(sQuery, "$3$", DataTools.gsStr2Sql(sValue));

                        // The insert is not checked; the drawn ID is returned either way.
                        DataMethods2.glDBExecute(oClientInfo, sQuery);
                    }

                }

                //#### Check for IsExpired
                var bIsExpired = DataMethods.gbGetDBValue(oClientInfo, "IsExpired", "tdDimensionValues", "ValueID=" + lValueID.ToString());
                // An expired value is rejected even if it exists: the message replaces any earlier
                // one and ValueID becomes 0.
                if (bIsExpired)
                {
                    sErrMsg = Dictionary.gsTranslate(oClientInfo, "Wert ist gesperrt");
                    lValueID = 0;
                }

                // Example result for a new stored value: ";123;42" with an empty message, ValueID
                // 123 and the normalised text 42.
                return sErrMsg + ";" + lValueID + ";" + sValue;
            }
            catch (Exception ex)
            {
                // Unlike most methods here, the exception is logged and then thrown on, so callers
                // such as gbCheckProductDimensionValueType handle it.
                oClientInfo.LogSysEvent("Error in wfStockVariants.StockVariant.gsGetDynamicValue:" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Formats a decimal with exactly lDecimals places and no group separator, using the
        /// current culture's decimal separator; 1234.5 with 2 gives "1234.50", 1234.56 with 0 gives
        /// "1235".
        /// </summary>
        private static string gsFormatPlanNumber(decimal cValue, int lDecimals)
        {
            //This function converts a Decimal in to a string without thousands delimiter 
            var sDimDecimals = "";
            // A pattern of "0." followed by lDecimals zeros, e.g. "0.000" for 3.
            if (lDecimals > 0)
                sDimDecimals = "0." + new string('0', lDecimals);
            else
                sDimDecimals = "0";

            // Custom numeric format string of .NET; only a "#" or "," would add grouping, and
            // neither is used.
            return cValue.ToString(sDimDecimals);
        }

        /// <summary>
        /// Tells whether a variant is usable on a date: it must not be expired and dDate must lie
        /// inside the optional ValidFrom..ValidTo range, both ends inclusive, a NULL end being
        /// open. A missing variant row counts as usable unless NonExistingVariantsAreExpired is set
        /// and the product has other variants.
        /// </summary>
        public static bool gbGetVariantStatus(ClientInfo oClientInfo, int lProductID, int lVariantID, DateTime dDate = default)
        {
            //#### returns if variant is not expired and valid for this date
            //#### dont give any dDate for check if this is the current date

            Recordset rsTest;
            // After the default handling below this is always true, so the date test always runs.
            bool bChkDate;
            bool gbGetVariantStatus = false;

            try
            {
                // gbDate decides whether a usable date was passed; if not, today is used.
                bChkDate = DataTypeFunctions.gbDate(dDate);
                if (bChkDate == false)
                {
                    dDate = DateTime.Today;
                    bChkDate = true;
                }

                // Starts as true so a missing row counts as usable.
                gbGetVariantStatus = true;

                // Reads the whole variant row, matched by product and variant.
                rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductVariants", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString());
                if (!rsTest.EOF)
                {

                    if (bChkDate)
                    {
                        // No ValidFrom: only ValidTo can restrict, and it must not lie before
                        // dDate.
                        if (DataTypeFunctions.IsDBNull(rsTest.get_Fields("ValidFrom").Value))
                        {
                            if (DataTypeFunctions.IsDBNull(rsTest.get_Fields("ValidTo").Value))
                                gbGetVariantStatus = true;
                            else if (rsTest.get_Fields("ValidTo").dtValue >= dDate)
                                gbGetVariantStatus = true;
                            else
                                gbGetVariantStatus = false;
                        }
                        else if (rsTest.get_Fields("ValidFrom").dtValue <= dDate)
                        {
                            // ValidFrom not after dDate: ValidTo, when set, must not lie before
                            // dDate.
                            if (!DataTypeFunctions.IsDBNull(rsTest.get_Fields("ValidTo").Value))
                            {
                                if (rsTest.get_Fields("ValidTo").dtValue >= dDate)
                                    gbGetVariantStatus = true;
                                else
                                    gbGetVariantStatus = false;
                            }
                            else
                                gbGetVariantStatus = true;
                        }
                        else
                            gbGetVariantStatus = false;
                    }

                    // Only a variant valid on the date is checked for IsExpired.
                    if (gbGetVariantStatus)
                        gbGetVariantStatus = !rsTest.get_Fields("IsExpired").bValue; // is the variant expired?

                }
                else
                {

                    // With this general property, a variant missing from a product that has other
                    // variants counts as expired; a product without any variant rows keeps true.
                    if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "NonExistingVariantsAreExpired"))
                    {
                        //#### check if there are any entries with this product id
                        if (DataMethods.gbDBExists(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + lProductID.ToString()))
                            gbGetVariantStatus = false;
                    }
                }
                //#### not expired
                rsTest.Close();

                // The recordset is closed in both branches before returning.
                return gbGetVariantStatus;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbGetVariantStatus : " + ex.Message);
                // Returns the value reached so far, true once the try block passed its first
                // steps.
                return gbGetVariantStatus;
            }
        }

        /// <summary>
        /// Wrapper that discards the found flag.
        /// </summary>
        public static decimal gcGetVariantPrice(ClientInfo oClientInfo, int lProductID, int lVariantID, int lAddID, int lType)
        {
            bool bPriceFound = false;
            // The flag is passed by reference and then ignored.
            return gcGetVariantPrice(oClientInfo, lProductID, lVariantID, lAddID, lType, ref bPriceFound);
        }
        /// <summary>
        /// Reads the base price (the Quantity=0 row) of a variant from one of five tables chosen by
        /// lType: 1 price list, 2 supplier, 3 customer, 4 project, 5 supplier project; lAddID is
        /// the ID of that list, supplier, customer or project. bPriceFound tells a stored price of
        /// 0 apart from a missing row. An unknown type logs, returns 0 and leaves bPriceFound
        /// unchanged.
        /// </summary>
        public static decimal gcGetVariantPrice(ClientInfo oClientInfo, int lProductID, int lVariantID, int lAddID, int lType, ref bool bPriceFound)
        {
            //#### returns price from variant: type 1=pricelist 2=supplier 3=customer, 4=project, 5=Supplierproject
            Recordset rsPrice;
            // Local result; decimal default is 0.
            decimal gcGetVariantPrice = default;

            try
            {
                switch (lType)
                {
                    case 1:
                        // Quantity=0 selects the base price, not a scaled price.
                        rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, "Price", "tdPriceListProducts", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND PriceListID=" + lAddID.ToString() + " AND Quantity=0");
                        break;
                    case 2:
                        rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, "Price", "tdProductSupplierPrices", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND SupplierID=" + lAddID.ToString());
                        break;
                    case 3:
                        rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, "Price", "tdProductCustomerPrices", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND CustomerID=" + lAddID.ToString());
                        break;
                    case 4:
                        rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, "Price", "tdProductProjectPrices", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND ProjectID=" + lAddID.ToString());
                        break;
                    case 5:
                        rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, "Price", "tdSupplierProjectProductPrices", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND SupplierProjectID=" + lAddID.ToString());
                        break;
                    default:
                        oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gcGetVariantPrice - unbekannter Typ:" + lType);
                        return 0;
                }
                // The first matching row is used if several exist.
                if (!rsPrice.EOF)
                {
                    gcGetVariantPrice = rsPrice.get_Fields("Price").cValue;
                    bPriceFound = true;
                }
                else
                {
                    // A missing row gives price 0 and a false flag.
                    gcGetVariantPrice = 0;
                    bPriceFound = false;
                }
                // Closed before returning.
                rsPrice.Close();

                return gcGetVariantPrice;

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gcGetVariantPrice : " + ex.Message);
                // The value reached so far, 0 unless the price was already read.
                return gcGetVariantPrice;
            }

        }

        /// <summary>
        /// Wrapper that discards the found flag.
        /// </summary>
        public static decimal gcGetVariantDiscount(ClientInfo oClientInfo, int lProductID, int lVariantID, int lAddID, int lType)
        {
            bool bFoundDiscount = false;
            // The flag is passed by reference and then ignored.
            return gcGetVariantDiscount(oClientInfo, lProductID, lVariantID, lAddID, lType, ref bFoundDiscount);
        }
        /// <summary>
        /// Reads the base discount (the Quantity=0 row) of a variant from one of five tables chosen
        /// by lType, the same numbering as gcGetVariantPrice, with lAddID as the ID of the list,
        /// supplier, customer or project. bFoundDiscount tells a stored 0 apart from a missing row;
        /// unknown types log and return 0.
        /// </summary>
        public static decimal gcGetVariantDiscount(ClientInfo oClientInfo, int lProductID, int lVariantID, int lAddID, int lType, ref bool bFoundDiscount)
        {
            // Returns Discount for this Variant: Type 1=DlgPriceList 2=DlgSupplier, 3=DlgCustomer, 4=DlgProject, 5=SupplierProject
            // Returns 0 if the Discount does not exist or if an error occurs
            Recordset rsSearch;
            // Local result; decimal default is 0.
            decimal gcGetVariantDiscount = default;
            try
            {
                switch (lType)
                {
                    case 1:
                        rsSearch = DataMethods.grsGetDBRecordset(oClientInfo, "Discount", "tdDiscountListProducts", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + "AND DiscountListID=" + lAddID.ToString() + " AND Quantity=0");
                        break;
                    case 2:
                        rsSearch = DataMethods.grsGetDBRecordset(oClientInfo, "Discount", "tdProductSupplierDiscounts", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND SupplierID=" + lAddID.ToString());
                        break;
                    case 3:
                        rsSearch = DataMethods.grsGetDBRecordset(oClientInfo, "Discount", "tdProductCustomerDiscounts", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND CustomerID=" + lAddID.ToString());
                        break;
                    case 4:
                        rsSearch = DataMethods.grsGetDBRecordset(oClientInfo, "Discount", "tdProductProjectDiscounts", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND ProjectID=" + lAddID.ToString());
                        break;
                    case 5:
                        rsSearch = DataMethods.grsGetDBRecordset(oClientInfo, "Discount", "tdSupplierProjectProductDiscounts", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Quantity=0 AND SupplierProjectID=" + lAddID.ToString());
                        break;
                    default:
                        oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gcGetVariantPrice - unbekannter Typ:" + lType);
                        return 0;
                }
                // The first matching row is used if several exist.
                if (!rsSearch.EOF)
                {
                    gcGetVariantDiscount = rsSearch.get_Fields("Discount").cValue;
                    bFoundDiscount = true;
                }
                else
                {
                    // A missing row gives discount 0 and a false flag.
                    gcGetVariantDiscount = 0;
                    bFoundDiscount = false;
                }

                // Closed before returning.
                rsSearch.Close();
                return gcGetVariantDiscount;

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gcGetVariantDiscount : " + ex.Message);
                // The value reached so far, 0 unless the discount was already read.
                return gcGetVariantDiscount;
            }

        }

        /// <summary>
        /// Minimum stock notification level stored on the variant row;
        /// gbSaveVariantStockNotification writes it for division 0.
        /// </summary>
        public static decimal gcGetVariantStockNotification(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            return DataMethods.gcGetDBValue(oClientInfo, "StockNotification", "tdProductVariants", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString());
        }

        /// <summary>
        /// Maximum stock notification level stored on the variant row.
        /// </summary>
        public static decimal gcGetVariantStockNotificationMax(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            return DataMethods.gcGetDBValue(oClientInfo, "StockNotificationMax", "tdProductVariants", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString());
        }

        /// <summary>
        /// Division 0 means the variant row itself; other divisions read
        /// tdProductStockNotifications for that DivisionNr.
        /// </summary>
        public static decimal gcGetVariantStockNotificationDiv(ClientInfo oClientInfo, int lProductID, int lVariantID, int lDivisionNr)
        {
            if (lDivisionNr == 0)
                return gcGetVariantStockNotification(oClientInfo, lProductID, lVariantID);
            else
                return DataMethods.gcGetDBValue(oClientInfo, "StockNotification", "tdProductStockNotifications", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND DivisionNr=" + lDivisionNr.ToString());
        }

        /// <summary>
        /// Same split as gcGetVariantStockNotificationDiv, for the maximum level.
        /// </summary>
        public static decimal gcGetVariantStockNotificationMaxDiv(ClientInfo oClientInfo, int lProductID, int lVariantID, int lDivisionNr)
        {
            if (lDivisionNr == 0)
                return gcGetVariantStockNotificationMax(oClientInfo, lProductID, lVariantID);
            else
                return DataMethods.gcGetDBValue(oClientInfo, "StockNotificationMax", "tdProductStockNotifications", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND DivisionNr=" + lDivisionNr.ToString());
        }

        /// <summary>
        /// Returns ValidFrom and ValidTo as text joined by "_"; variant IDs 0 and -1, a missing row
        /// and any error all give "_". This query passes the IDs as parameters through QueryParams
        /// instead of putting them into the SQL text.
        /// </summary>
        public static string gsGetVariantValid(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            //#### return string ValidFrom_ValidTo

            if (lVariantID == -1 || lVariantID == 0)
                return "_";

            var sResult = "";
            try
            {
                // Named parameters @ProductID and @VariantID are bound to the values below.
                var qParams = new QueryParams();
                qParams.AddParam("ProductID", lProductID);
                qParams.AddParam("VariantID", lVariantID);
                var rsTest = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "ValidFrom,ValidTo", "tdProductVariants", "ProductID=@ProductID AND VariantID=@VariantID", qParams);

                // No row gives "_", the same as no dates.
                if (rsTest.EOF)
                    return "_";

                // Columns by position: 0 is ValidFrom, 1 is ValidTo.
                sResult = rsTest[0].sValue + "_" + rsTest[1].sValue;

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants.StockVariant.gsGetVariantValid: " + ex.Message);
                return "_";
            }

            // Set inside the try block unless an early return happened.
            return sResult;
        }

        /// <summary>
        /// Lists every combination of the product's mandatory dimensions that are not
        /// serial-number, charge or version dimensions, with lChangedDimensionID fixed to
        /// lNewDimensionValueID and each other such dimension taking every one of its values, as
        /// underscore strings joined by ";". Dimensions 5 (changed to 17) and 8 (values 3 and 4)
        /// give "5-17_8-3;5-17_8-4". gbExcludeDimensionValue uses the result.
        /// </summary>
        public static string gsGetVariantCombination(ClientInfo oClientInfo, int lProductID, int lChangedDimensionID, int lNewDimensionValueID)
        {
            //#### replace the variant for product and dimensionid with the new dimensionvalue
            string sQuery;
            Recordset rsTest;

            string gsGetVariantCombination = "";
            try
            {
                // Dimensions of the product with Mandetory -1 that are neither serial number,
                // charge nor version, in OrderIndex order.
                sQuery = "SELECT tdProductDimensions.DimensionID " +
                         " FROM tdProductDimensions " +
                         " INNER JOIN tdDimensions ON tdProductDimensions.DimensionID=tdDimensions.DimensionID " +
                         " inner join tdDimensionTypes on tdDimensionTypes.DimensionTypeID = tdDimensions.DimensionType " +
                         "WHERE tdProductDimensions.ProductID=" + lProductID + " AND Mandetory=-1 AND IsSerialNumber=0 and isCharge=0 and isVersion=0";
                sQuery += " ORDER BY tdProductDimensions.OrderIndex";
                rsTest = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);

                // One candidate list per dimension, in OrderIndex order.
                var combinations = new List<List<string>>();

                while (!rsTest.EOF)
                {
                    // The changed dimension contributes only the new value.
                    if (lChangedDimensionID == rsTest.get_Fields("DimensionID").lValue)
                    {
                        var combination = new List<string> { $"{lChangedDimensionID}-{lNewDimensionValueID}" };
                        combinations.Add(combination);
                    }
                    else
                    {
                        // Every value of another dimension, ordered by OrderIndex then ValueDesc,
                        // expired values included.
                        var rsTest2 = DataMethods.grsGetDBRecordset(oClientInfo, "ValueID", "tdDimensionValues",
                            "DimensionID=" + rsTest.get_Fields("DimensionID").lValue.ToString(), "", "OrderIndex,ValueDesc");

                        var allValues = new List<string>();
                        while (!rsTest2.EOF)
                        {
                            // Each candidate already has the "dim-value" form used in combination
                            // strings.
                            allValues.Add($"{rsTest.get_Fields("DimensionID").lValue}-{rsTest2.get_Fields("ValueID").lValue}");
                            rsTest2.MoveNext();
                        }

                        // A dimension without values adds an empty list, which leaves no
                        // combination at all.
                        combinations.Add(allValues);
                    }

                    rsTest.MoveNext();
                }
                rsTest.Close();

                var combos = new List<string>();
                // Builds the cartesian product; with no dimensions the result is a single empty
                // string.
                mGenerateCombinations(combinations, 0, "", combos);
                // ";" joins the combinations without a trailing separator.
                gsGetVariantCombination = string.Join(";", combos);
                return gsGetVariantCombination;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetVariantCombination : " + ex.Message);
                // Empty string on error.
                return "";
            }
        }

        /// <summary>
        /// Depth-first cartesian product: each value of the dimension at lDimensionIndex is
        /// appended with "_" and the next dimension is handled recursively; at the end of the list
        /// the finished string is collected. The last dimension varies fastest, so lists [5-17] and
        /// [8-3, 8-4] give "5-17_8-3" then "5-17_8-4".
        /// </summary>
        private static void mGenerateCombinations(List<List<string>> oDimensions, int lDimensionIndex, string sCurrentCombination, List<string> oCombinations)
        {
            // Past the last dimension the accumulated string is one complete combination.
            if (lDimensionIndex == oDimensions.Count)
            {
                oCombinations.Add(sCurrentCombination);
                return;
            }

            foreach (var value in oDimensions[lDimensionIndex])
            {
                // "_" goes only between parts, never before the first.
                var nextCombination = sCurrentCombination + (sCurrentCombination == "" ? "" : "_") + value;
                mGenerateCombinations(oDimensions, lDimensionIndex + 1, nextCombination, oCombinations);
            }
        }

        /// <summary>
        /// Recursively lists all combinations of the product's plain mandatory dimension values,
        /// each ending in ";" and appended to sCombination. bIDs gives "dim-value" parts joined by
        /// "_", otherwise value texts joined by " / ". Callers start with empty sCombination and
        /// sInit. Dimension 5 with values 1 and 2 before dimension 8 with values 3 and 4 gives
        /// "5-1_8-3;5-1_8-4;5-2_8-3;5-2_8-4;" with bIDs set.
        /// </summary>
        public static string gsGetVariantCombination(ClientInfo oClientInfo, int lProductID, string sCombination, string sClause, string sInit, bool bIDs)
        {
            //#### returns the variantcombination for the product
            string sQuery;
            Recordset rsTest;
            // Clause handed to the deeper call: the caller's clause plus exclusion of the current
            // dimension.
            string gsFormString = "";
            int iValueID, iDimensionID; //siDim, siVal
            // Prefix of the current row: sInit extended by the current value.
            string formString = "";

            string gsGetVariantCombination = "";
            try
            {
                // Rows of dimension and value for mandatory dimensions that are neither serial
                // number, charge nor version, ordered by OrderIndex and ValueID, so the next
                // dimension's rows come first.
                sQuery = "SELECT tdProductDimensions.DimensionID, tdDimensionValues.ValueID,ValueDesc FROM tdProductDimensions INNER JOIN " +
                         "tdDimensionValues ON tdProductDimensions.DimensionID=tdDimensionValues.DimensionID INNER JOIN " +
                         "tdDimensions ON tdProductDimensions.DimensionID=tdDimensions.DimensionID " +
                         "inner join tdDimensionTypes on tdDimensionTypes.DimensionTypeID = tdDimensions.DimensionType " +
                         "WHERE tdProductDimensions.ProductID=" + lProductID.ToString() + " AND Mandetory=-1 AND IsSerialNumber=0 and isCharge=0 and isVersion=0";

                // sClause is appended raw and must start with " AND"; the deeper calls pass
                // exclusions of dimensions already handled.
                if (sClause.bIsNotNullOrEmpty())
                    sQuery += sClause;

                sQuery += " ORDER BY tdProductDimensions.OrderIndex, tdDimensionValues.ValueID";

                rsTest = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);

                // With rows left, the first dimension of this level is enumerated value by value.
                if (!rsTest.EOF)
                {
                    // Starts at the first row so that row itself does not trigger recursion.
                    iValueID = rsTest.get_Fields("ValueID").lValue;
                    iDimensionID = rsTest.get_Fields("DimensionID").lValue;

                    while (!rsTest.EOF)
                    {
                        // A new value means the previous row's value is finished at this level:
                        // recurse for the remaining dimensions with the previous prefix and
                        // clause, collecting into sCombination.
                        if ((iValueID != rsTest.get_Fields("ValueID").lValue))
                        {
                            sCombination = StockVariant.gsGetVariantCombination(oClientInfo, lProductID, sCombination, gsFormString, formString, bIDs);

                            // When the dimension changed, the first dimension of this level is
                            // done and the deeper calls covered the remaining ones, so the
                            // collected text is returned.
                            if (!(iDimensionID == rsTest.get_Fields("DimensionID").lValue))
                            {
                                //#### we have only chosen one value for dim, thats enough
                                return sCombination;
                            }
                        }

                        // The prefix from the caller is extended by the current row's value.
                        if (sInit.bIsNotNullOrEmpty())
                        {
                            // ID form "dim-value" joined by "_", display form value text joined by
                            // " / ".
                            if (bIDs) //#### we have to give back the combinationstring, not the variantdesc to create a new variant in the next step
                                formString = sInit + "_" + rsTest.get_Fields("DimensionID").sValue + "-" + rsTest.get_Fields("ValueID").sValue;
                            else //#### displaystring
                                formString = sInit + " / " + rsTest.get_Fields("ValueDesc").sValue;
                        }
                        else
                        {
                            if (bIDs)
                                formString = rsTest.get_Fields("DimensionID").sValue + "-" + rsTest.get_Fields("ValueID").sValue;
                            else
                                formString = rsTest.get_Fields("ValueDesc").sValue;
                        }

                        // Excludes the current dimension so the deeper call starts with the next
                        // one.
                        gsFormString = sClause + " AND tdProductDimensions.DimensionID<>" + rsTest.get_Fields("DimensionID").sValue;

                        // Remembered to detect the next value and dimension change.
                        iValueID = rsTest.get_Fields("ValueID").lValue;
                        iDimensionID = rsTest.get_Fields("DimensionID").lValue;
                        rsTest.MoveNext();
                    }
                }
                else
                {
                    rsTest.Close();
                    // No dimension left: the prefix is a finished combination and is appended with
                    // ";".
                    return sCombination + sInit + ";";
                }
                rsTest.Close();
                // The loop ran out without a dimension change, so this level is the last dimension
                // and its final value is appended directly as a finished combination.
                return sCombination + formString + ";";
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetVariantCombination : " + ex.Message);
                // Empty string on error, losing anything collected.
                return "";
            }
        }

        /// <summary>
        /// Saves validity dates and the active flag of variants from dialog XML under DlgParams.
        /// With sMatrix "true" each child whose name contains "chk" is one variant, with
        /// txtValidFrom and txtValidTo siblings named with the same combination; otherwise the
        /// children containing "cbo" form one combination and txtValidFrom, txtValidTo and chkAktiv
        /// apply to it. A variant is created first when dates are given or it is being deactivated.
        /// Returns false on the first failure, after logging.
        /// </summary>
        public static bool gbSaveVariantActivation(ClientInfo oClientInfo, int lProductID, string sMatrix, XmlDocument oXML)
        {
            //#### save expirations of variants for productid 
            XmlNode xNode;
            int lType;
            int lVariantID;
            string sItem1 = "";
            string sQuery, sQuery2;
            string sValue1 = "";
            string sValue2 = "";

            int lValue = 0;
            string sValue;
            string sStringDimensionId;
            bool bIsExpired;
            // Event object for the after-event; replaced per saved variant.
            var oEventObj = new DynamicObject();
            string sErrorMsg = "";

            try
            {
                // Without a DlgParams node nothing is saved and true is returned.
                xNode = oXML.selectSingleNode("//DlgParams");
                sStringDimensionId = "";

                if (xNode != null)
                {
                    // sMatrix is compared as text; anything but "true" selects the single form.
                    if (sMatrix == "true")
                        lType = 1;
                    else
                        lType = 2;

                    switch (lType)
                    {
                        case 1:
                            // Matrix form: one checkbox per variant.
                            foreach (XmlNode xCurrent in xNode.childNodes())
                            {
                                if (StringFunctions.InStr(1, xCurrent.nodeName, "chk", true) != 0)
                                {
                                    // The rest of the node name after its three-letter prefix is
                                    // the combination, used both to find the date fields and the
                                    // variant.
                                    sStringDimensionId = StringFunctions.Mid(xCurrent.nodeName, 4);
                                    // Missing date fields leave the values empty.
                                    mbGetNodeValue(oClientInfo, xNode, "txtValidFrom" + sStringDimensionId, ref sValue1);
                                    mbGetNodeValue(oClientInfo, xNode, "txtValidTo" + sStringDimensionId, ref sValue2);
                                    // -1 when the variant does not exist yet.
                                    lVariantID = glGetVariantID(oClientInfo, lProductID, sStringDimensionId);
                                    // A variant must exist before dates or an inactive state can
                                    // be stored, so one is created when either date is set or the
                                    // checkbox is "0". The underscore form becomes the "$:$" form
                                    // with quantity 0: "5-17_8-3" turns into "0$:$5$,$17$;$8$,$3".
                                    if ((sValue1 + sValue2).bIsNotNullOrEmpty() || xCurrent.text == "0")
                                    {
                                        var sVariantOptions = "0$:$" + StringFunctions.Replace(StringFunctions.Replace(sStringDimensionId, "-", "$,$", true), "_", "$;$", true);
                                        gsXMLGetVariant(oClientInfo, lProductID, sVariantOptions, "");
                                        // The ID is read again after gsXMLGetVariant may have
                                        // created the variant.
                                        lVariantID = glGetVariantID(oClientInfo, lProductID, sStringDimensionId);
                                        // glGetVariantID gives 0 only after an exception, -1 when
                                        // not found.
                                        if (lVariantID == 0)
                                        {
                                            oClientInfo.LogSysEvent("Error creating Variant-Combination:" + sStringDimensionId + " ProductID:" + lProductID.ToString());
                                            return false;
                                        }
                                    }
                                    // -1 means no variant exists and none was needed (active, no
                                    // dates), so nothing is written.
                                    if (lVariantID != -1)
                                    {
                                        // The checkbox text is converted to bool and inverted:
                                        // checked means not expired.
                                        bIsExpired = !DataTypeFunctions.gbCBool(xCurrent.text);
                                        sQuery2 = "UPDATE tdProductVariants SET ";
                                        if (sValue1.bIsNotNullOrEmpty())
                                            sValue = "ValidFrom=" + DataTools.gsDate2Sql(sValue1);
                                        else
                                            sValue = "ValidFrom=Null";
                                        // Empty date fields store NULL, which gbGetVariantStatus
                                        // treats as an open end.
                                        if (sValue2.bIsNotNullOrEmpty())
                                            sValue += ",ValidTo=" + DataTools.gsDate2Sql(sValue2);
                                        else
                                            sValue += ",ValidTo=Null";
                                        // IsExpired is written as glCInt of the bool.
                                        sQuery2 += sValue + ",IsExpired=" + DataTypeFunctions.glCInt(bIsExpired) + " WHERE ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID;

                                        // Exactly one row must be updated; any other count aborts
                                        // with false.
                                        if (DataMethods2.glDBExecute(oClientInfo, sQuery2) != 1)
                                        {
                                            oClientInfo.LogSysEvent("Error updating ProductVariant (Matrix Save):" + sStringDimensionId + " ProductID:" + lProductID + " SQL:" + sQuery2);
                                            return false;
                                        }

                                        // After-event Variants/Activation gets dates, IsExpired,
                                        // IDs and the form type; the event key is
                                        // "ProductID;VariantID".
                                        oEventObj = new DynamicObject();
                                        oEventObj.set_Prop("ValidFrom", sValue1);
                                        oEventObj.set_Prop("ValidTo", sValue2);
                                        oEventObj.set_Prop("IsExpired", bIsExpired);
                                        oEventObj.set_Prop("ProductID", lProductID);
                                        oEventObj.set_Prop("VariantID", lVariantID);
                                        oEventObj.set_Prop("Type", lType);

                                        // A failing handler stops the save with false; earlier
                                        // variants stay saved.
                                        if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Variants", "Activation", lProductID + ";" + lVariantID, oEventObj, ref sErrorMsg))
                                        {
                                            oClientInfo.LogSysEvent("Error Event Variants - Activation:" + sErrorMsg);
                                            return false;
                                        }
                                    }
                                }
                            }
                            break;

                        case 2:
                            // Single form: all combo boxes together describe one variant.
                            foreach (XmlNode xItems in xNode.childNodes())
                            {
                                // Every child whose name contains "cbo" adds a part; the dimension
                                // is the name without "cboAll" and the value the node text, so
                                // cboAll5 = 17 and cboAll8 = 3 give "5-17_8-3".
                                if (StringFunctions.InStr(1, xItems.nodeName, "cbo", true) != 0)
                                {
                                    if (sStringDimensionId.bIsNotNullOrEmpty())
                                        sStringDimensionId += "_";
                                    sStringDimensionId += StringFunctions.Replace(xItems.nodeName, "cboAll", "", true) + "-" + xItems.text;
                                }
                            }

                            // Field names are fixed here, without combination suffix.
                            mbGetNodeValue(oClientInfo, xNode, "txtValidFrom", ref sValue1);
                            mbGetNodeValue(oClientInfo, xNode, "txtValidTo", ref sValue2);
                            mbGetNodeValue(oClientInfo, xNode, "chkAktiv", ref sItem1);
                            // chkAktiv text is read as an integer, then as a bool, then inverted.
                            bIsExpired = !DataTypeFunctions.gbCBool(DataTypeFunctions.glCInt(sItem1));
                            lVariantID = glGetVariantID(oClientInfo, lProductID, sStringDimensionId);
                            // A variant is created when dates are given or it is set inactive.
                            if (sValue1.bIsNotNullOrEmpty() || sValue2.bIsNotNullOrEmpty() || bIsExpired)
                            {
                                // Same "$:$" conversion with quantity 0 as in the matrix form.
                                var sVariantOptions = "0$:$" + StringFunctions.Replace(StringFunctions.Replace(sStringDimensionId, "-", "$,$", true), "_", "$;$", true);
                                gsXMLGetVariant(oClientInfo, lProductID, sVariantOptions, "");
                                lVariantID = glGetVariantID(oClientInfo, lProductID, sStringDimensionId);
                                if (lVariantID == 0)
                                {
                                    oClientInfo.LogSysEvent("Error creating Variant-Combination:" + sStringDimensionId + " ProductID:" + lProductID.ToString());
                                    return false;
                                }
                            }
                            // -1 means no variant exists and none was needed.
                            if (lVariantID != -1)
                            {
                                // Same UPDATE layout as the matrix form.
                                sQuery2 = "UPDATE tdProductVariants SET ";
                                if (sValue1.bIsNotNullOrEmpty())
                                    sValue = "ValidFrom=" + DataTools.gsDate2Sql(sValue1);
                                else
                                    sValue = "ValidFrom=Null";
                                if (sValue2.bIsNotNullOrEmpty())
                                    sValue += ",ValidTo=" + DataTools.gsDate2Sql(sValue2);
                                else
                                    sValue += ",ValidTo=Null";
                                sQuery2 += sValue + ",IsExpired=" + DataTypeFunctions.glCInt(bIsExpired).ToString() + " WHERE ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID;
                                // Exactly one row must be updated.
                                if (DataMethods2.glDBExecute(oClientInfo, sQuery2) != 1)
                                {
                                    oClientInfo.LogSysEvent("Error updating ProductVariant (Single Save):" + sStringDimensionId + " ProductID:" + lProductID + " SQL:" + sQuery2);
                                    return false;
                                }

                                // Same after-event as the matrix form, with Type 2.
                                oEventObj = new DynamicObject();
                                oEventObj.set_Prop("ValidFrom", sValue1);
                                oEventObj.set_Prop("ValidTo", sValue2);
                                oEventObj.set_Prop("IsExpired", bIsExpired);
                                oEventObj.set_Prop("ProductID", lProductID);
                                oEventObj.set_Prop("VariantID", lVariantID);
                                oEventObj.set_Prop("Type", lType);
                                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Variants", "Activation", lProductID + ";" + lVariantID, oEventObj, ref sErrorMsg))
                                {
                                    oClientInfo.LogSysEvent("Error Event Variants - Activation:" + sErrorMsg);
                                    return false;
                                }
                            }
                            break;
                    }
                }
                // Reached when every node was saved or skipped.
                return true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbSaveVariantActivation : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves variant prices for one price list, supplier, customer, project or supplier project
        /// (lType 1..5, lAddID its ID) from dialog XML. Children of DlgParams whose name contains
        /// "txtPriceList" carry an escaped XML document of quantity/price pairs; every other child
        /// is a single base price with quantity 0, its name holding the combination. Variants are
        /// created through gsXMLGetVariant before prices are written. Write errors are only logged;
        /// false comes back only after an exception.
        /// </summary>
        public static bool gbSaveVariantPriceLists(ClientInfo oClientInfo, int lProductID, int lAddID, XmlDocument oXML, int lType)
        {
            //#### Save pricelists for this addresses. Type 1=DlgPriceList, 2=DlgSupplier, 3=DlgCustomer, 4=DlgProject, 5=SupplierProject
            XmlNode xmlNode;
            int lVariantID;
            string sStringValue = "";
            string sValue;
            string sQuery = "";
            decimal cPrice = default;
            // Keeps its last value between nodes of the loop.
            decimal cQuantity = default;
            int lCounter = 0, lCounter2;
            string sDimensionId;
            XmlDocument oXML_2;
            XmlNode xmlNode_2;
            int lID = 0;

            try
            {
                // A missing DlgParams node throws on childNodes and returns false through the
                // catch block.
                xmlNode = oXML.selectSingleNode("//DlgParams");
                sStringValue = "";

                lCounter = 0;
                // Each child is either a scaled-price block or a single base price.
                foreach (XmlNode xCurrent in xmlNode.childNodes())
                {
                    lCounter++;
                    // Scaled prices for one variant.
                    if (StringFunctions.InStr(1, xCurrent.nodeName, "txtPriceList", true) > 0)
                    { //#### Serie)
                        // The node name without "txtPriceList" is the underscore combination.
                        sStringValue = StringFunctions.Replace(xCurrent.nodeName, "txtPriceList", "", true);
                        // The same combination in the "$:$" form with quantity 0, for
                        // gsXMLGetVariant.
                        sDimensionId = "0$:$" + StringFunctions.Replace(StringFunctions.Replace(sStringValue, "-", "$,$", true), "_", "$;$", true);

                        if (xCurrent.text.bIsNotNullOrEmpty())
                        {
                            // The text holds escaped XML; msXMLDecode restores it before it is
                            // parsed as its own document.
                            sValue = msXMLDecode(xCurrent.text);
                            if (sValue.bIsNotNullOrEmpty())
                            {
                                oXML_2 = new XmlDocument();
                                // Text that does not parse is skipped without a message.
                                if (oXML_2.loadXML(sValue))
                                {
                                    lCounter2 = 0;

                                    // Ensures the variant exists, then reads its ID by the
                                    // underscore form.
                                    gsXMLGetVariant(oClientInfo, lProductID, sDimensionId, ""); //#### make sure variants are generated
                                    lVariantID = glGetVariantID(oClientInfo, lProductID, sStringValue);
                                    xmlNode_2 = oXML_2.selectSingleNode("DlgParams");
                                    switch (lType)
                                    {
                                        case 1:
                                            // All scaled prices (Quantity>0) of the variant for
                                            // this list are deleted first, so the dialog content
                                            // replaces them; the base price row is kept.
                                            DataMethods2.glDBDelete(oClientInfo, "tdPriceListProducts", "ProductID=" + lProductID.ToString() + " AND PriceListID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 2:
                                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", "ProductID=" + lProductID.ToString() + " AND SupplierID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 3:
                                            DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", "ProductID=" + lProductID.ToString() + " AND CustomerID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 4:
                                            DataMethods2.glDBDelete(oClientInfo, "tdProductProjectPrices", "ProductID=" + lProductID.ToString() + " AND ProjectID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 5:
                                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductPrices", "ProductID=" + lProductID.ToString() + " AND SupplierProjectID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                    }

                                    // Children are read in pairs of txtQuantity and txtPrice;
                                    // after the second child of a pair the values are saved if
                                    // both are non-zero.
                                    foreach (XmlNode xCurrent1 in xmlNode_2.childNodes())
                                    {
                                        lCounter2++;
                                        // Non-numeric quantities become 0.
                                        if (StringFunctions.InStr(1, xCurrent1.nodeName, "txtQuantity", true) > 0)
                                        {
                                            if (DataTypeFunctions.IsNumeric(xCurrent1.text))
                                                cQuantity = DataTypeFunctions.gcCCur(xCurrent1.text);
                                            else
                                                cQuantity = 0;
                                        }
                                        // Non-numeric prices become 0.
                                        if (StringFunctions.InStr(1, xCurrent1.nodeName, "txtPrice", true) > 0)
                                        {
                                            if (DataTypeFunctions.IsNumeric(xCurrent1.text))
                                                cPrice = DataTypeFunctions.gcCCur(xCurrent1.text);
                                            else
                                                cPrice = 0;
                                        }

                                        if (lCounter2 == 2)
                                        {

                                            if (cPrice != 0 && cQuantity != 0)
                                            {
                                                lCounter2 = 0;
                                                // Variant IDs -1 (not found) and 0 (error) are
                                                // skipped.
                                                if (lVariantID > 0)
                                                {
                                                    switch (lType)
                                                    {
                                                        case 1:
                                                            // Looks for a scaled price row with exactly this
                                                            // quantity; Str gives the number text used in the
                                                            // SQL.
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdPriceListProducts", "ProductID=" + lProductID + " AND PriceListID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 2:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdProductSupplierPrices", "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 3:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdProductCustomerPrices", "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 4:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdProductProjectPrices", "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 5:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdSupplierProjectProductPrices", "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                    }

                                                    // 0 is taken as "no row"; a new PriceID is drawn
                                                    // from the table's record counter.
                                                    if (lID == 0)
                                                    {
                                                        switch (lType)
                                                        {
                                                            case 1:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdPriceListProducts");
                                                                sQuery = "INSERT INTO tdPriceListProducts (PriceID,ProductID,PriceListID,Quantity,Price,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                                                break;
                                                            case 2:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices");
                                                                sQuery = "INSERT INTO tdProductSupplierPrices (PriceID,ProductID,SupplierID,Quantity,Price,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                                                break;
                                                            case 3:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices");
                                                                sQuery = "INSERT INTO tdProductCustomerPrices (PriceID,ProductID,CustomerID,Quantity,Price,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                                                break;
                                                            case 4:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectPrices");
                                                                sQuery = "INSERT INTO tdProductProjectPrices (PriceID,ProductID,ProjectID,Quantity,Price,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                                                break;
                                                            case 5:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductPrices");
                                                                sQuery = "INSERT INTO tdSupplierProjectProductPrices (PriceID,ProductID,SupplierProjectID,Quantity,Price,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                                                break;
                                                        }

                                                        // A failed insert is only logged.
                                                        if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                                                            oClientInfo.LogSysEvent("Error writing pricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                    }
                                                    else
                                                    {
                                                        switch (lType)
                                                        {
                                                            case 1:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdPriceListProducts", "Price=" + DataTypeFunctions.Str(cPrice), "ProductID=" + lProductID + " AND PriceListID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating pricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 2:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdProductSupplierPrices", "Price=" + DataTypeFunctions.Str(cPrice), "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating supplierpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 3:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerPrices", "Price=" + DataTypeFunctions.Str(cPrice), "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating customerpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 4:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdProductProjectPrices", "Price=" + DataTypeFunctions.Str(cPrice), "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating projectpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 5:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdSupplierProjectProductPrices", "Price=" + DataTypeFunctions.Str(cPrice), "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating supplierprojectpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    { //### Einzelwert
                        // The node name minus "txt" and "Price" is the combination, so
                        // "txtPrice5-17_8-3" gives "5-17_8-3".
                        sStringValue = StringFunctions.Replace(StringFunctions.Replace(xCurrent.nodeName, "txt", "", true), "Price", "", true);
                        sDimensionId = "0$:$" + StringFunctions.Replace(StringFunctions.Replace(sStringValue, "-", "$,$", true), "_", "$;$", true);
                        sValue = xCurrent.text;
                        // Non-numeric or empty text gives price 0.
                        if (DataTypeFunctions.IsNumeric(sValue))
                            cPrice = DataTypeFunctions.gcCCur(sValue);
                        else
                            cPrice = 0;
                        // Ensures the variant exists before the base price is written.
                        gsXMLGetVariant(oClientInfo, lProductID, sDimensionId, ""); //#### make sure variants are generated
                        lVariantID = glGetVariantID(oClientInfo, lProductID, sStringValue);

                        // Variant IDs -1 and 0 are skipped.
                        if (lVariantID > 0)
                        {
                            switch (lType)
                            {
                                case 1:
                                    // Reads the existing base price row (Quantity=0), if any.
                                    lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdPriceListProducts", "ProductID=" + lProductID + " AND PriceListID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 2:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdProductSupplierPrices", "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 3:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdProductCustomerPrices", "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 4:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdProductProjectPrices", "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 5:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdSupplierProjectProductPrices", "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                            }
                            // Three cases on the base price row: none stored and a value given
                            // inserts one, one stored and the field emptied deletes it, otherwise
                            // the stored one is updated. No row and an empty field does nothing.
                            if (lID == 0 && sValue.bIsNotNullOrEmpty())
                            {
                                switch (lType)
                                {
                                    case 1:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdPriceListProducts");
                                        sQuery = "INSERT INTO tdPriceListProducts (PriceID,ProductID,PriceListID,Quantity,Price,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                        break;
                                    case 2:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices");
                                        sQuery = "INSERT INTO tdProductSupplierPrices (PriceID,ProductID,SupplierID,Quantity,Price,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                        break;
                                    case 3:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices");
                                        sQuery = "INSERT INTO tdProductCustomerPrices (PriceID,ProductID,CustomerID,Quantity,Price,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                        break;
                                    case 4:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectPrices");
                                        sQuery = "INSERT INTO tdProductProjectPrices (PriceID,ProductID,ProjectID,Quantity,Price,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                        break;
                                    case 5:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductPrices");
                                        sQuery = "INSERT INTO tdSupplierProjectProductPrices (PriceID,ProductID,SupplierProjectID,Quantity,Price,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cPrice) + "," + lVariantID + ")";
                                        break;
                                }

                                // A failed insert is only logged.
                                if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                                    oClientInfo.LogSysEvent("Error writing price:Type" + lType + ": " + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);

                            }
                            else if (lID != 0 && sValue.bIsNullOrEmpty())
                            {
                                // An emptied field removes the base price by its PriceID.
                                switch (lType)
                                {
                                    case 1:
                                        DataMethods2.glDBDelete(oClientInfo, "tdPriceListProducts", "PriceID=" + lID);
                                        break;
                                    case 2:
                                        DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", "PriceID=" + lID);
                                        break;
                                    case 3:
                                        DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", "PriceID=" + lID);
                                        break;
                                    case 4:
                                        DataMethods2.glDBDelete(oClientInfo, "tdProductProjectPrices", "PriceID=" + lID);
                                        break;
                                    case 5:
                                        DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductPrices", "PriceID=" + lID);
                                        break;
                                }
                            }
                            else if (lID != 0)
                            {
                                // Updates the base price row of this variant and list.
                                switch (lType)
                                {
                                    case 1:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdPriceListProducts", "Price=" + DataTypeFunctions.Str(cPrice),
                                           "ProductID=" + lProductID + " AND PriceListID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating pricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 2:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductSupplierPrices", "Price=" + DataTypeFunctions.Str(cPrice),
                                           "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating supplierpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 3:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerPrices", "Price=" + DataTypeFunctions.Str(cPrice),
                                           "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating customerpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 4:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductProjectPrices", "Price=" + DataTypeFunctions.Str(cPrice),
                                           "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating projectpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 5:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdSupplierProjectProductPrices", "Price=" + DataTypeFunctions.Str(cPrice),
                                           "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating Supplierprojectpricelists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                }
                            }
                        }
                    }
                }
                // Reached when all nodes were processed; logged write errors do not change it.
                return true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbSaveVariantPriceLists : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves variant discounts with the same layout as gbSaveVariantPriceLists: children whose
        /// name contains "txtDiscountList" hold escaped XML with quantity/discount pairs, other
        /// children are base discounts with quantity 0. lType 1..5 and lAddID select the table and
        /// the list, supplier, customer or project. Write errors are only logged; false comes back
        /// only after an exception.
        /// </summary>
        public static bool gbSaveVariantDiscountLists(ClientInfo oClientInfo, int lProductID, int lAddID, XmlDocument oXML, int lType)
        {
            //#### Save Discountlists for this addresses. Type 1=DlgPriceList, 2=DlgSupplier, 3=DlgCustomer, 4=DlgProject, 5=SupplierProject

            XmlNode xmlNode;
            int lVariantID;
            string sStringValue = "";
            string sValue;
            string sQuery = "";
            decimal cDiscount = default;
            decimal cQuantity = default;
            int lCounter, lCounter2;
            string sDimensionId;
            XmlDocument oXML_2;
            XmlNode xmlNode_2;
            int lID = 0;

            try
            {

                //#### Prepare dialog with values
                xmlNode = oXML.selectSingleNode("//DlgParams");
                sStringValue = "";

                lCounter = 0;
                // Each child is either a scaled-discount block or a single base discount.
                foreach (XmlNode xCurrent in xmlNode.childNodes())
                {
                    lCounter++;
                    if (StringFunctions.InStr(1, xCurrent.nodeName, "txtDiscountList", true) > 0)
                    { //#### Seriel
                        // The node name without "txtDiscountList" is the underscore combination.
                        sStringValue = StringFunctions.Replace(xCurrent.nodeName, "txtDiscountList", "", true);
                        sDimensionId = "0$:$" + StringFunctions.Replace(StringFunctions.Replace(sStringValue, "-", "$,$", true), "_", "$;$", true);
                        if (xCurrent.text.bIsNotNullOrEmpty())
                        {
                            // The escaped XML is restored before parsing.
                            sValue = msXMLDecode(xCurrent.text);
                            if (sValue.bIsNotNullOrEmpty())
                            {
                                oXML_2 = new XmlDocument();
                                if (oXML_2.loadXML(sValue))
                                {
                                    lCounter2 = 0;

                                    // Ensures the variant exists, then reads its ID.
                                    gsXMLGetVariant(oClientInfo, lProductID, sDimensionId, ""); //#### make sure variants are generated
                                    lVariantID = glGetVariantID(oClientInfo, lProductID, sStringValue);
                                    xmlNode_2 = oXML_2.selectSingleNode("DlgParams");

                                    switch (lType)
                                    {
                                        case 1:
                                            // Scaled discounts (Quantity>0) of the variant are
                                            // deleted first so the dialog content replaces them.
                                            DataMethods2.glDBDelete(oClientInfo, "tdDiscountListProducts", "ProductID=" + lProductID.ToString() + " AND DiscountListID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old variantentries
                                            break;
                                        case 2:
                                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", "ProductID=" + lProductID.ToString() + " AND SupplierID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 3:
                                            DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", "ProductID=" + lProductID.ToString() + " AND CustomerID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 4:
                                            DataMethods2.glDBDelete(oClientInfo, "tdProductProjectDiscounts", "ProductID=" + lProductID.ToString() + " AND ProjectID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                        case 5:
                                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductDiscounts", "ProductID=" + lProductID.ToString() + " AND SupplierProjectID=" + lAddID.ToString() + " AND Quantity>0 AND VariantID=" + lVariantID.ToString()); //#### delete old varianentries
                                            break;
                                    }
                                    // Children are read in pairs of txtQuantity and txtDiscount.
                                    foreach (XmlNode xCurrent1 in xmlNode_2.childNodes())
                                    {
                                        lCounter2++;
                                        if (StringFunctions.InStr(1, xCurrent1.nodeName, "txtQuantity", true) > 0)
                                        {
                                            if (DataTypeFunctions.IsNumeric(xCurrent1.text))
                                                cQuantity = DataTypeFunctions.gcCCur(xCurrent1.text);
                                            else
                                                cQuantity = 0;
                                        }
                                        // Non-numeric discounts become 0.
                                        if (StringFunctions.InStr(1, xCurrent1.nodeName, "txtDiscount", true) > 0)
                                        {
                                            if (DataTypeFunctions.IsNumeric(xCurrent1.text))
                                                cDiscount = DataTypeFunctions.gcCCur(xCurrent1.text);
                                            else
                                                cDiscount = 0;
                                        }

                                        // The pair counter is reset after every second child.
                                        if (lCounter2 == 2)
                                        {
                                            lCounter2 = 0;
                                            if (cQuantity != 0 && cDiscount != 0)
                                            {
                                                // A variant ID of 0 is skipped here.
                                                if (lVariantID != 0)
                                                {
                                                    switch (lType)
                                                    {
                                                        case 1:
                                                            // Looks for a scaled discount row with exactly this
                                                            // quantity.
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdDiscountListProducts", "ProductID=" + lProductID + " AND DiscountListID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 2:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdProductSupplierDiscounts", "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 3:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdProductCustomerDiscounts", "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 4:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdProductProjectDiscounts", "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                        case 5:
                                                            lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdSupplierProjectProductDiscounts", "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=" + DataTypeFunctions.Str(cQuantity) + " AND VariantID=" + lVariantID);
                                                            break;
                                                    }

                                                    // 0 is taken as "no row"; a new DiscountID is drawn.
                                                    if (lID == 0)
                                                    {
                                                        switch (lType)
                                                        {
                                                            case 1:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdDiscountListProducts");
                                                                sQuery = "INSERT INTO tdDiscountListProducts (DiscountID,ProductID,DiscountListID,Quantity,Discount,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                                                break;
                                                            case 2:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts");
                                                                sQuery = "INSERT INTO tdProductSupplierDiscounts (DiscountID,ProductID,SupplierID,Quantity,Discount,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                                                break;
                                                            case 3:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts");
                                                                sQuery = "INSERT INTO tdProductCustomerDiscounts (DiscountID,ProductID,CustomerID,Quantity,Discount,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                                                break;
                                                            case 4:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectDiscounts");
                                                                sQuery = "INSERT INTO tdProductProjectDiscounts (DiscountID,ProductID,ProjectID,Quantity,Discount,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                                                break;
                                                            case 5:
                                                                lID = RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductDiscounts");
                                                                sQuery = "INSERT INTO tdSupplierProjectProductDiscounts (DiscountID,ProductID,SupplierProjectID,Quantity,Discount,VariantID) VALUES (" +
                                                                         lID + "," + lProductID + "," + lAddID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                                                break;
                                                        }

                                                        // A failed insert is only logged.
                                                        if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                                                            oClientInfo.LogSysEvent("Error writing Discountlists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);

                                                    }
                                                    else
                                                    {
                                                        switch (lType)
                                                        {
                                                            case 1:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdDiscountListProducts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                                                   "ProductID=" + lProductID + " AND DiscountListID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating discountlists:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 2:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdProductSupplierDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                                                   "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating tdProductSupplierDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 3:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                                                   "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating tdProductCustomerDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 4:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdProductProjectDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                                                   "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating tdProductProjectDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                            case 5:
                                                                if (DataMethods2.glDBUpdate(oClientInfo, "tdSupplierProjectProductDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                                                   "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                                                    oClientInfo.LogSysEvent("Error updating tdSupplierProjectProductDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    { //### Einzelwert
                        // Empty text means the base discount is to be removed.
                        sValue = xCurrent.text;
                        // The node name minus "txt" and "Discount" is the combination.
                        sStringValue = StringFunctions.Replace(StringFunctions.Replace(xCurrent.nodeName, "txt", "", true), "Discount", "", true);
                        sDimensionId = "0$:$" + StringFunctions.Replace(StringFunctions.Replace(sStringValue, "-", "$,$", true), "_", "$;$", true);
                        // Non-numeric or empty text gives discount 0.
                        if (DataTypeFunctions.IsNumeric(sValue))
                            cDiscount = DataTypeFunctions.gcCCur(sValue);
                        else
                            cDiscount = 0;
                        // Ensures the variant exists before writing.
                        gsXMLGetVariant(oClientInfo, lProductID, sDimensionId, ""); //#### make sure variants are generated
                        lVariantID = glGetVariantID(oClientInfo, lProductID, sStringValue);

                        // A variant ID of 0 is skipped.
                        if (lVariantID != 0)
                        {
                            switch (lType)
                            {
                                case 1:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdDiscountListProducts", "ProductID=" + lProductID + " AND DiscountListID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 2:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdProductSupplierDiscounts", "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 3:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdProductCustomerDiscounts", "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 4:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdProductProjectDiscounts", "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                                case 5:
                                    lID = DataMethods.glGetDBValue(oClientInfo, "DiscountID", "tdSupplierProjectProductDiscounts", "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID);
                                    break;
                            }
                            // Same three cases as for base prices: insert when none exists and a
                            // value is given, delete when one exists and the field is empty,
                            // update otherwise.
                            if (lID == 0 && sValue.bIsNotNullOrEmpty())
                            {
                                switch (lType)
                                {
                                    case 1:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdDiscountListProducts");
                                        // Base discounts are inserted with a literal quantity 0.
                                        sQuery = "INSERT INTO tdDiscountListProducts (DiscountID,ProductID,DiscountListID,Quantity,Discount,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + ",0," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                        break;
                                    case 2:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts");
                                        sQuery = "INSERT INTO tdProductSupplierDiscounts (DiscountID,ProductID,SupplierID,Quantity,Discount,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + ",0," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                        break;
                                    case 3:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts");
                                        sQuery = "INSERT INTO tdProductCustomerDiscounts (DiscountID,ProductID,CustomerID,Quantity,Discount,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + ",0," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                        break;
                                    case 4:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectDiscounts");
                                        sQuery = "INSERT INTO tdProductProjectDiscounts (DiscountID,ProductID,ProjectID,Quantity,Discount,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + ",0," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                        break;
                                    case 5:
                                        lID = RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductDiscounts");
                                        sQuery = "INSERT INTO tdSupplierProjectProductDiscounts (DiscountID,ProductID,SupplierProjectID,Quantity,Discount,VariantID) VALUES (" +
                                                 lID + "," + lProductID + "," + lAddID + ",0," + DataTypeFunctions.Str(cDiscount) + "," + lVariantID + ")";
                                        break;
                                }

                                // A failed insert is only logged.
                                if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                                    oClientInfo.LogSysEvent("Error writing Discount:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);

                            }
                            else if (lID != 0 && sValue.bIsNullOrEmpty())
                            {
                                // An emptied field removes the base discount by its DiscountID.
                                switch (lType)
                                {
                                    case 1:
                                        DataMethods2.glDBDelete(oClientInfo, "tdDiscountListProducts", "DiscountID=" + lID);
                                        break;
                                    case 2:
                                        DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", "DiscountID=" + lID);
                                        break;
                                    case 3:
                                        DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", "DiscountID=" + lID);
                                        break;
                                    case 4:
                                        DataMethods2.glDBDelete(oClientInfo, "tdProductProjectDiscounts", "DiscountID=" + lID);
                                        break;
                                    case 5:
                                        DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductDiscounts", "DiscountID=" + lID);
                                        break;
                                }
                            }
                            else if (lID != 0)
                            {
                                // Updates the base discount row of this variant and list.
                                switch (lType)
                                {
                                    case 1:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdDiscountListProducts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                           "ProductID=" + lProductID + " AND DiscountListID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating tdDiscountListProducts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 2:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductSupplierDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                           "ProductID=" + lProductID + " AND SupplierID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating tdProductSupplierDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 3:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                           "ProductID=" + lProductID + " AND CustomerID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating tdProductCustomerDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 4:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductProjectDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                           "ProductID=" + lProductID + " AND ProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating tdProductProjectDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                    case 5:
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdSupplierProjectProductDiscounts", "Discount=" + DataTypeFunctions.Str(cDiscount),
                                           "ProductID=" + lProductID + " AND SupplierProjectID=" + lAddID + " AND Quantity=0 AND VariantID=" + lVariantID) != 1)
                                            oClientInfo.LogSysEvent("Error updating tdSupplierProjectProductDiscounts:" + lID + "-ProductID:" + lProductID + "-VariantID:" + lVariantID);
                                        break;
                                }
                            }
                        }
                    }
                }
                // Reached when all nodes were processed.
                return true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbSaveVariantDiscountLists : " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Minimum level for division 0.
        /// </summary>
        public static bool gbSaveVariantStockNotification(ClientInfo oClientInfo, int lProductID, XmlDocument oXML)
        {
            return gbSaveVariantStockNotification(oClientInfo, lProductID, oXML, 0);
        }
        /// <summary>
        /// Minimum level for the given division.
        /// </summary>
        public static bool gbSaveVariantStockNotification(ClientInfo oClientInfo, int lProductID, XmlDocument oXML, int lDivisionNr)
        {
            return gbSaveVariantStockNotification(oClientInfo, lProductID, oXML, lDivisionNr, 0);
        }
        /// <summary>
        /// Saves minimum (lType 0) or maximum (any other lType) stock notification levels per
        /// variant from DlgParams children: names containing "All" are skipped, and "txt" is
        /// removed from the others to get the combination. A missing variant is created through
        /// glSetVariantID only for a non-zero value. Division 0 writes the variant row; other
        /// divisions write tdProductStockNotifications, inserting a row first when needed.
        /// </summary>
        public static bool gbSaveVariantStockNotification(ClientInfo oClientInfo, int lProductID, XmlDocument oXML, int lDivisionNr, int lType) //#### lType=0: Min - lType=1: Max
        {
            try
            {
                XmlNode xmlNode;
                string sVariantCombination;
                decimal cValue;
                int lVariantID;
                string sField;

                // Picks the column written on both the variant row and the division row.
                if (lType == 0)
                    sField = "StockNotification";
                else
                    sField = "StockNotificationMax";

                xmlNode = oXML.selectSingleNode("//DlgParams");
                sVariantCombination = "";
                // One child per variant combination.
                foreach (XmlNode xCurrent in xmlNode.childNodes())
                {
                    if (StringFunctions.InStr(1, xCurrent.nodeName, "All", true) == 0)
                    {
                        // "txt5-17_8-3" gives the combination "5-17_8-3".
                        sVariantCombination = StringFunctions.Replace(xCurrent.nodeName, "txt", "", true);
                        // Non-numeric or empty text gives 0.
                        if (DataTypeFunctions.IsNumeric(xCurrent.text))
                            cValue = DataTypeFunctions.gcCCur(xCurrent.text);
                        else
                            cValue = 0;
                        lVariantID = glGetVariantID(oClientInfo, lProductID, sVariantCombination);
                        // glGetVariantID returns -1 for no match; with value 0 and no variant
                        // nothing happens, so zeros never create variants.
                        if (lVariantID > 0 || cValue != 0)
                        {
                            // Creates the variant with default options when it does not exist.
                            if (lVariantID <= 0)
                                lVariantID = glSetVariantID(oClientInfo, lProductID, sVariantCombination);
                            // glSetVariantID returns 0 on failure, which skips the write.
                            if (lVariantID > 0)
                            {
                                // Division 0 stores the level on the variant row itself.
                                if (lDivisionNr == 0)
                                    DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", sField + "=" + DataTypeFunctions.Str(cValue), "ProductID=" + lProductID + " AND VariantID=" + lVariantID);
                                else
                                {
                                    var sStockNotificationsWhere = "VariantID=" + lVariantID + " AND ProductID=" + lProductID + " AND DivisionNr=" + lDivisionNr;
                                    // A division row is inserted with StockNotification 0 only for
                                    // a non-zero value; the update below then sets the chosen
                                    // column. A zero value updates an existing row and does
                                    // nothing otherwise.
                                    if (cValue != 0 && !DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductStockNotifications", sStockNotificationsWhere))
                                    {
                                        var qry = "INSERT INTO tdProductStockNotifications(ProductID,VariantID,DivisionNr,StockNotification) " +
                                                     " VALUES (" + lProductID + "," + lVariantID + "," + lDivisionNr + ",0)";
                                        DataMethods2.glDBExecute(oClientInfo, qry);
                                    }

                                    // Sets the chosen column, minimum or maximum, on the division
                                    // row.
                                    DataMethods2.glDBUpdate(oClientInfo, "tdProductStockNotifications", sField + "=" + DataTypeFunctions.Str(cValue), sStockNotificationsWhere);
                                }
                            }
                        }
                    }
                }

                // Reached when all nodes were processed.
                return true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbSaveVariantStockNotification : " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Instance method that uses no instance state. Rebuilds VariantDesc of every variant that
        /// has a combination row with the given value ID: for each one it reads the product, then
        /// all pairs in the product's OrderIndex order, joins charge numbers or value texts with
        /// the configured delimiter, cuts to 255 characters and writes the result back. VariantText
        /// is not changed.
        /// </summary>
        public bool gbUpdateProductVariantDescriptions(ClientInfo oClientInfo, int lDimensionValueID)
        {

            //##### Update VariantDescriptions for all Variants with the given DimensionValue
            Recordset rsVariants;
            Recordset rsData;
            string sVariantDesc;
            string sDescription;
            int lProductID;

            // Same delimiter switch as used when variants are created.
            var bNoVariantDescDelimiter = GeneralProperties.gbGetGeneralProperty(oClientInfo, "NoVariantDescDelimiter");
            string sVariantDescDelimiter = " / ";
            if (bNoVariantDescDelimiter)
                sVariantDescDelimiter = " ";

            try
            {
                // One row per combination row carrying the value, ordered by VariantID.
                rsVariants = DataMethods.grsGetDBRecordset(oClientInfo, "dc.VariantID,dc.DimensionID,dc.DimensionValueID,d.DimensionType", "tdDimensionCombinations dc INNER JOIN tdDimensions d ON dc.DimensionID=d.DimensionID", "DimensionValueID=" + lDimensionValueID.ToString(), "", "VariantID");
                while (!rsVariants.EOF)
                {
                    // The product is needed to pick the product's OrderIndex for each dimension.
                    lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProductVariants", "VariantID=" + rsVariants.get_Item("VariantID").lValue.ToString());

                    //#### all dimension values of this variant, sorted by orderIndex in productdimensions
                    rsData = DataMethods.grsGetDBRecordset(oClientInfo, "dc.DimensionID,dc.DimensionValueID,dt.IsCharge", "tdDimensionCombinations dc " +
                                                                                     " INNER JOIN tdDimensions d ON dc.DimensionID=d.DimensionID" +
                                                                                     " INNER JOIN tdProductDimensions pd ON pd.DimensionID=d.DimensionID AND pd.ProductID=" + lProductID.ToString() +
                                                                                     " INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID",
                                                                                     "VariantID=" + rsVariants.get_Fields("VariantID").lValue.ToString(), "", "pd.OrderIndex");
                    // Reset per variant before its parts are joined.
                    sVariantDesc = "";
                    while (!rsData.EOF)
                    {
                        // Here the lookups filter by DimensionID as well as the charge or value
                        // ID.
                        if (rsData.get_Item("IsCharge").bValue)
                            sDescription = DataMethods.gsGetDBValue(oClientInfo, "ChargeNumber", "tdCharges", "DimensionID=" + rsData.get_Fields("DimensionID").lValue.ToString() + " AND ChargeID=" + rsData.get_Fields("DimensionValueID").lValue.ToString());
                        else
                            sDescription = DataMethods.gsGetDBValue(oClientInfo, "ValueDesc", "tdDimensionValues", "DimensionID=" + rsData.get_Fields("DimensionID").lValue.ToString() + " AND ValueID=" + rsData.get_Fields("DimensionValueID").lValue.ToString());

                        // The delimiter goes only between parts.
                        if (sVariantDesc.bIsNotNullOrEmpty())
                            sVariantDesc += sVariantDescDelimiter;
                        sVariantDesc += sDescription;
                        rsData.MoveNext();
                    }

                    // Same 255-character limit as at creation.
                    sVariantDesc = StringFunctions.Left(sVariantDesc, 255);
                    // The description passes through gs2Sql before it goes into the update.
                    DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "VariantDesc=" + sVariantDesc.gs2Sql(), "VariantID=" + rsVariants.get_Fields("VariantID").lValue.ToString());

                    rsVariants.MoveNext();
                }

                // True after every variant was rewritten.
                return true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbUpdateProductVariantDescriptions : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the &lt;Params&gt; XML for the stock variant dialog from the dialog's own XML:
        /// product data (ID, Matchcode, number, quantity, unit and its decimals, fixed flags,
        /// ShowSingle from VariantPrices) and a &lt;Configs&gt; block of variants. Variants come
        /// from the embedded txtVariants XML when present, else from tdPurchaseProposalVariants for
        /// lProposalID, else the block is empty with zero totals. Returns an empty string after an
        /// exception.
        /// </summary>
        public static string gsGetStockVariantXml(ClientInfo oClientInfo, int lProposalID, string sXMLDialog)
        {
            //#### xml document for the stockvariant dlg
            //#### Paramaters are ProductNumber, Quantity, Unit 

            int lProductID = 0;
            XmlNode oNode;
            string sSave;
            string sValue;
            int lDecimals;
            bool bShowSingle;
            XmlDocument oXML;
            int lCount = 0;
            Recordset rsTest;
            decimal cCtrlValue;
            // Quantity control value; reset or overwritten by the variant sources below.
            cCtrlValue = 0;

            try
            {
                oXML = new XmlDocument();
                // The result is built as text; only the Matchcode and variant descriptions are
                // XML-encoded.
                sSave = "<Params>";
                if (oXML.loadXML(sXMLDialog))
                {
                    //#### Product
                    oNode = oXML.selectSingleNode("//txtProduct");
                    // Without a txtProduct node no product data is written and lProductID stays 0.
                    if (oNode != null)
                    {
                        lProductID = DataTypeFunctions.glCInt(oNode.text);
                        sSave += "<ProductID>" + lProductID + "</ProductID>";

                        // The product's Matchcode is XML-encoded before it is added.
                        sValue = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProducts", "ProductID=" + lProductID);
                        sValue = XmlFunctions.gsXMLEncode(sValue);
                        sSave += "<Matchcode>" + sValue + "</Matchcode>";

                        oNode = oXML.selectSingleNode("//txtProductExt");
                        // The node text is inserted as is.
                        if (oNode != null)
                            sSave += "<ProductNumber>" + oNode.text + "</ProductNumber>";

                        //#### Quantity, Variantsquantitiy is there with hasvariants
                        oNode = oXML.selectSingleNode("//txtQuantity");
                        if (oNode != null)
                        {
                            // The quantity text is copied unchanged.
                            sSave += "<Quantity>" + oNode.text + "</Quantity>";
                            cCtrlValue = DataTypeFunctions.gcCCur(oNode.text);
                        }

                        //#### Check decimal value, (depends on tdProductVariants.UnitDecimals
                        oNode = oXML.selectSingleNode("//txtUnit");
                        if (oNode != null)
                        {
                            sSave += "<Unit>" + oNode.text + "</Unit>";
                            // Unit decimals come from tdProductUnits when the given unit differs
                            // from the product's BaseUnit, else from BaseDecimals.
                            if (DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID) != oNode.text)
                                lDecimals = DataMethods.glGetDBValue(oClientInfo, "UnitDecimals", "tdProductUnits", "ProductID=" + lProductID);
                            else
                                lDecimals = DataMethods.glGetDBValue(oClientInfo, "BaseDecimals", "tdProducts", "ProductID=" + lProductID);
                            sSave += "<UnitDecimals>" + lDecimals + "</UnitDecimals>";
                        }
                        // Fixed flags; -1 stands for true in the produced XML.
                        sSave += "<HasVariants>-1</HasVariants>";
                        sSave += "<HasSerialNumbers>0</HasSerialNumbers>"; //This is not the way to go, there my be independant dimensions with serial number. Better use gbHasSerialNumber(); //HasSerialNumbers
                        //#### enable variant serial numbers
                        sSave += "<DisableSerialNumbers>-1</DisableSerialNumbers>";
                        sSave += "<AddQuantity>-1</AddQuantity>";

                        //####ShowSingleForm
                        bShowSingle = DataTypeFunctions.gbCBool(DataMethods.glGetDBValue(oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + lProductID));
                        // ShowSingle is the product's VariantPrices flag written as glCInt of the
                        // bool.
                        sSave += "<ShowSingle>" + DataTypeFunctions.glCInt(bShowSingle) + "</ShowSingle>";

                    }
                }
                // Configs is written even when the dialog XML did not parse.
                sSave += "<Configs>";

                //#### Variants
                oNode = oXML.selectSingleNode("//txtVariants");
                if (oNode != null)
                {
                    // oXML is reloaded with the embedded variants XML, so later lookups run on
                    // that document.
                    if (oXML.loadXML(oNode.text))
                    {
                        var oConfigs = oXML.selectSingleNode("//Configs");
                        // The "//" paths search the whole reloaded document, not only below
                        // Configs.
                        oNode = oConfigs.selectSingleNode("//DividingExpected");
                        // A missing DividingExpected node writes 0.
                        if (oNode != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oNode.text))
                                lCount = DataTypeFunctions.glCInt(oNode.text);
                            else
                                lCount = 0;
                        }
                        sSave += "<DividingExpected>" + lCount + "</DividingExpected>";

                        oNode = oConfigs.selectSingleNode("//QuantitySelected");
                        // A missing QuantitySelected node writes the txtQuantity value read above.
                        if (oNode != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oNode.text))
                                cCtrlValue = DataTypeFunctions.glCInt(oNode.text);
                            else
                                cCtrlValue = 0;
                        }
                        sSave += "<QuantitySelected>" + DataTypeFunctions.gsCStr(cCtrlValue) + "</QuantitySelected>";

                        // Each Variant element is copied as its raw XML.
                        foreach (XmlNode oCur in oConfigs.selectNodes("//Variant"))
                            sSave += oCur.xml;

                    }
                }
                else if (lProposalID != 0)
                {
                    // Proposal variants: DividingExpected is -1 when there is more than one row,
                    // else 0.
                    rsTest = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseProposalVariants", "ProposalID=" + lProposalID);
                    lCount = rsTest.RecordCount;
                    if (lCount > 1)
                        sSave += "<DividingExpected>-1</DividingExpected>";
                    else
                        sSave += "<DividingExpected>0</DividingExpected>";
                    // Recomputed as the sum of the proposal quantities.
                    cCtrlValue = 0;
                    while (!rsTest.EOF)
                    {
                        sSave += "<Variant>";

                        sSave += "<Quantity>" + rsTest.get_Fields("Quantity").cValue + "</Quantity>";
                        sSave += "<VariantID>" + rsTest.get_Fields("VariantID").lValue + "</VariantID>";

                        // The description is read with the ProductID taken from txtProduct above.
                        sValue = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "ProductID=" + lProductID + " AND VariantID=" + rsTest.get_Fields("VariantID").lValue);
                        sValue = XmlFunctions.gsXMLEncode(sValue);
                        sSave += "<VariantDesc>" + sValue + "</VariantDesc>";
                        sSave += "<IdentGroups></IdentGroups>";

                        sSave += "</Variant>";

                        // Running total written as QuantitySelected after the loop.
                        cCtrlValue += rsTest.get_Fields("Quantity").cValue;

                        rsTest.MoveNext();
                        lCount++;
                    }
                    sSave += "<QuantitySelected>" + DataTypeFunctions.gsCStr(cCtrlValue) + "</QuantitySelected>";
                }
                else
                {
                    // No variant source: empty block with zero totals.
                    sSave += "<DividingExpected>0</DividingExpected>";
                    sSave += "<QuantitySelected>0</QuantitySelected>";
                }

                //#### Optional Parameter
                sSave += "<ReadOnly>0</ReadOnly>";
                // Fixed optional parameters of the dialog.
                sSave += "<ShowAllVariants>0</ShowAllVariants>";

                sSave += "</Configs>";

                sSave += "</Params>";

                // Complete <Params> document as text.
                return sSave;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gsGetStockVariantXml : " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Replaces the variant rows of a purchase proposal with the Variant elements of the XML
        /// embedded in the dialog's txtVariants field, then sets the proposal's HasVariants to -1
        /// and both BaseQuantity and Quantity to the sum of the variant quantities. Returns false
        /// when the dialog XML does not parse or a Quantity or VariantID is not numeric; rows
        /// inserted before that point stay.
        /// </summary>
        public static bool gbSavePurchaseProposalVariants(ClientInfo oClientInfo, int lProposalID, string sXMLDialog)
        {
            //#### Save given variants xml table for this product
            XmlDocument oXML, oXML_2;
            XmlNode xmlNode;
            XmlNode xmlNode_2;
            string sQuery;
            int lVariantID = 0;
            // cCtrl is the running total written to the proposal.
            decimal cQuantity, cBaseQuantity, cCtrl;
            cQuantity = 0;
            cBaseQuantity = 0;
            cCtrl = 0;

            try
            {
                oXML = new XmlDocument();
                // Unparsable dialog XML returns false before anything is deleted.
                if (oXML.loadXML(sXMLDialog))
                {
                    xmlNode = oXML.selectSingleNode("//txtVariants");
                    oXML_2 = new XmlDocument();
                    // The txtVariants node text holds a second XML document.
                    if (oXML_2.loadXML(xmlNode.text))
                    {
                        // All existing variant rows of the proposal are removed before the new
                        // ones are inserted.
                        DataMethods2.glDBDelete(oClientInfo, "tdPurchaseProposalVariants", "ProposalID=" + lProposalID);
                        xmlNode = oXML_2.selectSingleNode("//Configs");
                        // "//Variant" searches the whole embedded document.
                        foreach (XmlNode xCur in xmlNode.selectNodes("//Variant"))
                        {
                            xmlNode_2 = xCur.selectSingleNode("Quantity");
                            if (xmlNode_2 != null)
                            {
                                if (DataTypeFunctions.IsNumeric(xmlNode_2.text))
                                {
                                    // Both quantity values come from the same node and are the
                                    // same number.
                                    cBaseQuantity = DataTypeFunctions.gcCCur(xmlNode_2.text);
                                    cQuantity = DataTypeFunctions.gcCCur(xmlNode_2.text);
                                    // Only numeric quantities add to the total.
                                    cCtrl += cBaseQuantity;
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            // A Variant element without Quantity or VariantID keeps the values of
                            // the previous element.
                            xmlNode_2 = xCur.selectSingleNode("VariantID");
                            if (xmlNode_2 != null)
                            {
                                if (DataTypeFunctions.IsNumeric(xmlNode_2.text))
                                    lVariantID = DataTypeFunctions.glCInt(xmlNode_2.text);
                                else
                                {
                                    return false;
                                }
                            }

                            // One row per Variant element.
                            sQuery = "INSERT INTO tdPurchaseProposalVariants(ProposalID,BaseQuantity,Quantity,VariantID) " +
                                     " VALUES(" + lProposalID + "," + DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cBaseQuantity) + "," + lVariantID + ")";
                            DataMethods2.glDBExecute(oClientInfo, sQuery);
                        }

                        // The proposal total is the sum of the variant quantities.
                        DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseProposals", "HasVariants=-1,BaseQuantity=" + DataTypeFunctions.Str(cCtrl) + ",Quantity=" + DataTypeFunctions.Str(cCtrl), "ProposalID=" + lProposalID);

                        // Returned after the update; an embedded XML that does not parse falls
                        // through to false at the end.
                        return true;
                    }
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants11.StockVariant.gbSavePurchaseProposalVariants : " + ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Creates a variant for every combination of the non-expired values of the product's
        /// mandatory dimensions, through glSetVariantID, which reuses existing ones. Dimensions are
        /// processed from the highest OrderIndex down and each new one is put in front, so the
        /// final strings list them in ascending OrderIndex: dimension 8 (values 3, 4) at OrderIndex
        /// 2 and dimension 5 (value 17) at OrderIndex 1 give "5-17_8-3" and "5-17_8-4".
        /// </summary>
        public static bool gbCreateMainVariants(ClientInfo oClientInfo, int lProductID)
        {

            //#### Create Mandetory Variants for Products

            Recordset rsDimensionsID;
            Recordset rsValuesID;
            Collection colGen;

            try
            {
                // Holds the combinations built so far.
                colGen = new Collection();

                //#### Generate all mandetory Variants depending on values
                rsDimensionsID = DataMethods.grsGetDBRecordset(oClientInfo, "tdProductDimensions.DimensionID", "tdProductDimensions inner join tdDimensions on tdDimensions.DimensionID = tdProductDimensions.DimensionID", "Mandetory = -1 and ProductID=" + lProductID, "", "tdProductDimensions.OrderIndex DESC");
                Collection tmpCollection;
                bool bFirstRun = true;
                int iTotal, iCount, iPos;
                // One pass per mandatory dimension.
                while (!rsDimensionsID.EOF)
                {
                    // Collects this dimension's values combined with all earlier combinations.
                    tmpCollection = new Collection();
                    // Expired values are left out.
                    rsValuesID = DataMethods.grsGetDBRecordset(oClientInfo, "ValueID", "tdDimensionValues", "DimensionID = " + rsDimensionsID.get_Fields("DimensionID").sValue + " and IsExpired=0");
                    while (!rsValuesID.EOF)
                    {
                        // The first dimension starts the list with its bare "dim-value" parts.
                        if (bFirstRun)
                            tmpCollection.Add(rsDimensionsID.get_Fields("DimensionID").sValue + "-" + rsValuesID.get_Fields("ValueID").sValue);
                        else
                        {
                            // Later dimensions are put in front of every existing combination.
                            foreach (string sCol in colGen)
                                tmpCollection.Add(rsDimensionsID.get_Fields("DimensionID").sValue + "-" + rsValuesID.get_Fields("ValueID").sValue + "_" + sCol);
                        }
                        rsValuesID.MoveNext();
                    }
                    // A dimension without non-expired values leaves the list empty, so no variant
                    // is created.
                    colGen = tmpCollection;
                    bFirstRun = false;
                    tmpCollection = null;
                    rsDimensionsID.MoveNext();
                }

                // Total for the progress display.
                iTotal = colGen.Count();
                iCount = 0;
                iPos = 0;
                foreach (string sVariants in colGen)
                {
                    // Each combination is created or reused; the return value is not checked.
                    glSetVariantID(oClientInfo, lProductID, sVariants);
                    iPos += 1;
                    iCount += 1;
                    // The expression equals iPos, so every 100 variants the progress "done/total"
                    // is stored as client value ProductDimensionsCreateCounter and the thread
                    // pauses half a second.
                    if ((24d * iPos / 24d) >= 100)
                    {
                        ClientValues.gbSetClientValue(oClientInfo, "ProductDimensionsCreateCounter", iCount.ToString() + "/" + iTotal.ToString());
                        System.Threading.Thread.Sleep(500);
                        iPos = 0;
                    }
                }

                // True once the loop finished.
                return true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("wfStockVariants.StockVariant.gbCreateMainVariants : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rewrites VariantDesc of every variant of the product; always returns true.
        /// </summary>
        public static bool gbUpdateVariantDesc(ClientInfo oClientInfo, int lProductID)
        {
            // Only the VariantID column is needed.
            var varCursor = DataMethods.gfrsGetFastRecordset(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + lProductID);
            while (!varCursor.EOF)
            {
                // Per-variant rebuild.
                gbUpdateVariantDesc(oClientInfo, lProductID, varCursor[0].lValue);
                varCursor.MoveNext();
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the description with bForceNew so the stored one is ignored, and writes it only
        /// when not empty; always returns true.
        /// </summary>
        public static bool gbUpdateVariantDesc(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            // No language is given, so the rebuilt text is returned untranslated.
            var varDesc = gsGetVariantDesc(oClientInfo, lVariantID, lProductID, "", true);
            if (varDesc.bIsNotNullOrEmpty())
            {
                // Same 255-character limit as at creation.
                varDesc = StringFunctions.Left(varDesc, 255);
                DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "VariantDesc=" + DataTools.gsStr2Sql(varDesc), "VariantID=" + lVariantID);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the variant text with bForceNew and writes it when not empty, without cutting
        /// it; always returns true.
        /// </summary>
        public static bool gbUpdateVariantText(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            // No language is given, so the rebuilt text is used untranslated.
            var varText = gsGetVariantText(oClientInfo, lVariantID, lProductID, "", true);
            if (varText.bIsNotNullOrEmpty())
            {
                DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "VariantText=" + DataTools.gsStr2Sql(varText), "VariantID=" + lVariantID);
            }
            return true;
        }

        /// <summary>
        /// Default: existing variants are looked up before new ones are created.
        /// </summary>
        public static bool gbExcludeDimensionValue(ClientInfo oClientInfo, int lDimensionID, int lDimensionValueID)
        {
            return gbExcludeDimensionValue(oClientInfo, lDimensionID, lDimensionValueID, false);
        }
        /// <summary>
        /// For every product using the dimension, marks as expired (IsExpired -1) every variant
        /// that combines the given value with each value of the product's other plain mandatory
        /// dimensions, creating missing variants first. With bNewDimensionValue, glSetVariantID is
        /// called with bForceNew, so variants are created without looking for existing ones. There
        /// is no exception handling of its own; always returns true when it completes.
        /// </summary>
        public static bool gbExcludeDimensionValue(ClientInfo oClientInfo, int lDimensionID, int lDimensionValueID, bool bNewDimensionValue)
        {
            //#### Exclude all variants for the given dimension
            var productCursor = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID", "tdProductDimensions", "DimensionID=" + lDimensionID);
            // One pass per product that has the dimension.
            while (!productCursor.EOF)
            {
                var prodID = productCursor.get_Item("ProductID").lValue;

                //#### Complicated: Create new variants for no existing combinations
                var combinations = gsGetVariantCombination(oClientInfo, prodID, lDimensionID, lDimensionValueID);
                // Combinations are joined by ";".
                var results = StringFunctions.Split(combinations, ";");
                int varID;
                foreach (var combi in results)
                {
                    // Empty entries, such as the single empty string for a product without
                    // qualifying dimensions, are skipped.
                    if (combi.bIsNotNullOrEmpty())
                    {
                        // Creates or reuses the variant for one combination.
                        varID = glSetVariantID(oClientInfo, prodID, combi, false, bNewDimensionValue);
                        // Expires the variant just created or found.
                        DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "IsExpired=-1", "ProductID=" + prodID + " And VariantID=" + varID);
                    }
                }

                productCursor.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Checks whether every value used by non-expired variants of the product in this dimension
        /// would pass gsGetDynamicValue under value type lValueTypeID; returns false at the first
        /// value that yields a message, and also after an exception. bChangeValues is passed as
        /// gsGetDynamicValue's bCheckOnly argument. A value type of 0 skips the check and returns
        /// true.
        /// </summary>
        public static bool gbCheckProductDimensionValueType(ClientInfo oClientInfo, int lProductID, int lDimensionID, int lValueTypeID, bool bChangeValues)
        {
            //#### change check all productdimensionvalues on first view; Return true if everything is okay or false if not
            Recordset rsDimensions;
            string[] result;
            string message;

            try
            {
                if (lValueTypeID != 0)
                {

                    // Values of the dimension that appear in combination rows of non-expired
                    // variants of this product, one row per value and text.
                    rsDimensions = DataMethods.grsGetDBRecordset(oClientInfo, "ValueID,ValueDesc", "tdProductDimensions INNER JOIN tdDimensionValues ON " +
                                                                                                    "tdProductDimensions.DimensionID = tdDimensionValues.DimensionID " +
                                                                                                    "INNER JOIN  tdDimensionCombinations ON tdProductDimensions.DimensionID = tdDimensionCombinations.DimensionID AND " +
                                                                                                    " tdDimensionValues.ValueID = tdDimensionCombinations.DimensionValueID " +
                                                                                                    "INNER JOIN  tdProductVariants ON tdDimensionCombinations.VariantID = tdProductVariants.VariantID AND " +
                                                                                                    " tdProductDimensions.ProductID = tdProductVariants.ProductID",
                                                                    "tdProductDimensions.DimensionID = " + lDimensionID + " AND tdProductDimensions.ProductID = " + lProductID + " AND tdProductVariants.IsExpired=0", "ValueID,ValueDesc");
                    while (!rsDimensions.EOF)
                    {


                        // The stored value text is checked against the given type instead of the
                        // product dimension's stored type.
                        message = gsGetDynamicValue(oClientInfo, lDimensionID, lProductID, rsDimensions.get_Fields("ValueDesc").sValue, bChangeValues, lValueTypeID);
                        result = StringFunctions.Split(message, ";");
                        // The first field of the result is the message; empty means the value
                        // passed.
                        if (result[0].bIsNotNullOrEmpty())
                        {
                            return false;
                        }
                        rsDimensions.MoveNext();
                    }

                    // Closed only when every value passed.
                    rsDimensions.Close();

                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {

                oClientInfo.LogSysEvent("Error in wfStockVariants.StockVariant.gbCheckProductDimensionValueType:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the single WarehouseID holding all ident groups of the VariantInfo positions for
        /// its product, 0 as soon as two groups lie in different warehouses, and -1 when no group
        /// is found in any warehouse. Groups without a stock entry are ignored.
        /// </summary>
        public static int glGetSerialNumberWarehouseID(ClientInfo oClientInfo, VariantInfo oVarInfo)
        {
            //#### Return the only warehouse for these serial number VariantInfo
            //#### If there are zero or more warehouses, return zero
            int lWarehouse = -1;
            // Warehouse of the current ident group; 0 is taken as "not in stock".
            int lWarehouse2;

            // Every ident group of every position is checked.
            foreach (VariantInfoPos oPos in oVarInfo.VariantPositions)
            {
                foreach (var oGroup in oPos.IdentGroups)
                {
                    // Warehouse of the serial number's stock entry, limited to the VariantInfo
                    // product.
                    lWarehouse2 = DataMethods.glGetDBValue(oClientInfo, "sw.WarehouseID", "tdStockSerialNumbers sn " +
                                                                                          " INNER JOIN tdStockWarehouses sw ON sn.StockWarehouseID=sw.StockWarehouseID" +
                                                                                          " INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID ", "sn.IdentGroup=" + oGroup + " AND sm.ProductID=" + oVarInfo.oMember.get_lProp("ProductID", 0));
                    // The first found warehouse becomes the reference; any different one ends the
                    // search with 0.
                    if (lWarehouse2 != 0)
                    {
                        if (lWarehouse == -1)
                            lWarehouse = lWarehouse2;
                        else if (lWarehouse != lWarehouse2)
                            return 0;
                    }
                }
            }
            return lWarehouse;
        }


        /// <summary>
        /// Returns -1 when every ident group found in stock lies in one of the comma-separated
        /// sWarehouses, 0 as soon as one lies elsewhere, and 0 for the list "0". Groups without a
        /// stock entry are ignored.
        /// </summary>
        public static int glGetSerialNumberWarehouseID(ClientInfo oClientInfo, VariantInfo oVarInfo, string sWarehouses)
        {
            //#### Check warehouses are correct for these serial number
            //#### If there are zero or more warehouses, return zero
            int lWarehouse = -1;
            int lWarehouse2;

            // The list "0" returns 0 without checking any group.
            if (sWarehouses != "0")
            {
                foreach (VariantInfoPos oPos in oVarInfo.VariantPositions)
                {
                    foreach (var oGroup in oPos.IdentGroups)
                    {
                        // Same warehouse lookup as the one-list form.
                        lWarehouse2 = DataMethods.glGetDBValue(oClientInfo, "sw.WarehouseID", "tdStockSerialNumbers sn " +
                                                                                              " INNER JOIN tdStockWarehouses sw ON sn.StockWarehouseID=sw.StockWarehouseID" +
                                                                                              " INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID ", "sn.IdentGroup=" + oGroup + " AND sm.ProductID=" + oVarInfo.oMember.get_lProp("ProductID", 0));
                        if (lWarehouse2 != 0)
                        {
                            // The list and the candidate are wrapped in commas so whole IDs are
                            // compared: ",12,3," contains ",3," but not ",2,".
                            if (StringFunctions.InStr(0, "," + sWarehouses + ",", "," + lWarehouse2 + ",") == 0)
                                return 0; //#### one not in warehouselist
                        }
                    }
                }
                // Also returned when no group has a stock entry.
                return -1; //#### all in warehouselist

            }
            else
                return 0;
        }

        /// <summary>
        /// Reads the text of a direct child node into sValue, empty when the node is missing, and
        /// returns whether it is non-empty; the callers here use only the value.
        /// </summary>
        private static bool mbGetNodeValue(ClientInfo oClientInfo, XmlNode oParentNode, string sName, ref string sValue)
        {
            // Cleared first so a missing node never leaves an earlier value behind.
            sValue = "";
            // The name is a relative XPath, so only direct children match.
            XmlNode ndValue = oParentNode.selectSingleNode(sName);
            if (ndValue == null)
                return false;

            sValue = ndValue.text;
            if (sValue.bIsNotNullOrEmpty())
                return true;

            return false;
        }

        /// <summary>
        /// Replaces the entities &amp;amp;, &amp;lt;, &amp;gt;, &amp;apos; and &amp;quot; in that
        /// order; empty input is returned as is.
        /// </summary>
        private static string msXMLDecode(string sValue)
        {
            // Works on a copy of the reference; strings are immutable, so the caller's value is
            // unchanged.
            var sReturn = sValue;
            if (sReturn.bIsNotNullOrEmpty())
            {
                sReturn = StringFunctions.Replace(sReturn, "&amp;", "&");
                sReturn = StringFunctions.Replace(sReturn, "&lt;", "<");
                sReturn = StringFunctions.Replace(sReturn, "&gt;", ">");
                sReturn = StringFunctions.Replace(sReturn, "&apos;", @"\'");
                sReturn = StringFunctions.Replace(sReturn, "&quot;", @"""");
            }
            return sReturn;
        }

        /// <summary>
        /// Returns a recordset with sFields for the product's variant whose combination rows are
        /// exactly the given underscore-encoded pairs. Strings under 100 characters are first
        /// matched against the cached DimensionCombinations column; otherwise one EXISTS subquery
        /// per pair requires each pair and a NOT EXISTS rejects variants with any further
        /// dimension. A hit on the subquery path stores the string in DimensionCombinations so the
        /// next lookup is fast. Returns null after an exception.
        /// </summary>
        private static Recordset mrsGetVariantRS(ClientInfo oClientInfo, string sFields, int lProductID, string sCombinations)
        {
            string[] sValuesCombi, sValues;
            int lCounter2, lCounter1;
            string sOr1;
            string sOr2 = "";
            // Collects the FROM and WHERE part of the subquery statement.
            var sb = new FastString();

            try
            {
                // The cache compares the whole string, so the same pairs in another order miss it,
                // fall back to the subqueries, and the hit then replaces the cached text with the
                // new order.
                if (StringFunctions.Len(sCombinations) < 100)
                {
                    // Moderne Datenbanken unterstützen dies ganz gut, auch wenn es älter ist als das Feld mit den aufgelösten Kombinationen
                    var rs0 = DataMethods.grsGetDBRecordset(oClientInfo, sFields, "tdProductVariants",
                                                            "ProductID=" + lProductID + " AND DimensionCombinations=" + DataTools.gsStr2Sql(sCombinations));
                    // A cache hit returns immediately; an empty result falls through to the
                    // subquery search.
                    if (!rs0.EOF)
                    {
                        return rs0;
                    }
                }

                // The variant table is aliased PV so the subqueries can refer to it.
                sb.bAppend(" tdProductVariants As PV");
                sb.bAppend(" Where ProductID = " + lProductID + StringFunctions.vbCrLf());

                // The pair form with "_" between parts and "-" inside a part, as written by
                // glSetVariantID.
                sValuesCombi = StringFunctions.Split(sCombinations, "_");

                lCounter2 = BasicFunctions.UBound(sValuesCombi);
                for (lCounter1 = 0; lCounter1 <= lCounter2; lCounter1++)
                {
                    sValues = StringFunctions.Split(sValuesCombi[lCounter1], "-");

                    // Parts without a "-" are skipped, so they do not restrict the match.
                    if (BasicFunctions.UBound(sValues) > 0)
                    {
                        sOr1 = " dc.DimensionID=" + DataTypeFunctions.glCInt(sValues[0]) + " and dc.DimensionValueID=" + DataTypeFunctions.glCInt(sValues[1]);
                        // "5-17_8-3" yields EXISTS for 5/17 and 8/3 and a NOT EXISTS of rows whose
                        // dimension is neither 5 nor 8.
                        sOr2 += " AND dc2.DimensionID<>" + DataTypeFunctions.glCInt(sValues[0]);
                        sb.bAppend(" AND EXISTS(SELECT VariantID FROM tdDimensionCombinations dc ");
                        sb.bAppend("     WHERE dc.VariantID=PV.VariantID AND ");
                        sb.bAppend(sOr1);
                        sb.bAppend(")" + StringFunctions.vbCrLf());
                    }
                }

                // With no usable pairs the NOT EXISTS has no extra condition and matches only
                // variants without any combination row.
                sb.bAppend(" AND NOT EXISTS( SELECT VariantID FROM tdDimensionCombinations dc2 WHERE dc2.VariantID = PV.VariantID " + sOr2 + ")");

                // The cache is written back only for strings short enough to be stored.
                if (StringFunctions.Len(sCombinations) < 100)
                {
                    // The cache update reads VariantID from the result, so sFields must contain
                    // it; every caller in this class passes it.
                    var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT " + sFields + " FROM " + sb.sString);
                    if (!rs.EOF)
                        DataMethods2.glDBUpdate(oClientInfo, "tdProductVariants", "DimensionCombinations=" + DataTools.gsStr2Sql(sCombinations), "VariantID=" + rs.get_Item("VariantID").lValue);

                    return rs;
                }
                // Long strings are searched the same way without touching the cache.
                var rs1 = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT " + sFields + " FROM " + sb.sString);
                return rs1;
            }
            catch (Exception ex)
            {
                // Callers receive null and fail on it, landing in their own catch blocks.
                oClientInfo.LogSysEvent("wfStockVariants.StockVariant.msGetVariantQry: " + ex.Message);
            }

            return null;
        }

        #endregion
    }
}
