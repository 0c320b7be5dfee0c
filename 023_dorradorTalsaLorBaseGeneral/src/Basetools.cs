/*
 * Keeps per-user, per-entity lists of recently used record IDs and recent searches in system
 * tables, and turns typed or stored searches into SQL where clauses. gsGetSearchClause builds one
 * OR-joined condition for a single entity view. gsGetAutoSearchClause tries each permitted view in
 * turn. gsSearchHistory replays a stored search by combining the clauses of its views. Stored
 * searches are XML holding either an Auto node with free text, or View<n> children plus an And
 * flag; gsGetSearchDesc renders that XML as readable text. Successful clause results start with
 * "OK;", while failures return translated message text instead.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Main.SysEvents;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Main.ProcessFunctions;
using static dorrador.Sys.Tools.BasicFunctions;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
	/// <summary>
	/// Has no fields; every method is static and takes its database and user context from the
	/// ClientInfo argument.
	/// </summary>
	public class BaseTools
	{
		/// <summary>
		/// Anzahl der Datensätze der vorgenommen Änderungen zu wfEntityRecordHistory hinzufügen
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="sEntityName"></param>
		/// <param name="sID"></param>
		/// <param name="bSave"></param>
		/// <returns></returns>
		public static bool gbUpdateEntityRecordHistory(ClientInfo oClientInfo, string sEntityName, string sID, bool bSave)
		{
			string sLogin;
			string sUser;
			string sSQL;
			string sField;
			string sHistory;
			string[] avIDs;
			FastString csIDs;
			int lLen;
			int i;
			int lCount = 0;

			// The current user and the entity name together key the single history row that is
			// read, inserted or updated below.
			sUser = oClientInfo.oClientProperties.sCurrentUser;
			sLogin = "EntityName=" + DataTools.gsStr2Sql(sEntityName) + " AND UserName=" + DataTools.gsStr2Sql(sUser);

			// bSave picks which of two history columns is maintained; each column is updated
			// independently of the other.
			if (bSave) sField = "RecordSaveHistory";
			else sField = "RecordHistory";

			// With no row yet, a new row is inserted holding only sID, and the other history
			// column is left unset.
			if (!gbDBExists(oClientInfo, "EntityName", "tsEntityRecordHistory", sLogin) )
			{
				sSQL = "INSERT INTO tsEntityRecordHistory(EntityName,UserName," + sField + ")VALUES(" + DataTools.gsStr2Sql(sEntityName) + "," + DataTools.gsStr2Sql(sUser) + "," + DataTools.gsStr2Sql(sID) + ")";
				DataMethods2.glDBExecute(oClientInfo, sSQL);
			}
			else
			{
				sHistory = gsGetDBValue(oClientInfo, sField, "tsEntityRecordHistory", sLogin);

				// The stored value is a comma-separated ID list, newest first.
				avIDs = StringFunctions.Split(sHistory, ",");
				// The new ID always goes first, and every existing copy of it is skipped in the
				// loop, so each ID appears once and the most recent leads.
				csIDs = new FastString();
				csIDs.bAppend(sID);

				// lLen tracks the length of the list built so far, including commas.
				lLen = StringFunctions.Len(sID);

				for (i = 0; i <= UBound(avIDs); i++)
				{
					if (avIDs[i] != sID)
					{

						// The test ignores the comma about to be added: with lLen 195 and a next
						// ID of 4 characters, 199 is not over 199, so it is appended and the list
						// reaches 200 characters.
						if (lLen + StringFunctions.Len(avIDs[i]) > 199) break;
						// At most 19 older IDs are kept after the new one, so the list holds up to
						// 20 entries; the first older ID that fails either test ends the copy.
						if (lCount >= 19) break;

						lCount++;
						lLen = lLen + StringFunctions.Len(avIDs[i]) + 1;
						csIDs.bAppend(",");
						csIDs.bAppend(avIDs[i]);
					}
				}

				// The whole column is overwritten with the rebuilt list for this entity and user.
				DataMethods2.glDBUpdate(oClientInfo, "tsEntityRecordHistory", sField + "=" + DataTools.gsStr2Sql(csIDs.sString), sLogin);
			}

			// Every path returns true; the result of the database calls is not checked.
			return true;
		}

		/// <summary>
		/// Eintrag in tsEntitySearchHistory in die Tabelle zuletzt verwendeter Suchanfragen einfügen
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="sEntityName"></param>
		/// <param name="sSearch"></param>
		/// <returns></returns>
		public static bool gbUpdateEntitySearchHistory(ClientInfo oClientInfo, string sEntityName, string sSearch)
		{
			// Convenience overload that records the search for the logged-in user.
			string sUser = oClientInfo.oClientProperties.sCurrentUser;

			return gbUpdateEntitySearchHistory(oClientInfo, sEntityName, sSearch, sUser);
		}

		/// <summary>
		/// Eintrag in tsEntitySearchHistory in die Tabelle zuletzt verwendeter Suchanfragen einfügen
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="sEntityName"></param>
		/// <param name="sSearch"></param>
		/// <param name="sUserName"></param>
		/// <returns></returns>
		public static bool gbUpdateEntitySearchHistory(ClientInfo oClientInfo, string sEntityName, string sSearch, string sUserName)
		{
			Recordset rs;
			string sSQL;
			int lNextID, lSearchID = 0;
			int lCount = 0;

			//Die Begrenzung ist ein allgemeiner Parameter
			int lMaxCount = GeneralProperties.glGetGeneralProperty(oClientInfo, "MaxCountLastSearches");
			// A missing, zero or negative setting falls back to keeping 20 searches.
			if (!(lMaxCount > 0)) lMaxCount = 20;


			if (sUserName.bIsNullOrEmpty()) sUserName = oClientInfo.oClientProperties.sCurrentUser;

			// Rows are ordered by SearchID, so the first row has the lowest ID and is taken as the
			// oldest entry.
			rs = grsGetDBRecordset(oClientInfo, "*", "tsEntitySearchHistory", "EntityName=" + DataTools.gsStr2Sql(sEntityName)
				+ " AND UserName=" + DataTools.gsStr2Sql(sUserName), "", "SearchID");

			if (!rs.EOF) 
			{ 
				// The first SearchID is captured before the loop so it can be deleted if the limit
				// is reached.
				lSearchID = rs["SearchID"].lValue;

				while(!rs.EOF)
				{
					// lCount counts the rows that remain after duplicates of sSearch are deleted.
					// With lMaxCount 20 and 20 remaining rows, the oldest row is deleted, so the
					// insert brings the count back to 20. Only one row is deleted per call, even
					// if more rows exist.
					lCount++;
					//Die gleiche Suche soll nicht doppelt werden
					if (rs["SearchClause"].sValue==sSearch)
					{
						DataMethods2.glDBDelete(oClientInfo, "tsEntitySearchHistory", "SearchID=" + rs["SearchID"].sValue);
						lCount--;
					}
					rs.MoveNext();
				}

				//Wir wollen nur eine bestimmte Anzahl gespeichert haben, daher den ältesten Eintrag löschen 
				if (!(lCount < lMaxCount)) DataMethods2.glDBDelete(oClientInfo, "tsEntitySearchHistory", "SearchID=" + lSearchID.ToString());
			}

			//Neuen Eintrag generieren
			lNextID = RecordID.glGetNextRecordID(oClientInfo, "tsEntitySearchHistory");

			// The row is inserted without its SearchClause, so it must exist before the memo
			// update below fills that column by the new SearchID.
			sSQL = "INSERT INTO tsEntitySearchHistory(SearchID,EntityName,UserName)VALUES("
				+ lNextID.ToString() + "," + DataTools.gsStr2Sql(sEntityName) + "," + DataTools.gsStr2Sql(sUserName) + ")";
			DataMethods2.glDBExecute(oClientInfo, sSQL);

			DataMethods2.gbUpdateMemo(oClientInfo, "tsEntitySearchHistory", "SearchClause", sSearch, "SearchID=" + lNextID.ToString());

			return true;
		}

		/// <summary>
		/// Anzeige der zugehörigen Suchparameter
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lSearchID"></param>
		/// <returns></returns>
		public static string gsGetSearchDesc(ClientInfo oClientInfo, int lSearchID)
		{
			string sResult = "", sAnd, sEntity, sViewDesc;
			XmlDocument xDoc;
			Recordset rs;
			XmlNode xNode;
			int lIndex;

			rs = grsGetDBRecordset(oClientInfo, "*", "tsEntitySearchHistory", "SearchID=" + lSearchID.ToString());
			// An unknown SearchID yields an empty description.
			if (rs.EOF) return "";

			sEntity = rs["EntityName"].sValue;

			xDoc = new XmlDocument();
			// A SearchClause that cannot be parsed as XML also yields an empty description.
			if (!xDoc.loadXML(rs["SearchClause"].sValue)) return "";

			// An automatic search is described by one translated sentence with its text put in
			// place of $1.
			xNode = xDoc.selectSingleNode("//Auto");
			if (!(xNode is null))
			{
				sResult = Dictionary.gsTranslate(oClientInfo, "Automatische Suche nach '$1'");
				sResult = StringFunctions.Replace(sResult, "$1", xNode.text, true);
				return sResult;
			}

			// An And node of "-1" joins view conditions with "und"; any other value or a missing
			// node gives "oder".
			if (XmlFunctions.gsGetXMLSubNodeText(xDoc.documentElement, "And") == "-1") 
				sAnd = Dictionary.gsTranslate(oClientInfo, "und");
			else sAnd = Dictionary.gsTranslate(oClientInfo, "oder");

			foreach (XmlNode oChildNode in xDoc.documentElement.childNodes())
			{
				// Only children named View<n> describe conditions. For example, "View3" gives
				// index 3, because Mid starts at the fifth character.
				if (StringFunctions.Left(oChildNode.nodeName, 4) == "View")
				{
					lIndex = DataTypeFunctions.glCInt(StringFunctions.Mid(oChildNode.nodeName, 5));
					sViewDesc = gsGetDBValue(oClientInfo, "EntityViewDesc", "tsEntityViews", "EntityName="
						+DataTools.gsStr2Sql(sEntity) + " AND EntityViewIndex=" + lIndex.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					if (!sResult.bIsNullOrEmpty()) sResult += " " + sAnd + " ";
					// Each condition reads as the translated view description, "=" and the value
					// passed through gs2Sql, joined by the connector chosen above.
					sResult += Dictionary.gsTranslate(oClientInfo, sViewDesc)+ "=" + oChildNode.text.gs2Sql();
				}
			}

			return sResult;
		}

		/// <summary>
		/// SearchClause für Suche im SearchControl im ViewFilter greifbar machen
		/// sWhere, welches über gsEntityDataWhere aufgebaut wird
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="sEntity"></param>
		/// <param name="lEntityView"></param>
		/// <param name="sSearch"></param>
		/// <returns>SearchClause abgrenzt auf die Rechte des Anwenders</returns>
		public static string gsGetSearchClause(ClientInfo oClientInfo, string sEntity, int lEntityView, string sSearch)
		{
			string sResult = "", sOpen = "";
			Recordset rs;
			string[] asWords;
			int i;
			string sExternalIndex;
			bool bAddWildcard;
			bool bWildcardAsSpace;
			bool bNoAddWildcard;
			string sDelimiter;
			DynamicObject oArgs;

			// The three wildcard settings default to false when not configured.
			bAddWildcard = GeneralProperties.gbGetGeneralProperty(oClientInfo, "EntitySearch_AddWildcard", false);

			bWildcardAsSpace = GeneralProperties.gbGetGeneralProperty(oClientInfo, "EntitySearch_SpaceAsWildcard", false);

			bNoAddWildcard = GeneralProperties.gbGetGeneralProperty(oClientInfo, "EntitySearch_NoAddWildCard", false);

			// With no delimiter configured, the whole search string is treated as one word.
			sDelimiter = GeneralProperties.gsGetGeneralProperty(oClientInfo, "SysSearch_Delimiter","");

			if (!sSearch.bIsNullOrEmpty())
			{
				// The view row supplies the field type and the field expression; without a row,
				// sOpen stays empty and the method returns an empty string.
				rs = grsGetDBRecordset(oClientInfo, "SearchFieldType,SearchField", "tsEntityViews", "EntityName=" + sEntity.gs2Sql() + " AND EntityViewIndex=" + lEntityView.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				if (!rs.EOF)
				{
					if (!sDelimiter.bIsNullOrEmpty()) asWords = StringFunctions.Split(sSearch, sDelimiter);
					else asWords = new string[] { sSearch };

					for (i = 0; i <= UBound(asWords); i++)
					{
						sSearch = asWords[i];

						oArgs = new DynamicObject();
						oArgs.set_Prop("Entity", sEntity);
						oArgs.set_Prop("View", lEntityView);
						oArgs.set_Prop("Search", sSearch);

						// Handlers of the before-event may rewrite each word through the Search
						// property before it is turned into SQL.
						gbRaiseBeforeEventObject(oClientInfo, "EntitySearch", "SearchString", "", oArgs);
						sSearch = oArgs.get_sProp("Search");

						// Types 0 and 4 are text searches, 1 and 2 are numeric equality, and 3
						// compares dates. A word that does not parse gives "1=2", which matches
						// nothing but keeps the OR list valid.
						switch (rs.get_Fields("SearchFieldType").lValue)
						{
							case 0:
								sExternalIndex = gsGetDBValue(oClientInfo, "ExternalIndexField", "tsEntities",
								"EntityName=" + sEntity.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

								// If the search field is the entity's external index field, the
								// word is first reformatted with gsFormatBaseNumberSearch.
								if (sExternalIndex == rs.get_Fields("SearchField").sValue) sSearch = BaseNumberFormat.gsFormatBaseNumberSearch(oClientInfo, sSearch, sEntity);

								// Traced with both wildcard options on and a trailing wildcard
								// allowed, "abc def" becomes "*abc def", then "*abc*def", then
								// "%abc%def" and finally "%abc%def%".
								if (bAddWildcard)
								{
									if (StringFunctions.Left(sSearch, 1) != "*" && StringFunctions.Left(sSearch, 1) != "%") sSearch = "*" + sSearch;
								}

								if (bWildcardAsSpace) sSearch = StringFunctions.Replace(sSearch, " ", "*", true);

								sSearch = StringFunctions.Replace(sSearch, "*", "%", true);

								if (!bNoAddWildcard) sSearch += "%";

								sResult = rs.get_Fields("SearchField").sValue + " LIKE " + sSearch.gs2Sql();
								break;

							case 1:
								if (IsNumeric(sSearch)) sResult = rs.get_Fields("SearchField").sValue + " = " + DataTypeFunctions.glCInt(sSearch).ToString();
								else sResult = "1=2";
								break;

							case 2:
								if (IsNumeric(sSearch)) sResult = rs.get_Fields("SearchField").sValue + " = " + DataTypeFunctions.Str(DataTypeFunctions.gdCDbl(sSearch));
								else sResult = "1=2";
								break;

							case 3:
								if (IsDate(sSearch)) sResult = "convert(date," + rs.get_Fields("SearchField").sValue + ") = "
									+ DataTools.gsDate2Sql(sSearch);
								else sResult = "1=2";
								break;

							case 4:
								sExternalIndex = gsGetDBValue(oClientInfo, "ExternalIndexField", "tsEntities",
								"EntityName=" + sEntity.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

								if (sExternalIndex == rs.get_Fields("SearchField").sValue) sSearch = BaseNumberFormat.gsFormatBaseNumberSearch(oClientInfo, sSearch, sEntity);

								sResult = rs.get_Fields("SearchField").sValue + " = " + DataTools.gsStr2Sql(sSearch);
								break;
						}


						// A field expression that begins with EXISTS is given its closing
						// parenthesis here.
						if (StringFunctions.UCase(StringFunctions.Left(sResult, 6)) == "EXISTS") sResult = sResult + ")";

						// Words are ORed together inside one pair of parentheses. For example, the
						// words a and b on field F give "(F LIKE 'a%' OR F LIKE 'b%')", closed at
						// the end.
						if (sOpen.bIsNullOrEmpty()) sOpen = "(" + sResult; else sOpen = sOpen + " OR " + sResult;
					}

					if (!sOpen.bIsNullOrEmpty()) sOpen = sOpen + ")";
				}

				rs.Close();
			}

			// Double quotes are turned into &quot; across the whole clause, including the quoted
			// search text.
			sOpen = StringFunctions.Replace(sOpen, "\"", "&quot;", true);

			return sOpen;
		}

		/// <summary>
		/// Filter vorher erstellen: EntityViewIndex, Anzahl Ergebnisse und Clause in XML zurückgeben
		/// In Prozedur gsSearchHistory wird gleiche Methode aufgerufen und abgehandelt
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="sEntity"></param>
		/// <param name="sSearch"></param>
		/// <returns></returns>
		public static string gsGetAutoSearchClause(ClientInfo oClientInfo, string sEntity, string sSearch)
		{
			Recordset rs;
			string sSearchClause, sClause, sTables, sTablesDb, sField, sMultiSearch;
			PublicEnums.wfEnumDataSources eDataSource;
			string sOpen = "";
			bool bMultiSearch = false;

			rs = grsGetDBRecordset(oClientInfo, "DBTableName,DBIndexField,DataSource", "tsEntities", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
			// An entity missing from tsEntities returns a translated error tagged (3), without the
			// "OK;" prefix.
			if (rs.EOF) return Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Suchparameter") + "(3)";
			if (StringFunctions.Len(sSearch) > 0 && GeneralProperties.gbGetGeneralProperty(oClientInfo, "DirectSearchTrim", false
				)) sSearch = sSearch.Trim();

			string sSearchDesc;
			// The search is recorded in the history as an Auto XML entry, XML-encoded, before any
			// clause is built.
			sSearchDesc = "<Search><Auto>" + XmlFunctions.gsXMLEncode(sSearch) + "</Auto></Search>";
			gbUpdateEntitySearchHistory(oClientInfo, sEntity, sSearchDesc);

			sMultiSearch = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EntityMultiSearch_" + sEntity);
			if (!sMultiSearch.bIsNullOrEmpty()) bMultiSearch = true;

			// Wrapping the list in semicolons lets a view index match only as a whole entry. For
			// example, "1;3" becomes ";1;3;", so ";3;" matches but ";13;" does not.
			sMultiSearch = ";" + sMultiSearch + ";";

			sTables = rs[0].sValue;
			sField = rs[1].sValue;
			eDataSource = (PublicEnums.wfEnumDataSources) rs[2].lValue;

			bool bCheck;
			
			DynamicObject oVar = new DynamicObject();
			oVar.set_Prop("Entity", sEntity);
			oVar.set_Prop("Search", sSearch);
			oVar.set_Prop("Table", sTables);
			oVar.set_Prop("Field", sField);
			oVar.set_Prop("DataSource", eDataSource);

			oVar.set_Prop("bMultiSearch", bMultiSearch);
			oVar.set_Prop("sMultiSearch", sMultiSearch);

			// A handler can set Return to true and supply Result, which then replaces the standard
			// search.
			gbRaiseBeforeEventObject(oClientInfo, "BaseGeneralBaseTools", "GetAutoSearchClause", "", oVar);

			if (oVar.get_bProp("Return", false))
			{
				// fertige Ergebnis zurückgeben, ansonsten Standard
				return oVar.get_sProp("Result");
			}

			// Views are tried in index order, and each must pass the module permission and edition
			// checks.
			rs = grsGetDBRecordset(oClientInfo, "EntityViewIndex,DBTables,DBClause,PartnerID,ModuleID,Edition", "tsEntityViews", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", "EntityViewIndex", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			while (!rs.EOF)
			{
				bCheck = AddInModules.gbModulePermission(oClientInfo, rs["PartnerID"].sValue, rs["ModuleID"].sValue, "");
				if (bCheck) bCheck = Editions.gbCheckUserEditions(oClientInfo, rs["Edition"].sValue);

				if (bCheck)
				{
					sSearchClause = gsGetSearchClause(oClientInfo, sEntity, rs[0].lValue, sSearch);

					// A view's own DBTables overrides the entity's table when it is set.
					if (rs[1].sValue.bIsNullOrEmpty()) sTablesDb = sTables;
					else sTablesDb = rs[1].sValue;

					sClause = sSearchClause;

					if (!rs[2].sValue.bIsNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, rs[2].sValue);

					// Placeholders are resolved in both the clause and the table list, so the
					// existence check runs against the current database, user, division and
					// language.
					sClause = StringFunctions.Replace(sClause, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);

					sClause = StringFunctions.Replace(sClause, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
					sClause = StringFunctions.Replace(sClause, "$Division$", DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.lDivisionNr), true);
					sClause = StringFunctions.Replace(sClause, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);

					sTablesDb = StringFunctions.Replace(sTablesDb, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
					sTablesDb = StringFunctions.Replace(sTablesDb, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
					sTablesDb = StringFunctions.Replace(sTablesDb, "$Division$", DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.lDivisionNr), true);
					sTablesDb = StringFunctions.Replace(sTablesDb, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
					
					// In multi-search mode, the listed views' search clauses are ORed together
					// without any existence check. Otherwise the first permitted view whose
					// clause, including its DBClause, finds a record returns at once.
					if (bMultiSearch)
					{
						if (StringFunctions.InStr(-1, sMultiSearch, ";" + rs[0].lValue.ToString() + ";", false) != 0) sOpen = DataTools.gsClauseOr(sOpen, sSearchClause);
					}
					else
					{
						//EntityView auf Korrektheit prüfen, wir nehmen die erste, auf die der Datensatz zutrifft
						if (gbDBExists(oClientInfo, sTables + "." + sField, sTablesDb, sClause, eDataSource))
						{
							//EntityView Nummer mit zurückgeben
							return "OK;" + sSearchClause;
						}
					}
				}

				rs.MoveNext();
			}

			// When no view matched, "1=2" keeps the "OK;" format but selects no records.
			if (!sOpen.bIsNullOrEmpty()) return "OK;(" + sOpen + ")";
			else return "OK;1=2";
		}


		/// <summary>
		/// Wandelt eine Abfrage in eine abfragefähige Bedingung um
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="sEntity"></param>
		/// <param name="lSearchID"></param>
		/// <returns></returns>
		public static string gsSearchHistory(ClientInfo oClientInfo, string sEntity, int lSearchID)
		{
			string sSQL, sSearch, sOpen = "";
			XmlDocument oDoc;
			XmlNode oNode;
			int lEntityViewIndex;
			bool bAnd = false;

			// A SearchID of 0 means nothing was selected, and a translated prompt is returned
			// instead of a clause.
			if (lSearchID == 0) return Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie einen Datensatz aus.");

			sSearch = gsGetDBValue(oClientInfo, "SearchClause", "tsEntitySearchHistory", "SearchID=" + lSearchID.ToString());
			if (sSearch.bIsNullOrEmpty()) return Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Suchparameter") + "(4)";

			oDoc = new XmlDocument();
			if (!oDoc.loadXML(sSearch)) return Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Suchparameter") + "(5)";

			oNode = oDoc.selectSingleNode("//Auto");
			// An automatic search is rebuilt by gsGetAutoSearchClause, which also records it in
			// the history again.
			if (!(oNode is null)) return gsGetAutoSearchClause(oClientInfo, sEntity, oNode.text);

			// An And value of "-1" joins the view clauses with And; otherwise they are joined with
			// Or.
			if (XmlFunctions.gsGetXMLSubNodeText(oDoc.documentElement, "And") == "-1") bAnd = true;

			foreach (XmlNode oChildNode in oDoc.documentElement.childNodes())
			{
				if (StringFunctions.Left(oChildNode.nodeName, 4) == "View")
				{
					lEntityViewIndex = DataTypeFunctions.glCInt(StringFunctions.Mid(oChildNode.nodeName, 5));
					// Each View<n> child is turned into a clause for view n, and empty clauses are
					// skipped.
					sSQL = gsGetSearchClause(oClientInfo, sEntity, lEntityViewIndex, oChildNode.text);

					if (!sSQL.bIsNullOrEmpty())
					{
						if (!sOpen.bIsNullOrEmpty())
						{
							if (bAnd) sOpen = sOpen + " And ";
							else sOpen = sOpen + " Or ";
						}

						sOpen = sOpen + sSQL;
					}
				}
			}

			// With no usable condition, "1=1" selects all records. Otherwise the search is stored
			// again, so it becomes the newest entry and its older duplicate is removed.
			if (sOpen.bIsNullOrEmpty()) sOpen = "1=1";
			else gbUpdateEntitySearchHistory(oClientInfo, sEntity, sSearch);

			return "OK;(" + sOpen + ")";
		}

	}
}
