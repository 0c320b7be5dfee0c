/*
 * Builds a paged report of the results recorded for one questionnaire, showing each result's
 * address, optional contact, date and recorder, filtered by values read from the sParams XML. The
 * report host calls the IRptInterface members. grsGetRptBody and glGetRptPageCount both build
 * their WHERE text with msGetClause, so the page count and the pages come from the same filter.
 * msGetClause always sets the questionnaire ID and may add a recorder, a date range and per-answer
 * conditions taken from a nested answers XML. After a page is fetched, the recorder initials on
 * that page are replaced with user descriptions from the system data source.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
    /// <summary>
    /// Umfragen nach Adresse
    /// </summary>
    public class QuestionnaireListAddress : IRptInterface
	{
		#region IRptInterface Members

		/// <summary>
		/// The caption does not depend on sParams; only the translation of the fixed text varies by
		/// client.
		/// </summary>
		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
            return Dictionary.gsTranslate(oClientInfo, "Umfragen nach Adresse");
        }

        /// <summary>
        /// No info string is produced for any requested kind, so this report shows no group
        /// headers.
        /// </summary>
        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		/// <summary>
		/// Five columns in display order; their descriptions are passed through
		/// gbTranslateDescriptions before the header is returned.
		/// </summary>
		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeaders = new clsRptHeader();

            oHeaders.gAddItem("*", "Adresse");
            oHeaders.gAddItem("50%", "Ansprechpartner");
            oHeaders.gAddItem("100", "Datum");
            oHeaders.gAddItem("100", "Erfasser");
            oHeaders.gAddItem("16", ".");

            oHeaders.gbTranslateDescriptions(oClientInfo, "", "*");

			return oHeaders;
		}

		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset oRs;
            int lPageSize;
            string sFields;
            string sTables;
            string sClause;
            string sOrder;

            // The reporting page size is the same setting that glGetPageSize returns in
            // glGetRptPageCount, so page numbers agree between the two methods.
            lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // The QuestionnaireUser field must keep this name because the loop below reads and
            // overwrites it on every row.
            sFields = "tdAddresses.AddressID as EntityAddresses, tdAddresses.Matchcode, tdContacts.ContactID as EntityContacts , tdContacts.Matchcode, QuestionnaireDate,QuestionnaireUser,QuestionnaireResultID as EntityQuestionnaireResults,''";
            sTables = "tdQuestionnaireResults";
            // The INNER JOIN drops results without a matching address, while the LEFT JOIN keeps
            // results without a contact and leaves the contact columns null.
            sTables += " INNER JOIN tdAddresses on tdQuestionnaireResults.AddressID = tdAddresses.AddressID";
            sTables += " left JOIN tdContacts on tdQuestionnaireResults.AddressID = tdContacts.AddressID and tdQuestionnaireResults.ContactID = tdContacts.ContactID";

            // The same clause as in glGetRptPageCount, built fresh from sParams on every call.
            sClause = msGetClause(oClientInfo, sParams);
            // Sorting by address and then contact keeps the results of one address next to each
            // other.
            sOrder = "tdQuestionnaireResults.AddressID , tdQuestionnaireResults.ContactID";

            oRs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause,"", sOrder, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // One extra lookup runs for each row on the page; on an empty page the loop does not
            // run and the recordset is returned unchanged.
            while (oRs.EOF == false)
            {
                // The initials are passed through gsStr2Sql before being placed in the lookup
                // condition against tsUsers.
                oRs.Fields["QuestionnaireUser"].Value = DataMethods.gsGetDBValue(oClientInfo, "UserDesc", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oRs.Fields["QuestionnaireUser"].sValue),"", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                oRs.MoveNext();
            }

            return oRs;
		}

		clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lRecordCount;
            int lPageSize;
            string sTables;
            string sClause;

            sTables = "tdQuestionnaireResults";
            sClause = msGetClause(oClientInfo, sParams);

            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up to whole pages: with 45 records and a page size of 20, (45 - 1) / 20 +
                // 1 = 2 + 1 = 3; with exactly 40 records it gives 39 / 20 + 1 = 2.
                return ((lRecordCount - 1) / lPageSize + 1);
            }
            else
                return 0;
        }
		#endregion

        #region lokale Methoden
        /// <summary>
        /// Each condition is added with gsClauseAnd, so a result must satisfy all of the filters
        /// and every checked answer.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            string sDateFrom;
            string sDateTo;
            string sAnswer;
            string sQuestion;
            string sQuestionnaireUser;
            string sQuestionnaireID;

            XmlDocument oXmlDocAnswer = new XmlDocument();


            sQuestionnaireID = XmlFunctions.gsGetXMLText(sParams, "cboQuestionnaireID", "");
            // The questionnaire condition is added whether or not the parameter is present; the
            // raw text goes through glCInt before it is used.
            sClause = DataTools.gsClauseAnd(sClause, "tdQuestionnaireResults.QuestionnaireID = " + DataTypeFunctions.glCInt(sQuestionnaireID));

            sQuestionnaireUser = XmlFunctions.gsGetXMLText(sParams, "cboQuestionnaireUser", "");
            // An empty recorder selection adds no condition.
            if ((sQuestionnaireUser.bIsNotNullOrEmpty()))
                sClause = DataTools.gsClauseAnd(sClause, "QuestionnaireUser= " + sQuestionnaireUser.gs2Sql(), sQuestionnaireUser.bIsNotNullOrEmpty());

            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtQuestionnaireDateFrom", "");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtQuestionnaireDateTo", "");
            // Dates that fail IsDate are ignored without an error, so each bound applies only when
            // it is valid.
            if (DataTypeFunctions.IsDate(sDateFrom))
                sClause = DataTools.gsClauseAnd(sClause, "QuestionnaireDate >=" + DataTools.gsDate2Sql(sDateFrom));
            if (DataTypeFunctions.IsDate(sDateTo))
                sClause = DataTools.gsClauseAnd(sClause, "QuestionnaireDate <=" + DataTools.gsDate2Sql(sDateTo));


            sAnswer = XmlFunctions.gsGetXMLText(sParams, "txtAnswers", "");
            oXmlDocAnswer.loadXML(sAnswer);

            // Every Item element in the answers XML is examined, at any depth below the root.
            foreach (XmlNode oNode in oXmlDocAnswer.selectNodes("//*/Item"))
            {
                sQuestion = oNode.selectSingleNode("ID").text;
                // Only IDs starting with "A" are used; the rest is the QuestionAnswerID, so "A17"
                // becomes "17".
                if (StringFunctions.Left(sQuestion, 1) == "A") // prüfen auf Marker für Questionnaire
                {
                    sQuestion = StringFunctions.Mid(sQuestion, 2);
                    // Items whose chkCheck is not "-1" add no condition, whatever their Answer
                    // holds.
                    if (oNode.selectSingleNode("chkCheck").text == "-1") // Checkbox muss markiert sein
                    {
                        int lQuestionType;
                        string sResultValue;
                        string sSubClause;

                        // The question type is looked up per checked item, with 0 as the default
                        // when no row is found.
                        lQuestionType = DataMethods.glGetDBValue(oClientInfo, "QuestionType", "tdQuestionAnswers", "QuestionAnswerID=" + DataTypeFunctions.glCInt(sQuestion), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        sResultValue = oNode.selectSingleNode("Answer").text;

                        // string Value in Datenbank Notation wandeln
                        switch ((Sys.Main.PublicEnums.wfEnumQuestionType)lQuestionType)
                        {
                            case Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTChoice:
                                break;
                            case Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTYesNo:
                                // ja = -1, nein = 0
                                sResultValue = DataTypeFunctions.gsCStr(DataTypeFunctions.glCInt(sResultValue));
                                break;
                            case Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTFreeText:
                                break;
                        }

                        // SubClause aufbauen
                        sSubClause = "( exists(select tdQuestionnaireResultValues.QuestionAnswerID";
                        sSubClause += " from tdQuestionnaireResultValues";
                        sSubClause += " where";
                        sSubClause += " tdQuestionnaireResultValues.QuestionnaireResultID = tdQuestionnaireResults.QuestionnaireResultID";
                        // The value is quoted with gsStr2Sql, and the answer ID goes through
                        // glCInt before it is inserted.
                        sSubClause += " AND tdQuestionnaireResultValues.QuestionAnswerID = " + DataTypeFunctions.glCInt(sQuestion) + " and resultValue=" + DataTools.gsStr2Sql(sResultValue);
                        sSubClause += " )\t\t";


                        // An empty answer, or a yes/no answer of "0", also matches results that
                        // have no value row at all for this answer. For example, yes/no item "A17"
                        // with Answer "0" matches results that stored "0" for answer 17 and
                        // results that stored nothing for it.
                        if ((sResultValue.bIsNullOrEmpty()) || ((Sys.Main.PublicEnums.wfEnumQuestionType)lQuestionType == Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTYesNo && sResultValue == "0"))
                        {
                            // oder Record nicht existiert (Ja/Nein Felder sind nie null sondern 0
                            sSubClause += " or not exists(select tdQuestionnaireResultValues.QuestionAnswerID";
                            sSubClause += " from tdQuestionnaireResultValues";
                            sSubClause += " where";
                            sSubClause += " tdQuestionnaireResultValues.QuestionnaireResultID = tdQuestionnaireResults.QuestionnaireResultID";
                            sSubClause += " AND tdQuestionnaireResultValues.QuestionAnswerID =  " + DataTypeFunctions.glCInt(sQuestion) + " )\t)";
                        }
                        else
                            sSubClause += " )\t\t";

                        // Each checked item adds its own condition, so a result must satisfy all
                        // of them.
                        sClause = DataTools.gsClauseAnd(sClause, sSubClause);

                        sSubClause = "";
                    }
                }
            }

            return sClause;
        }

        #endregion
    }
}
