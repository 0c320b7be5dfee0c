/*
 * Turns list-view filter settings into SQL WHERE fragments and saves or restores them as XML. Each
 * AspListViewFilter refers to a column of its list view by sID. sClause returns an empty string
 * for an unknown or setting-hidden column. For an empty value it builds a null or empty-string
 * test. Otherwise it hands off, by filter method, to one of three builders that insert the value
 * into $1/$2 placeholders, formatted for the column's data type. AspListViewFilters keeps the
 * filters keyed by sID in a collection it creates on demand. sXmlFilter writes each filter as an
 * element holding the compare type, the XML-encoded value and a method marker, and gbInitFromXml
 * reads that format back.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.FrontendSystem.AspTools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// One filter condition on a single list-view column; the column is found at clause time, so a
    /// filter can exist before or without its column.
    /// </summary>
    public class AspListViewFilter
    {
        /// <summary>
        /// Source of the columns, of the gbSettingHidden check and of the client info used for
        /// general properties, database version and entity descriptions.
        /// </summary>
        public AspListView moListView;
        public string sID;
        public string sValue;
        public wfEnumCompareTypes lCompareType;
        public wfEnumFilterMethods lFilterMethod;

        /// <summary>
        /// Returns a fragment beginning with a space, or "" when the column is missing, hidden by
        /// setting, or the filter method is unknown; sFieldName overrides both the column's
        /// sFilterFieldName and sID as the SQL field.
        /// </summary>
        public string sClause(string sFieldName = "")
        {
            AspListViewCol oCol = null;
            string sClause;
            string sCmpVal;
            wfEnumCompareTypes lCmpType = lCompareType;

            // A failed key lookup is swallowed so that a filter for a removed column simply
            // produces no clause.
            try
            {
                oCol = moListView.oCols[sID];
            }
            catch (Exception)
            {
            }
            if (oCol == null) return "";
            if (moListView.gbSettingHidden(oCol)) return "";
            // The leading space lets the caller append the fragment directly after a keyword or
            // another condition.
            sClause = " ";
            if (Operators.CompareString(sFieldName, "", false) != 0)
            {
                sClause = sClause + sFieldName;
            }
            else if (Operators.CompareString(oCol.sFilterFieldName, "", false) != 0)
            {
                sClause = sClause + oCol.sFilterFieldName;
            }
            else
            {
                sClause = sClause + sID;
            }
            sCmpVal = sValue;
            // An empty value means "field is empty" for Equal, Like and EqualExact and "field has
            // a value" for every other compare type; for example, an Equal filter on string column
            // Name gives "( Name IS NULL OR  Name = '')".
            if (Operators.CompareString(sCmpVal, "", false) == 0)
            {
                if (oCol.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeString && !oCol.bMemoText)
                {
                    if (lCmpType == wfEnumCompareTypes.wfCompareTypeEqual || lCmpType == wfEnumCompareTypes.wfCompareTypeLike || lCmpType == wfEnumCompareTypes.wfCompareTypeEqualExact)
                        sClause = "(" + sClause + " IS NULL OR " + sClause + " = '')";
                    else
                        sClause = "(" + sClause + " IS NOT NULL AND " + sClause + " <> '')";
                }
                else
                {
                    // Non-string and memo columns cannot be tested against '' and get only the
                    // NULL test.
                    if (lCmpType == wfEnumCompareTypes.wfCompareTypeEqual || lCmpType == wfEnumCompareTypes.wfCompareTypeLike || lCmpType == wfEnumCompareTypes.wfCompareTypeEqualExact)
                        sClause = sClause + " IS NULL ";
                    else
                        sClause = sClause + " IS NOT NULL";
                }
                return sClause;
            }
            else
            {
                if (lFilterMethod == wfEnumFilterMethods.wfFilterMethodCompare)
                    return msCompareClause(oCol, sCmpVal, lCmpType, sClause);
                else if (lFilterMethod == wfEnumFilterMethods.wfFilterMethodSelect)
                    return msSelectClause(oCol, sCmpVal, sClause);
                else if (lFilterMethod == wfEnumFilterMethods.wfFilterMethodMultiSelect)
                    return msMultiSelectClause(oCol, sCmpVal, sClause);
                else
                    return "";
            }
        }

        /// <summary>
        /// sVal arrives as the field expression and is built up into the finished condition; $1 and
        /// $2 are placeholders replaced by the formatted values in the second switch.
        /// </summary>
        private string msCompareClause(AspListViewCol oCol, string sCmpVal, wfEnumCompareTypes lCmpType, string sVal)
        {
            string sCmpValTo = "";


            // For string columns, * in the value is turned into the SQL wildcard %, and the
            // compare type may be changed to Like before the condition is built.
            if (oCol.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeString)
            {
                sCmpVal = StringFunctions.Replace(sCmpVal, "*", "%");
                // With the general property ListViewFilterEqualNoPlaceholder set, Equal stays an
                // exact match unless the value holds a wildcard; without it, Equal always becomes
                // Like, so "Ab" matches values that start with Ab.
                if (lCmpType == wfEnumCompareTypes.wfCompareTypeEqual)
                    if (GeneralProperties.gbGetGeneralProperty(moListView.moClientInfo, "ListViewFilterEqualNoPlaceholder", false, 0, 0))
                    {
                        if (StringFunctions.InStr(-1, sCmpVal, "%") > 0)// Keine Platzhalter wenn "=" , nur Platzhalter wennn "like"
                            lCmpType = wfEnumCompareTypes.wfCompareTypeLike;
                    }
                    else
                    {
                        lCmpType = wfEnumCompareTypes.wfCompareTypeLike; //immer Platzhalter
                    }
                else if (lCmpType == wfEnumCompareTypes.wfCompareTypeEqualExact)
                    if (StringFunctions.InStr(-1, sCmpVal, "%") > 0)// Platzhalter in Suchtext: like statt Gleichheitsprüfung
                        lCmpType = wfEnumCompareTypes.wfCompareTypeLike;
            }

            // A local copy of the data type, so that Between on a date column can switch the
            // placeholder formatting to date-time without changing the column.
            var lDataType = oCol.lDataType;
            switch (lCmpType)
            {
                case wfEnumCompareTypes.wfCompareTypeEqual:
                case wfEnumCompareTypes.wfCompareTypeEqualExact:
                    // Date columns are compared on the date part only when the client's
                    // lDatabaseVersion is above 90.
                    if (oCol.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate && moListView.moClientInfo.oClientProperties.lDatabaseVersion > 90)
                        sVal = "CONVERT(date," + sVal + ")";

                    // Memo columns use Like even for equality; with no wildcard added this still
                    // means an exact match.
                    if (oCol.bMemoText)
                        sVal = sVal + " Like $1";
                    else
                        sVal = sVal + " = $1";
                    break;
                case wfEnumCompareTypes.wfCompareTypeGreateEq:
                    // For memo columns the field is cast to nvarchar(max) before the ordered
                    // comparison.
                    if (oCol.bMemoText)
                        sVal = " CONVERT(nvarchar(max)," + sVal + ")";
                    sVal = sVal + " >= $1";
                    break;
                case wfEnumCompareTypes.wfCompareTypeGreater:
                    if (oCol.bMemoText)
                        sVal = " CONVERT(nvarchar(max)," + sVal + ")";
                    sVal = sVal + " > $1";
                    break;
                case wfEnumCompareTypes.wfCompareTypeLess:
                    if (oCol.bMemoText)
                        sVal = " CONVERT(nvarchar(max)," + sVal + ")";
                    sVal = sVal + " < $1";
                    break;
                case wfEnumCompareTypes.wfCompareTypeLessEq:
                    if (oCol.bMemoText)
                        sVal = " CONVERT(nvarchar(max)," + sVal + ")";
                    sVal = sVal + " <= $1";
                    break;
                case wfEnumCompareTypes.wfCompareTypeNotEqual:
                    if (oCol.bMemoText)
                        sVal = " CONVERT(nvarchar(max)," + sVal + ")";
                    // Rows where the field is NULL count as "not equal", which a plain <> would
                    // leave out.
                    sVal = "(" + sVal + " IS NULL OR " + sVal + " <> $1)";
                    break;
                // A trailing % makes Like a prefix match; a Like filter on a non-string column
                // produces no clause.
                case wfEnumCompareTypes.wfCompareTypeLike:
                    sVal = sVal + " Like $1";
                    sCmpVal = sCmpVal + "%";
                    if (oCol.lDataType != DataTypeFunctions.wfEnumDataTypes.wfDataTypeString)
                        return "";
                    break;
                case wfEnumCompareTypes.wfCompareTypeNotLike:
                    // NULL rows count as "not like", and the same trailing % and string-only rule
                    // as Like apply.
                    sVal = "(" + sVal + " IS NULL OR " + sVal + " Not Like $1)";
                    sCmpVal = sCmpVal + "%";
                    if (oCol.lDataType != DataTypeFunctions.wfEnumDataTypes.wfDataTypeString)
                        return "";
                    break;
                case wfEnumCompareTypes.wfCompareTypeBetween:
                    // The value is split on spaces: the first part is the lower bound, the second
                    // the upper bound, and a missing upper bound equals the lower one, so "10" on
                    // an integer column gives ( X >= 10 AND X <= 10) and "10 20" gives ( X >= 10
                    // AND X <= 20).
                    var sCmpVals = StringFunctions.Split(sCmpVal, " ");
                    sCmpVal = sCmpVals[0];
                    if (sCmpVals.Length > 1)
                        sCmpValTo = sCmpVals[1];
                    if (Operators.CompareString(sCmpValTo, "", false) == 0)
                        sCmpValTo = sCmpVal;
                    // For date or date-time columns a value with exactly four parts is read as
                    // date time date time, and both bounds are then formatted as date-time.
                    if (oCol.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate || oCol.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime)
                        if (sCmpVals.Length == 4)
                        {
                            sCmpVal = sCmpVals[0] + " " + sCmpVals[1];
                            sCmpValTo = sCmpVals[2] + " " + sCmpVals[3];
                            lDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime;
                        }
                    if (oCol.bMemoText)
                        sVal = " CONVERT(nvarchar(max)," + sVal + ")";
                    sVal = "(" + sVal + " >= $1 AND " + sVal + " <= $2)";
                    break;
            }
            // $2 only occurs in Between conditions; for other compare types its Replace finds
            // nothing, and sCmpValTo is still "".
            switch (lDataType)
            {
                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                    sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsDate2Sql(sCmpVal));
                    sVal = StringFunctions.Replace(sVal, "$2", DataTools.gsDate2Sql(sCmpValTo));
                    break;
                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                    sVal = StringFunctions.Replace(sVal, "$1", DataTypeFunctions.glCInt(sCmpVal));
                    sVal = StringFunctions.Replace(sVal, "$2", DataTypeFunctions.glCInt(sCmpValTo));
                    break;
                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                    sVal = StringFunctions.Replace(sVal, "$1", DataTypeFunctions.Str(DataTypeFunctions.gdCDbl(sCmpVal)));
                    sVal = StringFunctions.Replace(sVal, "$2", DataTypeFunctions.Str(DataTypeFunctions.gdCDbl(sCmpValTo)));
                    break;
                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                    sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsStr2Sql(sCmpVal));
                    sVal = StringFunctions.Replace(sVal, "$2", DataTools.gsStr2Sql(sCmpValTo));
                    break;
                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                    sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsDateTime2Sql(sCmpVal));
                    sVal = StringFunctions.Replace(sVal, "$2", DataTools.gsDateTime2Sql(sCmpValTo));
                    break;
            }

            return sVal;
        }

        /// <summary>
        /// Builds "field = value" for a single choice from a select list; with select type 0 the
        /// raw value is formatted by the column's data type.
        /// </summary>
        private string msSelectClause(AspListViewCol oCol, string sCmpVal, string sVal)
        {
            string sEntity = oCol.sFilterEntity;
            int lEntityDescType = (int)oCol.lFilterFieldSelectType;

            sVal = sVal + " = $1";
            if (lEntityDescType == 0)
            {
                switch (oCol.lDataType)
                {
                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                        sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsDate2Sql(sCmpVal));
                        break;
                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                        sVal = StringFunctions.Replace(sVal, "$1", DataTypeFunctions.glCInt(sCmpVal));
                        break;
                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                        sVal = StringFunctions.Replace(sVal, "$1", DataTypeFunctions.Str(DataTypeFunctions.gdCDbl(sCmpVal)));
                        break;
                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                        sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsStr2Sql(sCmpVal));
                        break;
                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                        sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsDateTime2Sql(sCmpVal));
                        break;
                }
            }
            else
            {
                // For entity select types the chosen value is replaced by that entity's
                // description (index description for type 1, record description otherwise) and
                // then compared as a string.
                if (lEntityDescType == 1)
                    sCmpVal = Entities.gsGetEntityDesc(moListView.moClientInfo, sEntity, sCmpVal, (int)wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
                else
                    sCmpVal = Entities.gsGetEntityDesc(moListView.moClientInfo, sEntity, sCmpVal, (int)wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
                sVal = StringFunctions.Replace(sVal, "$1", DataTools.gsStr2Sql(sCmpVal));
            }
            return sVal;
        }

        /// <summary>
        /// Builds "field IN (...)" from a ;-separated list of choices, formatting each item as
        /// msSelectClause would; for example, "3;7" on an integer column with select type 0 gives "
        /// Field IN (3,7)".
        /// </summary>
        private string msMultiSelectClause(AspListViewCol oCol, string sCmpVal, string sVal)
        {
            string sEntity = oCol.sFilterEntity;
            int lEntityDescType = (int)oCol.lFilterFieldSelectType;
            string sCmpVals = "";

            var vals = StringFunctions.Split(sCmpVal, ";");
            // UBound is the last index, so the loop bound is inclusive.
            for (int i = 0; i <= BasicFunctions.UBound(vals); i++)
            {
                sCmpVal = vals[i];
                if (lEntityDescType == 0)
                {
                    switch (oCol.lDataType)
                    {
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                            sCmpVal = DataTools.gsDate2Sql(sCmpVal);
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                            sCmpVal = DataTypeFunctions.glCInt(sCmpVal).ToString();
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                            sCmpVal = DataTypeFunctions.Str(DataTypeFunctions.gdCDbl(sCmpVal));
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                            sCmpVal = DataTools.gsStr2Sql(sCmpVal);
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                            sCmpVal = DataTools.gsDateTime2Sql(sCmpVal);
                            break;
                    }
                }
                else
                {
                    if (lEntityDescType == 1)
                        sCmpVal = Entities.gsGetEntityDesc(moListView.moClientInfo, sEntity, sCmpVal, (int)wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
                    else
                        sCmpVal = Entities.gsGetEntityDesc(moListView.moClientInfo, sEntity, sCmpVal, (int)wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
                    sCmpVal = DataTools.gsStr2Sql(sCmpVal);
                }

                // A comma goes in front of every item except the first one added.
                if (Operators.CompareString(sCmpVals, "", false) != 0)
                {
                    sCmpVals = sCmpVals + ",";
                }
                sCmpVals = sCmpVals + sCmpVal;
            }

            sVal = sVal + " IN (" + sCmpVals + ")";
            return sVal;
        }

        /// <summary>
        /// The list view is needed later by sClause and by the builders.
        /// </summary>
        public AspListViewFilter(AspListView oAspListView)
        {
            moListView = oAspListView;
        }
    }

    /// <summary>
    /// Filters of one list view, keyed by sID, so the key of a filter is the ID of the column it
    /// targets.
    /// </summary>
    public class AspListViewFilters : IEnumerable
    {
        private AspListView moListView;
        /// <summary>
        /// Created on first use; ClearFilters drops it entirely, and the next access creates a
        /// fresh empty one.
        /// </summary>
        private Sys.Tools.Collection mcolFilters;

        public int lCount
        {
            get
            {
                if (mcolFilters == null)
                    mcolFilters = new Sys.Tools.Collection();
                return mcolFilters.Count();
            }
        }

        [System.Runtime.CompilerServices.IndexerName("oFilter")]
        public AspListViewFilter this[int lFilter]
        {
            get
            {
                if (mcolFilters == null)
                    mcolFilters = new Sys.Tools.Collection();
                return (AspListViewFilter)mcolFilters[lFilter];
            }
        }

        [System.Runtime.CompilerServices.IndexerName("oFilter")]
        public AspListViewFilter this[string sFilterID]
        {
            get
            {
                if (mcolFilters == null)
                    mcolFilters = new Sys.Tools.Collection();
                return (AspListViewFilter)mcolFilters[sFilterID];
            }
        }

        public AspListViewFilter oAddFilter(AspListViewFilter oFilter)
        {
            if (mcolFilters == null)
                mcolFilters = new Sys.Tools.Collection();
            mcolFilters.Add(oFilter, oFilter.sID, -1, -1);
            return oFilter;
        }

        /// <summary>
        /// Overload for the common case; the filter method defaults to plain comparison.
        /// </summary>
        public AspListViewFilter oAddFilter(string sID, string sValue, wfEnumCompareTypes lCompareType)
        {
            return oAddFilter(sID, sValue, lCompareType, wfEnumFilterMethods.wfFilterMethodCompare);
        }

        public AspListViewFilter oAddFilter(string sID, string sValue, wfEnumCompareTypes lCompareType, wfEnumFilterMethods lFilterMethod)
         {
            var oFilter = new AspListViewFilter(moListView);

            oFilter.sID = sID;
            oFilter.sValue = sValue;
            oFilter.lCompareType = lCompareType;
            oFilter.lFilterMethod = lFilterMethod;

            if (mcolFilters == null)
                mcolFilters = new Sys.Tools.Collection();
            mcolFilters.Add(oFilter, oFilter.sID, -1, -1);
            return oFilter;
        }

        /// <summary>
        /// Doing nothing when no filters have been stored avoids creating the collection only to
        /// remove from it.
        /// </summary>
        public void RemoveFilter(string sID)
        {
            if (mcolFilters == null)
                return;
            mcolFilters.Remove(sID);
        }

        public void RemoveFilter(int lFilter)
        {
            if (mcolFilters == null)
                return;
            mcolFilters.Remove(lFilter);
        }

        /// <summary>
        /// Setting the collection to null makes sXmlFilter return "" until a filter is added again.
        /// </summary>
        public void ClearFilters()
        {
           mcolFilters= null;
        }

        /// <summary>
        /// Writes &lt;Filter&gt;&lt;sID&gt;type;value[;--1 or ;--2]&lt;/sID&gt;&lt;/Filter&gt;,
        /// with the compare type as an integer and the value XML-encoded; sID becomes the element
        /// name, and the marker is ;--1 for select and ;--2 for multi-select.
        /// </summary>
        public string sXmlFilter()
        {
            string sXmlFilter;

            if (mcolFilters == null)
                return "";
            if (mcolFilters.Count() < 0)
                return "";
            sXmlFilter = "<Filter>";
            foreach (AspListViewFilter oFilter in mcolFilters)
            {
                sXmlFilter = sXmlFilter + "<" + oFilter.sID + ">";
                sXmlFilter = sXmlFilter + Conversions.ToString((int)oFilter.lCompareType) + ";" + XmlFunctions.gsXMLEncode(oFilter.sValue);
                if (oFilter.lFilterMethod == wfEnumFilterMethods.wfFilterMethodSelect)
                    sXmlFilter = sXmlFilter + ";--1";
                else if (oFilter.lFilterMethod == wfEnumFilterMethods.wfFilterMethodMultiSelect)
                    sXmlFilter = sXmlFilter + ";--2";
                sXmlFilter = sXmlFilter + "</" + oFilter.sID + ">";
            }
            sXmlFilter += "</Filter>";
            return sXmlFilter;
        }

        /// <summary>
        /// Returns false and keeps the current filters when the text does not load or has no root
        /// element; otherwise every existing filter is replaced by the root's child elements.
        /// </summary>
        public bool gbInitFromXml(string sXmlFilter)
        {
            bool gbInitFromXml;
            XmlDocument oDoc = new XmlDocument();
            XmlNode oRoot;
            XmlNode oNode;
            string sValue;
            wfEnumCompareTypes lCompareType;
            wfEnumFilterMethods lFilterMethod;

            if (!oDoc.loadXML(sXmlFilter))
                gbInitFromXml = false;
            else
            {
                oRoot = oDoc.documentElement;
                if (oRoot == null)
                    gbInitFromXml = false;
                else
                {
                    ClearFilters();
                    foreach (XmlNode oNodeObj in (IEnumerable)oRoot.childNodes()) {
                        oNode=oNodeObj;
                        // Reads the format written by sXmlFilter: the compare type is taken from
                        // the first character alone, and the value starts at the third character,
                        // after the separator.
                        sValue = StringFunctions.Mid(oNode.text, 3);
                        lCompareType = (wfEnumCompareTypes)DataTypeFunctions.glCInt(StringFunctions.Mid(oNode.text, 1, 1));
                        lFilterMethod = wfEnumFilterMethods.wfFilterMethodCompare;
                        // A trailing ;--1 or ;--2 is stripped from the value and sets the filter
                        // method; without one the filter is a plain comparison.
                        if (Operators.CompareString(StringFunctions.Right(sValue, 4), ";--1", false) == 0)
                        {
                            sValue = StringFunctions.Left(sValue, StringFunctions.Len(sValue) - 4);
                            lFilterMethod = wfEnumFilterMethods.wfFilterMethodSelect;
                        }
                        else if (Operators.CompareString(StringFunctions.Right(sValue, 4), ";--2", false) == 0)
                        {
                            sValue = StringFunctions.Left(sValue, StringFunctions.Len(sValue) - 4);
                            lFilterMethod = wfEnumFilterMethods.wfFilterMethodMultiSelect;
                        }

                        // The element name becomes the filter ID, and the new filter is bound to
                        // this collection's list view.
                        oAddFilter(oNode.nodeName, sValue,lCompareType,lFilterMethod);
                    }
                    gbInitFromXml = true;
                }
            }
            return gbInitFromXml;
        }

        public IEnumerator GetEnumerator()
        {
            if (mcolFilters == null)
                mcolFilters = new Sys.Tools.Collection();
            return mcolFilters.GetEnumerator();
        }

        /// <summary>
        /// The list view is handed to every filter created by oAddFilter and gbInitFromXml.
        /// </summary>
        public AspListViewFilters(AspListView oAspListView)
        {
            moListView = oAspListView;
        }
    }
}
