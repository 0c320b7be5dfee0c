/*
 * Shows a text input that filters a form list by one data field. Drawing outputs an optional
 * label, the input and optional after-text. When the input changes, the browser reloads the
 * current page with the typed text in FilterValue. bExecuteCmd reads that value and stores it as
 * "FilterField_<list>_<field>", so the next draw shows it in the input. It also stores an SQL
 * condition under the same key plus "_Clause", shaped by DataType: LIKE for text (0), a comparison
 * for numbers (1), and a comparison or whole-day match for dates (2).
 */
using System;
using System.Linq;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Web;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists {
    public class ListFilterField : WPElement {

        public override bool bDraw(FastString osHTML) {
            bool bUseJSPlacholder = false;
            // The browser test is a substring check against the listed IE versions. Placeholder
            // emulation by script is used only when that test matches and the portal's
            // UseJSPlacholderForOldIE flag is set.
            if ("IE5 IE6 IE7 IE8 IE9".Contains(moPortalInfo.sBrowserType) && moPortalInfo.oClientInfo.oDBHelpers.gbGetDBValue("UseJSPlacholderForOldIE", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID, false))
                bUseJSPlacholder = true;

			if (!bReadProps())
				return false;


			string lsCSSClassField = "";
            string lsCSSClassLabel = "";
            string lsCSSClassAfter = "";
            string lsDataField = "";
            int liListID = 0;
            bool lbAddBR = false;
            bool lbPwdMode = false;
            bool lbReadOnly = false;
            int liMaxLength = 0;
            bool lbClearValue = false;

			DynamicObject props = oProps;

			// Each CSS class prefers its WPFormat...Ext property and falls back to the older class
			// property only when that is empty.
			lsCSSClassField = props.sProp("WPFormatExt");
			if (String.IsNullOrEmpty(lsCSSClassField)) lsCSSClassField = props.sProp("Class");

			lsCSSClassLabel = props.sProp("WPFormatLabelExt");
			if (String.IsNullOrEmpty(lsCSSClassLabel)) lsCSSClassLabel = props.sProp("ClassLabel");

			lsCSSClassAfter = props.sProp("WPFormatAfterExt");
			if (String.IsNullOrEmpty(lsCSSClassAfter)) lsCSSClassAfter = props.sProp("ClassAfter");

			lsDataField = props.sProp("DataField");
			liListID = props.lProp("ListID");
			lbAddBR = props.bProp("AddBR");
			lbPwdMode = props.bProp("PwdMode");
			lbReadOnly = props.bProp("ReadOnly");
			liMaxLength = props.lProp("MaxLength");
			lbClearValue = props.bProp("ClearValue");


			string lsText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText");

			// The label is written only when LabelText exists, with the id "lbl" plus the element
			// name.
			if (!String.IsNullOrEmpty(lsText)) {
				osHTML.bAppend("<" + moPortalInfo.sLabelTag);
				osHTML.bAppend(" id=\"lbl" + this.sElementName + "\"");
				if (!String.IsNullOrEmpty(lsCSSClassLabel)) osHTML.bAppend(" class=\"" + lsCSSClassLabel + "\"");
				osHTML.bAppend(">");
				osHTML.bAppend(lsText);
				osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
			}

			osHTML.bAppend("<input type=\"text\" ");
			osHTML.bAppend(" id=\"" + this.sElementName + "\"");
			if (!String.IsNullOrEmpty(lsCSSClassField)) osHTML.bAppend(" class=\"" + lsCSSClassField + "\"");
			if (lbReadOnly) osHTML.bAppend(" readonly ");
			if (liMaxLength > 0) osHTML.bAppend(" maxlength=\"" + liMaxLength.ToString() + "\" ");

			// Action

			string lsLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "", this.lElementID);

			osHTML.bAppend(" onchange=\"window.location='" + lsLink + "&FilterValue=' + encodeURI(document.getElementById('" + this.sElementName + "').value); \" ");


			string lsPlaceholder = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "PlaceholderText");

			if (!String.IsNullOrEmpty(lsPlaceholder)) {
				// The emulated placeholder clears the field on focus when it still holds the
				// placeholder text, and puts the text back on blur when the field is empty.
				if (bUseJSPlacholder) {
					string lsJS = " onfocus=\"if(this.value=='" + lsPlaceholder + "') { this.value=''; } \"";
					lsJS += " onblur=\"if(this.value=='') { this.value='" + lsPlaceholder + "'; } \"";

					osHTML.bAppend(lsJS);
				} else {
					osHTML.bAppend(" placeholder=\"" + lsPlaceholder + "\" ");
				}
			}

			osHTML.bAppend(" value=\"");
			// The stored filter value fills the input, so it shows the filter currently applied.
			string lsDefaultValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "FilterField_" + liListID.ToString() + "_" + lsDataField);

			// With the emulated placeholder and no stored value, the placeholder text itself
			// becomes the value and is also stored as "form_placeholder_" plus the field.
			if (string.IsNullOrEmpty(lsDefaultValue) && bUseJSPlacholder && !string.IsNullOrEmpty(lsPlaceholder)) {
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "form_placeholder_" + lsDataField, lsPlaceholder);

				osHTML.bAppend(lsPlaceholder);
			} else {
				osHTML.bAppend(lsDefaultValue);
			}

			osHTML.bAppend("\" />" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			lsText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AfterText");

			if (!String.IsNullOrEmpty(lsText)) {
				osHTML.bAppend("<" + moPortalInfo.sLabelTag);
				osHTML.bAppend(" id=\"lbl2" + this.sElementName + "\"");
				if (!String.IsNullOrEmpty(lsCSSClassAfter)) osHTML.bAppend(" class=\"" + lsCSSClassAfter + "\"");
				osHTML.bAppend(">");
				osHTML.bAppend(lsText);
				osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
			}

			if (lbAddBR) osHTML.bAppend("<br />" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			return true;
		}

		/// <summary>
		/// Processes the FilterValue sent by the input's reload.
		/// </summary>
		public override bool bExecuteCmd() {
			if (!bReadProps()) return false;

			int liListID = oProps.lProp("ListID");

			string lsDatasource = oProps.sProp("DatasourceName");
			string lsDataField = oProps.sProp("DataField");
			int liDataType = oProps.lProp("DataType");

			string lsClause = string.Empty;

			// Returns true without storing anything when the data field, data source or list is
			// missing.
			if (string.IsNullOrEmpty(lsDataField) || string.IsNullOrEmpty(lsDatasource) || liListID == 0) return true;

			var loQueryCol = HttpUtility.ParseQueryString(moPortalInfo.oRequest.RawUrl);

			string lsFilterValue = loQueryCol.Get("FilterValue");
			// XSS removal runs before the value is stored or built into the clause.
			StringFunctions.gbRemoveXSS(ref lsFilterValue);

			// An empty value clears both the stored text and the clause, which removes the filter.
			if (string.IsNullOrEmpty(lsFilterValue)) {
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "FilterField_" + liListID.ToString() + "_" + lsDataField, "");
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "FilterField_" + liListID.ToString() + "_" + lsDataField + "_Clause", "");
			} else {
				//SQL Field:
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "FilterField_" + liListID.ToString() + "_" + lsDataField, lsFilterValue);

				// Without a mapped SQL expression, the text is stored but the clause parameter is
				// left as it was.
				string lsSQLField = moPortalInfo.oClientInfo.oDBHelpers.gsGetDBValue("SQLField", "tdWPDataSourceFields", "DataSourceName=" + lsDatasource.gs2Sql() + " AND FieldName=" + lsDataField.gs2Sql(), "");
				if (!string.IsNullOrEmpty(lsSQLField)) {
					// An aliased expression such as "a.Name AS CustName" is cut to "a.Name " so
					// the alias stays out of the condition.
					if (lsSQLField.Contains(" AS "))
						lsSQLField = lsSQLField.Substring(0, lsSQLField.IndexOf(" AS ") + 1);

					switch (liDataType) {
						case 0:
							// Text: a trailing % is always added, an optional leading one is
							// added, and * becomes %. Example: "ab*c" becomes like 'ab%c%', or
							// '%ab%c%' with AnyStringWildcardBeforeFilter.
							if (oProps.bProp("AnyStringWildcardBeforeFilter", false))
								lsFilterValue = "%" + lsFilterValue;

							lsFilterValue += "%";
							lsFilterValue = lsFilterValue.Replace("*", "%");
							lsFilterValue = lsFilterValue.gs2Sql();
							lsClause = lsSQLField + " like " + lsFilterValue;
							break;
						case 1:
							lsFilterValue = lsFilterValue.Trim();
							// Two-character operators are tested before one-character ones, so
							// ">=" is not read as ">". Every <, > and = is then stripped and the
							// rest converted. Example: ">= 10" gives field >= 10, and "10" gives
							// field = 10.
							if (lsFilterValue.StartsWith(">="))
								lsClause = " >= ";
							else if (lsFilterValue.StartsWith("<="))
								lsClause = " <= ";
							else if (lsFilterValue.StartsWith(">"))
								lsClause = " > ";
							else if (lsFilterValue.StartsWith("<"))
								lsClause = " < ";
							else
								lsClause = " = ";
							lsFilterValue = lsFilterValue.Replace("<", "").Replace(">", "").Replace("=", "");
							decimal lcValue = DataTypeFunctions.gcCCur(lsFilterValue);
							lsClause = lsSQLField + lsClause + lcValue.gs2Sql();
							break;
						case 2:
							string lsFilterValue2 = lsFilterValue.Replace("<", string.Empty).Replace(">", string.Empty).Replace("=", string.Empty).Trim();
							// A value that is not a valid date leaves lsClause empty, and that
							// empty clause is still stored, clearing any earlier date filter.
							if (!DataTypeFunctions.gbDate(lsFilterValue2)) break;

							DateTime ldtDate = DataTypeFunctions.gdtCDate(lsFilterValue2);

							if (lsFilterValue.StartsWith(">="))
								lsClause = " >= ";
							else if (lsFilterValue.StartsWith("<="))
								lsClause = " <= ";
							else if (lsFilterValue.StartsWith(">"))
								lsClause = " > ";
							else if (lsFilterValue.StartsWith("<"))
								lsClause = " < ";
							else
								lsClause = " = ";

							// A value without an operator matches the whole day through YEAR,
							// MONTH and DAY, so any time part of the field is ignored.
							if (lsClause == " = ") {
								lsClause = "( YEAR(" + lsSQLField + ") =" + ldtDate.Year.ToString() + " AND ";
								lsClause += "MONTH(" + lsSQLField + ") = " + ldtDate.Month.ToString() + " AND ";
								lsClause += "DAY(" + lsSQLField + ") = " + ldtDate.Day.ToString() + ")";
							} else {
								lsClause = lsSQLField + lsClause + ldtDate.gs2Sql();
							}
							break;
					}

					// A DataType other than 0 to 2 also stores an empty clause.
					Toolfunctions.gbSetWebPortalParam(moPortalInfo, "FilterField_" + liListID.ToString() + "_" + lsDataField + "_Clause", lsClause);
				}
			}
			return true;
		}
	}
}
