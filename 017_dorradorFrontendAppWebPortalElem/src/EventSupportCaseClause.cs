/*
 * Event handler that builds the filter for the WebPortal data source "SupportCases". OnBefore
 * checks the publisher, event name and data source and gets PortalInfo from the property bag in
 * oParam. It adds per-element equality conditions on three text categories and three numeric
 * fields. Unless the bag's NoSearch flag is set, it also adds a text search over case number,
 * description, question and reply. The search is either one pattern for the whole text or one
 * pattern per word, with every word required to match. The combined clause is written back as
 * "Clause".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Resources;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class EventSupportCaseClause : ISysEvents2
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
                return;

            if (sParams != "SupportCases")
                return;

            DynamicObject PropertyBag = (DynamicObject)oParam;
            if (PropertyBag==null)
                return;

            PortalInfo oPortalInfo = (PortalInfo)PropertyBag.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;


            int lElementID = PropertyBag.get_lProp("ElementID", 0);
            string sClause="";

            // Category values are compared as text and passed through gsStr2Sql. An empty
            // parameter skips that category.
            string sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SupportCaseClause_Category1_" + lElementID.ToString());
            if (sTemp.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCases.Category1={DataTools.gsStr2Sql(sTemp)}");
            sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SupportCaseClause_Category2_" + lElementID.ToString());
            if (sTemp.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCases.Category2={DataTools.gsStr2Sql(sTemp)}");
            sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SupportCaseClause_Category3_" + lElementID.ToString());
            if (sTemp.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCases.Category3={DataTools.gsStr2Sql(sTemp)}");

            // State, priority and department are numeric. A value of 0 means "no filter", so 0
            // itself can never be selected.
            int lCaseState = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SupportCaseClause_CaseState_" + lElementID.ToString());
            if (lCaseState != 0)
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCases.CaseState={lCaseState}");
            lCaseState = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SupportCaseClause_CasePriority_" + lElementID.ToString());
            if (lCaseState != 0)
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCases.CasePriority={lCaseState}");
            lCaseState = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SupportCaseClause_SupportDepartment_" + lElementID.ToString());
            if (lCaseState != 0)
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCases.SupportDepartment={lCaseState}");

            // The caller can set NoSearch in the property bag to skip the search text while
            // keeping the category and state filters.
            bool bNoSearch = PropertyBag.get_bProp("NoSearch", false);
            if (!bNoSearch)
            {
                sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SupportCaseClause_SearchClause");
                if (sTemp.bIsNotNullOrEmpty())
                {
                    string sSearchClause = string.Empty;

                    // Word mode is enabled only when the parameter is exactly "-1"; any other
                    // value uses the single-pattern branch.
                    if (Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SupportCaseClause_SearchClauseWordOrder") == "-1")
                    {
                        string[] a_sWords = sTemp.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        List<string> a_sFields = new List<string>();
                        FastString osClause = new FastString();

                        a_sFields.Add("tdSupportCases.CaseNumber");
                        a_sFields.Add("tdSupportCases.CaseDesc");
                        a_sFields.Add("tdSupportCases.SupportQuestion");
                        a_sFields.Add("tdSupportCases.SupportReply");


                        // Example: "net*work error" gives "((CaseNumber like %net%work% OR … OR
                        // SupportReply like …) AND (… %error% …))". Each word must appear in at
                        // least one of the four fields. If the text contains only spaces there are
                        // no words, osClause stays empty, and an empty search clause is passed on.
                        if (a_sWords.Length > 0) {
                            osClause.bAppend("(");
                            for (int lWord = 0; lWord < a_sWords.Length; lWord++)
                            {
                                string sWord = a_sWords[lWord];
                                var sWordSQL = "%" + sWord.Replace("*", "%") + "%";
                                osClause.bAppend("(");

                                foreach (string sField in a_sFields)
                                {
                                    osClause.bAppend(sField);
                                    osClause.bAppend(" like ");
                                    osClause.bAppend(sWordSQL.gs2Sql());

                                    // The comparison is by string value. Because the four field
                                    // names are distinct, " OR " is written after every field
                                    // except the last.
                                    if (a_sFields.Last() != sField)
                                        osClause.bAppend(" OR ");
                                }
                                osClause.bAppend(")");

                                // " AND " joins the word groups, so every word must be found.
                                if (lWord < a_sWords.Length - 1)
                                    osClause.bAppend(" AND ");
                            }
                            osClause.bAppend(")");

                        }
                        sSearchClause = osClause.sString;
                    }
                    else
                    {
                        // Same pattern rule as the word mode, applied to the whole text: "*"
                        // becomes "%" and the text is wrapped in "%". Spaces stay part of one
                        // pattern.
                        sTemp = sTemp.Replace("*", "%");

                        sTemp = '%' + sTemp + '%';
                        sTemp = sTemp.gs2Sql();

                        sSearchClause = $"(tdSupportCases.CaseNumber like {sTemp} OR tdSupportCases.CaseDesc like {sTemp} OR tdSupportCases.SupportQuestion like {sTemp} OR tdSupportCases.SupportReply like {sTemp})";
                    }


                    // The search is combined with the category and state conditions built above.
                    sClause = sClause.gsClauseAnd(sSearchClause);
                }
            }

            // The bag's Clause is only set when at least one condition exists.
            if (sClause.bIsNotNullOrEmpty())
                PropertyBag.set_Prop("Clause", sClause);

        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }



    }
}
