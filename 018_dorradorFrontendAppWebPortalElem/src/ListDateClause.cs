/*
 * Turns a date range configured on the element into an SQL condition on one field of a form list's
 * data source. The condition is stored as the portal parameter "FormListDateClause_" plus the list
 * ID and SQL field, for the list to pick up. Each bound is either a fixed date or a date relative
 * to now, and either bound can be left out. Apart from setup hints in edit mode, the element draws
 * no HTML.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists {
	public class ListDateClause : WPElement {
		public override bool bDraw(FastString osHTML) {
			if (!bReadProps())
				return false;


			int liListID = oProps.lProp("ListID");
			string lsDatasourceName = oProps.sProp("DatasourceName");
			string lsDataField = oProps.sProp("DataField");
			string lsSQLField = "";

			int liDateFromType = oProps.lProp("TypeFrom");
			DateTime ldaDateFrom = oProps.dtProp("FixDateFrom");
			int liDynDateFrom = oProps.lProp("DynDateFrom");
			int liDateToType = oProps.lProp("TypeTo");
			DateTime ldaDateTo = oProps.dtProp("FixDateTo");
			int liDynDateTo = oProps.lProp("DynDateTo");

			string lsErrorMessages = string.Empty;
			bool lbErrors = false;

			// A missing list, data source or data field stops the element, still returning true;
			// in edit mode a translated hint is shown with $1 replaced by the element name.
			if (liListID == 0) {
				if (moPortalInfo.bInEditMode)
					lsErrorMessages = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "{ Bitte tragen Sie beim Element '$1' eine Formularliste ein }<br>");
				lbErrors = true;
			}

			if (string.IsNullOrWhiteSpace(lsDatasourceName)) {
				if (moPortalInfo.bInEditMode)
					lsErrorMessages = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "{ Bitte tragen Sie beim Element '$1' ein Datenquelle ein }<br>");
				lbErrors = true;
			}

			if (string.IsNullOrWhiteSpace(lsDataField)) {
				if (moPortalInfo.bInEditMode)
					lsErrorMessages = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "{ Bitte tragen Sie beim Element '$1' ein Datenfeld (Datum) ein }<br>");
				lbErrors = true;
			}

			if (lbErrors) {
				if (!string.IsNullOrWhiteSpace(lsErrorMessages))
					osHTML.bAppend(lsErrorMessages.Replace("$1", sElementName));
				return true;
			}

			// Maps the data field name to its SQL expression in tdWPDataSourceFields; with no
			// mapping, no clause is stored.
			lsSQLField = moPortalInfo.oClientInfo.oDBHelpers.gsGetDBValue("SQLField", "tdWPDataSourceFields", "FieldName=" + lsDataField.gs2Sql() + " AND DataSourceName = " + lsDatasourceName.gs2Sql(), "");

			if (string.IsNullOrEmpty(lsSQLField))
				return true;

			//Aufbau 1

			string lsClauseDateFrom = lsSQLField + " >= ";
			// A valid fixed date is used as it is. Otherwise the bound is now shifted by
			// DynDateFrom in years (type 1), months (type 2) or days (type 3), and any other type
			// drops the lower bound. Example: type 3 with -7 gives field >= seven days before now.
			if (!DataTypeFunctions.gbDate(ldaDateFrom)) {
				ldaDateFrom = System.DateTime.Now;
				switch (liDateFromType) {
					case 1:
						ldaDateFrom = ldaDateFrom.AddYears(liDynDateFrom);
						break;
					case 2:
						ldaDateFrom = ldaDateFrom.AddMonths(liDynDateFrom);
						break;
					case 3:
						ldaDateFrom = ldaDateFrom.AddDays(liDynDateFrom);
						break;
					default:
						lsClauseDateFrom = string.Empty;
						break;
				}
			}
			if (!string.IsNullOrEmpty(lsClauseDateFrom))
				lsClauseDateFrom += ldaDateFrom.gs2Sql();


			//Aufbau 2

			string lsClauseDateTo = lsSQLField + " <= ";
			// Same choice for the upper bound, producing field <= date; any type other than 1 to 3
			// without a fixed date drops it.
			if (!DataTypeFunctions.gbDate(ldaDateTo)) {
				ldaDateTo = System.DateTime.Now;
				switch (liDateToType) {
					case 1:
						ldaDateTo = ldaDateTo.AddYears(liDynDateTo);
						break;
					case 2:
						ldaDateTo = ldaDateTo.AddMonths(liDynDateTo);
						break;
					case 3:
						ldaDateTo = ldaDateTo.AddDays(liDynDateTo);
						break;
					default:
						lsClauseDateTo = string.Empty;
						break;
				}
			}
			if (!string.IsNullOrEmpty(lsClauseDateTo))
				lsClauseDateTo += ldaDateTo.gs2Sql();


			//Daten zusammenführen

			string lsClause = string.Empty;
			// With both bounds the clause becomes "(field >= from AND field <= to)". With one
			// bound it is just that comparison, and with neither nothing is stored.
			if (!string.IsNullOrWhiteSpace(lsClauseDateFrom))
				lsClause = lsClauseDateFrom;

			if (!string.IsNullOrWhiteSpace(lsClauseDateTo)) {
				if (string.IsNullOrWhiteSpace(lsClause))
					lsClause = lsClauseDateTo;
				else
					lsClause = "(" + lsClause + " AND " + lsClauseDateTo + ")";
			}

			if (!string.IsNullOrEmpty(lsClause))
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "FormListDateClause_" + liListID.ToString() + "_" + lsSQLField, lsClause);

			return true;
		}

	}

}
