/*
 * Loads the element properties, element texts and page parameters of a portal from the database
 * and keeps each set as a flat string dictionary in the global memory cache. The cache key is made
 * of the current database, the "WebPortal" group, a set name and the portal ID. Each method reads
 * its cached dictionary and, on a miss, queries all rows for the whole portal. It then builds
 * composite keys of the form ID_Name and stores the dictionary before filtering it. Because one
 * load covers every element or page of the portal, later lookups for any of them need no query.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
    internal static class CacheTools
    {
        
        /// <summary>
        /// Returns a DynamicObject holding the properties of one element, named without their
        /// ElementID prefix. An element with no property rows yields an empty object.
        /// </summary>
        internal static DynamicObject goGetElementProprtiesCache(PortalInfo oPortalInfo, int lElementID)
        {
            DynamicObject oProps = new DynamicObject();

            // A null from the cache means no dictionary has been stored yet for this portal in the
            // current database, which triggers the full load below.
            var dicElementProps = (System.Collections.Generic.Dictionary<string, string>)oPortalInfo.oClientInfo.oGlobalMemoryCache.goGetValue(oPortalInfo.oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "ElementProps", oPortalInfo.lPortalID.ToString());
            if (dicElementProps == null)
            {
                dicElementProps = new System.Collections.Generic.Dictionary<string, string>(); 
                var oRSProps = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "E.ElementID, EP.PropertyName, EP.PropertyValue", "tdWPElementProperties EP " +
                    "INNER JOIN tdWPElements E ON E.ElementID=EP.ElementID " +
                    "INNER JOIN tdWPPages P ON P.PageID=E.PageID", "P.PortalID=" + oPortalInfo.lPortalID.ToString());
                while (!oRSProps.EOF)
                {
                    // Keys join ElementID and property name, so element 7 with property Width
                    // becomes "7_Width". Dictionary.Add throws if the query returns the same
                    // element and property name twice.
                    dicElementProps.Add(oRSProps[0].lValue.ToString() + "_" + oRSProps[1].sValue, oRSProps[2].sValue);
                    oRSProps.MoveNext();
                }
                // Storing the finished dictionary lets later calls for any element of this portal
                // skip the query.
                oPortalInfo.oClientInfo.oGlobalMemoryCache.gbSetValue(oPortalInfo.oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "ElementProps", oPortalInfo.lPortalID.ToString(), dicElementProps);
            }
            // The trailing underscore keeps element 1 from matching keys of element 12, since
            // "12_Width" does not start with "1_".
            var currentElementProps = dicElementProps.Where(prop => prop.Key.StartsWith(lElementID.ToString() + "_"));
            // Cutting the ID length plus one for the underscore turns "7_Width" back into the
            // property name "Width".
            foreach (var currentElementProp in currentElementProps)
                oProps.Prop(currentElementProp.Key.Substring(lElementID.ToString().Length + 1), currentElementProp.Value);

            return oProps;
        }
        /// <summary>
        /// Returns one named text of an element in the portal's current language and falls back to
        /// the default text language. It returns an empty string when neither language has the
        /// text.
        /// </summary>
        internal static string gsGetElementShortTextCache(PortalInfo oPortalInfo, int lElementID, string sTextName)
        {
            string sResult = string.Empty;

            var dicElementTexts = (System.Collections.Generic.Dictionary<string, string>)oPortalInfo.oClientInfo.oGlobalMemoryCache.goGetValue(oPortalInfo.oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "ElementTexts", oPortalInfo.lPortalID.ToString());
            if (dicElementTexts == null)
            {
                dicElementTexts = new System.Collections.Generic.Dictionary<string, string>();
                var oParamsTexts = new QueryParams();
                oParamsTexts.AddParam("PortalID", oPortalInfo.lPortalID);
                var oRSTexts = DataMethods.gfrsGetFastRecordsetPQ(oPortalInfo.oClientInfo, "T.ElementID,T.LanguageID,T.TextName,T.TextContent", "tdWPElementTexts T " +
                    "INNER JOIN tdWPElements E ON E.ElementID=T.ElementID " +
                    "INNER JOIN tdWPPages P ON P.PageID=E.PageID", "P.PortalID=@PortalID", oParamsTexts);
                while (!oRSTexts.EOF)
                {
                    // Keys join ElementID, LanguageID and text name with underscores, so the same
                    // text name can exist once per language for each element.
                    dicElementTexts.Add(oRSTexts[0].lValue.ToString() + "_" + oRSTexts[1].sValue + "_" + oRSTexts[2].sValue, oRSTexts[3].sValue);
                    oRSTexts.MoveNext();
                }
                oPortalInfo.oClientInfo.oGlobalMemoryCache.gbSetValue(oPortalInfo.oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "ElementTexts", oPortalInfo.lPortalID.ToString(), dicElementTexts);
            }
            string sTextKey = lElementID.ToString() + "_" + oPortalInfo.sLanguage + "_" + sTextName;
            // The first key uses the visitor's language; only if it is absent is the key rebuilt
            // with sDefaultTextLanguage and tried again.
            if (dicElementTexts.Keys.Contains(sTextKey))
                sResult = dicElementTexts[sTextKey];
            else
            {
                sTextKey = lElementID.ToString() + "_" + oPortalInfo.sDefaultTextLanguage + "_" + sTextName;
                if (dicElementTexts.Keys.Contains(sTextKey))
                    sResult = dicElementTexts[sTextKey];
            }
            return sResult;
        }
        /// <summary>
        /// Returns all parameters of one page in a DynamicObject, named by column, such as
        /// StyleText or MenuAction. A page that is not in the cached set yields an empty object.
        /// </summary>
        internal static DynamicObject goGetPageParamsCache(PortalInfo oPortalInfo, int lPageID)
        {
            DynamicObject oPageParams = new DynamicObject();

            var dicPageParams = (System.Collections.Generic.Dictionary<string, string>)oPortalInfo.oClientInfo.oGlobalMemoryCache.goGetValue(oPortalInfo.oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "PageParams", oPortalInfo.lPortalID.ToString());
            if (dicPageParams == null)
            {
                dicPageParams = new System.Collections.Generic.Dictionary<string, string>();
                // The column order in this field list must match the indexes 0 to 19 read below,
                // because values are taken by position.
                var oRSParams = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "PageID,StyleText,ParentPage,InheritsLayout,InheritContainer,CheckRights,DrawOnlyElements,AllowPortalURLLogin,LogValueID,TextGroupASPageName,UseParentPageDirectName, HTMLHeaderText, CanonicalURL, ShowCondition,RedirectPage, FallbackPage, BadDetailCallAction, MarketingScore, PageDesc,MenuAction", "tdWPPages", "PortalID=" + oPortalInfo.lPortalID.ToString());
                while (!oRSParams.EOF)
                {
                    // Every page adds the same nineteen keys, PageID plus column name, so page 12
                    // gets "12_StyleText" through "12_MenuAction".
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_StyleText",oRSParams[1].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_ParentPage",oRSParams[2].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_InheritsLayout",oRSParams[3].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_InheritContainer",oRSParams[4].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_CheckRights",oRSParams[5].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_DrawOnlyElements",oRSParams[6].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_AllowPortalURLLogin",oRSParams[7].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_LogValueID",oRSParams[8].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_TextGroupASPageName", oRSParams[9].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_UseParentPageDirectName",oRSParams[10].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_HTMLHeaderText",oRSParams[11].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_CanonicalURL",oRSParams[12].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_ShowCondition",oRSParams[13].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_RedirectPage",oRSParams[14].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_FallbackPage",oRSParams[15].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_BadDetailCallAction", oRSParams[16].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_MarketingScore",oRSParams[17].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_PageDesc",oRSParams[18].sValue);
                    dicPageParams.Add(oRSParams[0].lValue.ToString() + "_MenuAction",oRSParams[19].sValue);
                    oRSParams.MoveNext();
                }
                oPortalInfo.oClientInfo.oGlobalMemoryCache.gbSetValue(oPortalInfo.oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "PageParams", oPortalInfo.lPortalID.ToString(), dicPageParams);
            }
            // StyleText is stored for every loaded page, so its absence means the page is not in
            // this portal's set, and the scan is skipped.
            if (!dicPageParams.Keys.Contains(lPageID.ToString() + "_StyleText"))
                return oPageParams;
            var currentPageParams = dicPageParams.Where(param => param.Key.StartsWith(lPageID.ToString() + "_"));
            foreach (var currentParam in currentPageParams)
            {
                oPageParams.Prop(currentParam.Key.Substring(lPageID.ToString().Length + 1), currentParam.Value);
            }
            return oPageParams;
        }
    }
}
