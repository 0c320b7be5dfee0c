/*
 * Builds a paged report listing every question and answer of one questionnaire with the value
 * recorded in each result, with the rows grouped by address and contact. grsGetRptBody returns a
 * RptGroupValue column in the form "AddressID;ContactID;QuestionnaireResultID". gsGetRptInfoString
 * reads a value of the same name from sParams and splits it in that order to build the group
 * header, which can be preceded by a page break marker. grsGetRptBody and glGetRptPageCount share
 * msGetClause, which filters by questionnaire and optionally by address number range, recorder and
 * date range. After fetching a page, the body blanks a question text when it repeats on the
 * previous row and turns yes/no values into translated words.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
    /// <summary>
    /// Umfragen
    /// </summary>
    public class QuestionnaireListQuestionnaire : IRptInterface
	{
		#region IRptInterface Members

		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
            return Dictionary.gsTranslate(oClientInfo, "Umfragen");
        }

        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
            // Only the group header kind yields text; every other kind gets an empty string.
            if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
                string sInfo;
                string[] vntGroupValues;
                bool bPageBreak;
                int lQuestionnaireResultID;

                // Adresse und Kontakt holen
                vntGroupValues = (StringFunctions.Split(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""), ";"));
                lQuestionnaireResultID = DataTypeFunctions.glCInt(vntGroupValues[2]);

                // Firmenname
                sInfo = Entities.gsGetEntityDesc(oClientInfo, "Addresses", vntGroupValues[0], 3);
                // A contact part of "0" means the header shows only the address description, with
                // no contact suffix.
                if (vntGroupValues[1] != "0")
                    sInfo = sInfo + " : " + DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdContacts", "ContactID=" + DataTypeFunctions.glCInt(vntGroupValues[1]), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // PageBreak setzen ?
                bPageBreak = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkPageBreak", "0"));
                if (bPageBreak)
                    sInfo = "$PageBreak$" + sInfo;

                return sInfo;
            }
            else
				return "";
		}

		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeaders = new clsRptHeader();

            // Three columns, translated through gbTranslateDescriptions like the other report.
            oHeaders.gAddItem("*", "Bereich");
            oHeaders.gAddItem("50%", "Frage");
            oHeaders.gAddItem("200", "Antwort");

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
            // Holds the QuestionID of the previous row; it starts at 0, so the first row of each
            // page keeps its question text unless its QuestionID is 0.
            int lQuestionHiddenCheck = 0;

            lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // The Hidden* columns feed the loop below, and RptGroupValue is the group key that
            // gsGetRptInfoString splits later.
            sFields = "QuestionText, AnswerText , ResultValue, cast(tdQuestionnaireResults.AddressID as nvarchar(12)) + ';' + cast(tdQuestionnaireResults.ContactID as nvarchar(12)) + ';' + cast(tdQuestionnaireResults.QuestionnaireResultID as nvarchar(12)) as RptGroupValue, tdQuestions.QuestionID as HiddenQuestion, QuestionType as HiddenQuestionType, tdQuestionAnswerList.ComboDesc as HiddenComboDesc";
            sTables = "tdQuestionnaires";
            sTables += " inner join tdQuestions on tdQuestions.QuestionnaireID = tdQuestionnaires.QuestionnaireID";
            sTables += " inner join tdQuestionAnswers on tdQuestionAnswers.QuestionID = tdQuestions.QuestionID";
            // Although results are joined with LEFT JOIN, the final INNER JOIN on
            // tdQuestionnaireResults.AddressID drops rows that have no result, because a null
            // AddressID never matches.
            sTables += " left join tdQuestionnaireResults on tdQuestionnaires.QuestionnaireID = tdQuestionnaireResults.QuestionnaireID";
            sTables += " left join tdQuestionnaireResultValues ";
            sTables += " on tdQuestionnaireResultValues.QuestionAnswerID = tdQuestionAnswers.QuestionAnswerID ";
            sTables += " AND tdQuestionnaireResultValues.QuestionnaireResultID = tdQuestionnaireResults.QuestionnaireResultID ";
            // Matches the stored ResultValue against ComboValue to supply HiddenComboDesc, which
            // stays null when nothing matches.
            sTables += " left join tdQuestionAnswerList on tdQuestionAnswerList.QuestionAnswerID = tdQuestionnaireResultValues.QuestionAnswerID";
            sTables += " AND tdQuestionAnswerList.ComboValue  = tdQuestionnaireResultValues.ResultValue ";
            sTables += " INNER JOIN tdAddresses on tdAddresses.AddressID = tdQuestionnaireResults.AddressID";


            sClause = msGetClause(oClientInfo, sParams);
            // Rows are ordered by address, then contact, then answer, and the duplicate check in
            // the loop compares neighbouring rows in this order.
            sOrder = "tdQuestionnaireResults.AddressID , tdQuestionnaireResults.ContactID, tdQuestionAnswers.QuestionAnswerID";

            oRs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, "", sOrder, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (oRs.EOF == false)
            {
                // Frage bereits angezeigt ?
                if (lQuestionHiddenCheck == oRs.Fields["HiddenQuestion"].lValue)
                    oRs.Fields["QuestionText"].Value = "";
                lQuestionHiddenCheck = oRs.Fields["HiddenQuestion"].lValue;

                // For yes/no questions only "-1" becomes "Ja"; any other value, including an empty
                // one, is shown as "Nein".
                switch ((Sys.Main.PublicEnums.wfEnumQuestionType)oRs.Fields["HiddenQuestionType"].lValue)
                {
                    case Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTChoice:
                        break;
                    case Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTYesNo:
                        if (oRs.Fields["ResultValue"].sValue == "-1")
                            oRs.Fields["ResultValue"].Value = Dictionary.gsTranslate(oClientInfo, "Ja");
                        else
                            oRs.Fields["ResultValue"].Value = Dictionary.gsTranslate(oClientInfo, "Nein");
                        break;
                    case Sys.Main.PublicEnums.wfEnumQuestionType.wfEQTFreeText:
                        oRs.Fields["ResultValue"].Value = oRs.Fields["HiddenComboDesc"].sValue;
                        break;
                }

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

		/// <summary>
		/// The joins mirror those in grsGetRptBody except tdQuestionAnswerList, and the same clause
		/// from msGetClause is applied.
		/// </summary>
		int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lRecordCount;
            int lPageSize;
            string sTables;
            string sClause;

            sTables = "tdQuestionnaires";
            sTables += " inner join tdQuestions on tdQuestions.QuestionnaireID = tdQuestionnaires.QuestionnaireID";
            sTables += " inner join tdQuestionAnswers on tdQuestionAnswers.QuestionID = tdQuestions.QuestionID";
            sTables += " left join tdQuestionnaireResults on tdQuestionnaires.QuestionnaireID = tdQuestionnaireResults.QuestionnaireID";
            sTables += " left join tdQuestionnaireResultValues ";
            sTables += " on tdQuestionnaireResultValues.QuestionAnswerID = tdQuestionAnswers.QuestionAnswerID ";
            sTables += " AND tdQuestionnaireResultValues.QuestionnaireResultID = tdQuestionnaireResults.QuestionnaireResultID ";
            sTables += " INNER JOIN tdAddresses on tdAddresses.AddressID = tdQuestionnaireResults.AddressID";

            sClause = msGetClause(oClientInfo, sParams);

            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up: for example, 21 rows with a page size of 20 give (21 - 1) / 20 + 1 =
                // 2 pages, and 0 rows return 0.
                return ((lRecordCount - 1) / lPageSize + 1);
            }
            else
                return 0;
        }
		#endregion

        #region lokale Methoden
        /// <summary>
        /// Here the questionnaire filter uses tdQuestionnaires, the table at the root of the joins,
        /// and there is no answer-based filtering.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            string sDateFrom;
            string sDateTo;
            string sQuestionnaireUser;
            string sQuestionnaireID;
            string sAddressNumberFromExt;
            string sAddressNumberToExt;

            sQuestionnaireID = XmlFunctions.gsGetXMLText(sParams, "cboQuestionnaireID", "");
            sClause = DataTools.gsClauseAnd(sClause, "tdQuestionnaires.QuestionnaireID = " + DataTypeFunctions.glCInt(sQuestionnaireID));

            // Addressnummernbereich
            sAddressNumberFromExt = XmlFunctions.gsGetXMLText(sParams, "txtAddressFromExt", "");
            // The lower and upper address number bounds are independent, so either one can be
            // given alone; an empty bound adds nothing.
            if ((sAddressNumberFromExt.bIsNotNullOrEmpty()))
                sClause = DataTools.gsClauseAnd(sClause, "AddressNumber >= " + DataTools.gsStr2Sql(sAddressNumberFromExt));
            sAddressNumberToExt = XmlFunctions.gsGetXMLText(sParams, "txtAddressToExt", "");
            if (sAddressNumberToExt.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "AddressNumber <= " + DataTools.gsStr2Sql(sAddressNumberToExt));

            sQuestionnaireUser = XmlFunctions.gsGetXMLText(sParams, "cboQuestionnaireUser", "");
            // An empty recorder selection adds no condition.
            if ((sQuestionnaireUser.bIsNotNullOrEmpty()))
                sClause = DataTools.gsClauseAnd(sClause, "QuestionnaireUser= " + sQuestionnaireUser.gs2Sql(), sQuestionnaireUser.bIsNotNullOrEmpty());

            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtQuestionnaireDateFrom", "");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtQuestionnaireDateTo", "");
            // A date that fails IsDate is skipped without an error, so an invalid bound leaves
            // that side of the range open.
            if (DataTypeFunctions.IsDate(sDateFrom))
                sClause = DataTools.gsClauseAnd(sClause, "QuestionnaireDate >=" + DataTools.gsDate2Sql(sDateFrom));
            if (DataTypeFunctions.IsDate(sDateTo))
                sClause = DataTools.gsClauseAnd(sClause, "QuestionnaireDate <=" + DataTools.gsDate2Sql(sDateTo));

            return sClause;
        }

        #endregion
    }
}
